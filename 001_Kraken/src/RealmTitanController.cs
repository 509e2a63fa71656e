/*
 * Makes a titan a combat target that only reacts through its animator. Being attacked sets the
 * attacking bool. Celebrate fires the celebrate trigger only while that bool is set and then
 * clears it. The first OnKilled fires the defeat trigger and clears the bool as well. The
 * targeting callbacks change nothing, and the status properties return fixed values: no target,
 * zero targeters and never removed.
 */
using System;
using HutongGames.PlayMaker;
using UnityEngine;

public class RealmTitanController : Actor, IRealmTarget {
    private const String TITAN_STATE_ATTACKING = "attacking";
    private const String TITAN_TRIGGER_CELEBRATE = "celebrate";
    private const String TITAN_TRIGGER_DEFEAT = "defeat";

    private bool isKilled;

    public GameObject GetTargetGameObject() {
        // The comparison uses Unity's overloaded equality, so a destroyed titan returns null
        // instead of a dead object.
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
        animator.SetBool(TITAN_STATE_ATTACKING, true);
    }

    public void SetTargetKilled(IRealmTarget target) {
    }

    public void Celebrate() {
        if (animator.GetBool(TITAN_STATE_ATTACKING)) {
            animator.SetTrigger(TITAN_TRIGGER_CELEBRATE);
            animator.SetBool(TITAN_STATE_ATTACKING, false);
        }
    }
    
    public void OnKilled() {
        // The guard makes repeated kill calls fire the defeat trigger only once.
        if (!isKilled) {
            isKilled = true;
            animator.SetTrigger(TITAN_TRIGGER_DEFEAT);
            animator.SetBool(TITAN_STATE_ATTACKING, false);
        }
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
