/*
 * A reward won in combat that also records how much of it went uncollected; a chest counts as lost
 * when that uncollected amount is nonzero.
 */
using System;
using UnityEngine;

public class CombatLoot : Reward
{
    public int amountNotCollected;

    public CombatLoot()
    {
        this.amountNotCollected = 0;
    }

    public CombatLoot(Reward.Type rewardType, int rewardId, int amount, int amountNotCollected = 0) : base(rewardType, rewardId, amount)
    {
        this.amountNotCollected = amountNotCollected;
    }

    /// <summary>
    /// Builds a new instance with the four fields copied over and returns it as object.
    /// </summary>
    public object Clone()
    {
        return new CombatLoot
        {
            rewardType = this.rewardType,
            rewardId = this.rewardId,
            amount = this.amount,
            amountNotCollected = this.amountNotCollected
        };
    }

    public bool IsLostChest()
    {
        return rewardType == Reward.Type.CHEST && amountNotCollected != 0;
    }
}
