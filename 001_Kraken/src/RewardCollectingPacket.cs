/*
 * Serializable list of the rewards collected in one collection event.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RewardCollectingPacket
{
    public List<Reward> collectedRewards;
}
