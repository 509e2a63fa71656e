/*
 * Lets a wonder act as a combat target. It returns its own object and transform unless destroyed.
 * Its targeting, attack, celebrate and kill callbacks change nothing, and its status properties
 * report fixed values such as no target and zero targeters.
 */
using HutongGames.PlayMaker;
using UnityEngine;

public class RealmWonderController : Actor, IRealmTarget {
    private bool isKilled;

    public GameObject GetTargetGameObject() {
        return this == null ? null : gameObject;
    }
    
    public Transform GetTargetTransform() {
        return this == null ? null : transform;
    }

    public void SetTargetedBy(IRealmTarget target) {
        
    }
    
    public void SetUntargetedBy(IRealmTarget target) {
        
    }

    public void SetAttackedBy(IRealmTarget attacker) {
    }

    public void SetTargetKilled(IRealmTarget target) {
    }

    public void Celebrate() {
    }
    
    public void OnKilled() {
    }

    public bool IsKilled {
        get { return isKilled; }
    }

    public bool ShouldBeRemoved {
        get { return false; }
    }

    public IRealmTarget target {
        get { return null; }
    }

    public int TargetedByCount {
        get { return 0; }
    }

    public int ModelId {
        get { return 0; }
    }
}
