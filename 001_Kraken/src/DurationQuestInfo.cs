using System;
using System.Collections.Generic;

/// <summary>
/// Duration Quest Info extra data about a user's duration quests.
/// </summary>
public class DurationQuestUpdate
{
	public int questType;
    public bool unlocked;
    public int duration;
    /// <summary>
    /// Null means no refresh time was supplied.
    /// </summary>
    public int? nextRefresh; // When the user's quests will refresh, UTC seconds timestamp
}

/// <summary>
/// The Duration Quest Info model.
/// </summary>
public class DurationQuestInfo
{
    public int? lastUpdated;
    /// <summary>
    /// This is the total, not what remains; see CityQuestSlotsRemaining.
    /// </summary>
    public int? cityQuestTotalSlots; // Total slot amount (not remaining slot count)
    public int? clanQuestTotalSlots; // Total slot amount (not remaining slot count)
    public DurationQuestUpdate cityQuestUpdate;
    public DurationQuestUpdate clanQuestUpdate;
    public List<DurationQuest> cityQuests;
    public List<DurationQuest> clanQuests;

    // Private members follow

    /// <summary>
    /// Newest lastUpdated merged so far, for the stale check. lastUpdated itself stays as it is,
    /// since a null there makes the quests dialog fetch the quests again when it is shown.
    /// </summary>
    private int? newestLastUpdated;

    private int ongoingCityQuestCount;
    /// <summary>
    /// Derived in Update; these values are only refreshed when a new quest list arrives.
    /// </summary>
    private int cityQuestSlotsRemaining;
    private int ongoingClanQuestCount;
    private int clanQuestSlotsRemaining;

    /// <summary>
    /// Count of ongoing city quests.
    /// </summary>
    public int OngoingCityQuestCount
    {
        get { return this.ongoingCityQuestCount; }
    }

    /// <summary>
    /// Slots remaining for city quests.
    /// </summary>
    public int CityQuestSlotsRemaining
    {
        get { return this.cityQuestSlotsRemaining; }
    }

    /// <summary>
    /// Count of ongoing clan quests.
    /// </summary>
    public int OngoingClanQuestCount
    {
        get { return this.ongoingClanQuestCount; }
    }

    /// <summary>
    /// Slots remaining for clan quests.
    /// </summary>
    public int ClanQuestSlotsRemaining
    {
        get { return this.clanQuestSlotsRemaining; }
    }

    /// <summary>
    /// Update the state of the current model with a new model. Null values imply no change
    /// in the field.
    /// </summary>
    public void Update(DurationQuestInfo updatedInfo)
    {
        if (updatedInfo == null)
        {
            return;
        }

        // Skip updates if the other model is outdated
        if (updatedInfo.lastUpdated != null && updatedInfo.lastUpdated < this.newestLastUpdated)
        {
            return;
        }

        if (updatedInfo.lastUpdated != null)
        {
            this.newestLastUpdated = updatedInfo.lastUpdated;
        }

        // Only non-null fields overwrite existing ones, so the server can send partial updates.
        if (updatedInfo.cityQuestTotalSlots != null)
        {
            this.cityQuestTotalSlots = updatedInfo.cityQuestTotalSlots;
        }
        if (updatedInfo.clanQuestTotalSlots != null)
        {
            this.clanQuestTotalSlots = updatedInfo.clanQuestTotalSlots;
        }
        if (updatedInfo.cityQuestUpdate != null)
        {
            this.cityQuestUpdate = updatedInfo.cityQuestUpdate;
        }
        if (updatedInfo.clanQuestUpdate != null)
        {
            this.clanQuestUpdate = updatedInfo.clanQuestUpdate;
        }
        if (updatedInfo.cityQuests != null)
        {
            // Takes the incoming list itself and sorts it in place, so the sender's list is
            // reordered too.
            this.cityQuests = updatedInfo.cityQuests;
            this.cityQuests.Sort(DurationQuestExtensions.Comparer);
            this.ongoingCityQuestCount = CountOngoingQuests(this.cityQuests);
            // Uses the total set just above, but if only the totals change, the remaining count
            // stays stale until the next list arrives.
            this.cityQuestSlotsRemaining = GetRemainingSlots(this.cityQuestTotalSlots, this.ongoingCityQuestCount);
        }
        if (updatedInfo.clanQuests != null)
        {
            this.clanQuests = updatedInfo.clanQuests;
            this.clanQuests.Sort(DurationQuestExtensions.Comparer);
            this.ongoingClanQuestCount = CountOngoingQuests(this.clanQuests);
            this.clanQuestSlotsRemaining = GetRemainingSlots(this.clanQuestTotalSlots, this.ongoingClanQuestCount);
        }
    }

    /// <summary>
    /// Count the amount of in progress quests.
    /// </summary>
    private int CountOngoingQuests(List<DurationQuest> quests)
    {
        int ongoing = 0;
        for (int i = 0; i < quests.Count; ++i)
        {
            DurationQuest quest = quests[i];
            if (quest.Ongoing)
            {
                ongoing++;
            }
        }
        return ongoing;
    }

    private int GetRemainingSlots(int? totalSlots, int usedSlots)
    {
        // A missing total counts as 0, and the result is never negative; for example, 3 slots with
        // 5 ongoing gives 0.
        int total = totalSlots.HasValue ? totalSlots.Value : 0;
        int remaining = total - usedSlots;
        return remaining >= 0 ? remaining : 0;
    }
}
