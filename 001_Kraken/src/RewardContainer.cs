/*
 * Models a reward chest and its listed rewards, plus a player's copy that resolves its chest model
 * by id on each read. Each RewardDescription carries an optional count range, formats it for
 * display, supplies a sort rank and converts implicitly to a Reward. RewardDescriptionComparer
 * orders descriptions by reward type first, then by that rank.
 */
#region

using System;
using System.Collections.Generic;
using UnityEngine;

#endregion


[System.Serializable]
public class RewardContainer {
    public int             id;
    public string          name;
    public string          displayedAsset; //asset that is portrayed in stlye of choice
    public int             sortingOrder; //showcase order in vert scroll
    public int             unlockTime;
    public int             costPoints;
    public List<RewardDescription> rewardDescriptions;
}

public class UserRewardContainer {
    public int                  instanceId;
    public int                  rewardContainerId;
    public UserRewardContainer.State? state;
    public int                  count;
    public int                  receive_date;
    
    /// <summary>
    /// Looked up in the TechTreeStore on every get, keyed by rewardContainerId.
    /// </summary>
    public RewardContainer RewardContainer {
        get => Singleton<TechTreeStore>.Instance.techTree.rewardContainers.GetValueOrDefault(rewardContainerId);
        private set {}
    }

    /// <summary>
    /// Locked: awaiting time requirement to pass, no further conditions are satisfied
    /// Collectable: awaiting player actions, time requirement is satisfied
    /// </summary>
    public enum State {
        /// <summary>
        /// LOCKED is pinned to 1, so COLLECTABLE is 2 and 0 matches neither.
        /// </summary>
        LOCKED = 1,
        COLLECTABLE,
    }
}

[System.Serializable]
public class RewardDescription {
    
    public Reward.Type rewardType;
    public int  rewardAssetId;
    public string majorText;
    public string minorText;
    public long?  minCount;
    public long?  maxCount;
    public int? sortOrder;

    public RewardDescription(Reward.Type rewardType, int rewardAssetId, string majorText = null, string minorText = null, long? minCount = null, long? maxCount = null) {
        this.rewardType = rewardType;
        this.rewardAssetId = rewardAssetId;
        this.majorText = majorText;
        this.minorText = minorText;
        this.minCount = minCount;
        this.maxCount = maxCount;
    }

    /// <summary>
    /// Prefers the upper bound: min 5 and max 10 give 10, only min 5 gives 5, and neither gives 0.
    /// </summary>
    public long count => maxCount ?? minCount ?? 0;
    
    public string countText {
        // The both-null case goes first, so the equality test below never compares two nulls.
        // Equal bounds, or a single bound, show one number; distinct bounds show min-max through a
        // localized template.
        get {
            if (minCount == null && maxCount == null)
                return null;
            else if (minCount == maxCount)
                return KrakenUtility.FormatDecimal((long) minCount, KrakenUtility.NameOfNumber.k_KILO, true);
            else if (minCount == null)
                return KrakenUtility.FormatDecimal((long)maxCount, KrakenUtility.NameOfNumber.k_KILO, true);
            else if (maxCount == null)
                return KrakenUtility.FormatDecimal((long)minCount, KrakenUtility.NameOfNumber.k_KILO, true);
            else
                return string.Format((string)new LocalizedString("{0}-{1}"), KrakenUtility.FormatDecimal(minCount.Value, true, true), KrakenUtility.FormatDecimal(maxCount.Value, KrakenUtility.NameOfNumber.k_KILO, true));
        }
    }
    
    /// <summary>
    /// An explicit sortOrder wins; otherwise the rank comes from Reward.GetSortRank for this type
    /// and asset.
    /// </summary>
    public int realSortOrder => sortOrder ?? Reward.GetSortRank(rewardType, rewardAssetId);

    /// <summary>
    /// Only type, asset id and count are carried over, with the count cast to int; texts and sort
    /// order are dropped.
    /// </summary>
    public static implicit operator Reward(RewardDescription description) =>
        new Reward(description.rewardType, description.rewardAssetId, (int) description.count);
}

public class RewardDescriptionComparer : IComparer<RewardDescription> {
    bool reverseSortOrder;
    public RewardDescriptionComparer(bool reverseSortOrder = false ) {
        this.reverseSortOrder = reverseSortOrder;
    }

    /// <summary>
    /// Reward type rank always sorts ascending; reverseSortOrder only flips the order among
    /// descriptions of the same type.
    /// </summary>
    public int Compare(RewardDescription first, RewardDescription second) {
        var firstRank = Reward.GetRewardTypeSortRank(first.rewardType);
        var secondRank = Reward.GetRewardTypeSortRank(second.rewardType);
        if (firstRank != secondRank)
            return firstRank.CompareTo(secondRank);
        else {

            // With realSortOrder values 2 and 5 in one type, the result is negative normally and
            // positive when reversed.
            var  sign = (reverseSortOrder ? -1 : 1);
            return sign * first.realSortOrder.CompareTo(second.realSortOrder);
        }
    }
}
