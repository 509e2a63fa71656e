/*
 * Realm object that can target and be targeted. It exposes kill and removal flags, its current
 * target and how many targets it. It is also told about targeting, attacks and kills.
 */
using UnityEngine;

public interface IRealmTarget
{
    bool IsKilled { get; }

    bool ShouldBeRemoved { get; }

    IRealmTarget target { get; }

    int TargetedByCount { get; }

    int ModelId { get; }

    GameObject GetTargetGameObject();

    Transform GetTargetTransform();

    void SetTargetedBy(IRealmTarget target);

    void SetUntargetedBy(IRealmTarget target);

    void SetAttackedBy(IRealmTarget attacker);

    void SetTargetKilled(IRealmTarget victim);
}
