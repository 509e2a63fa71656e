/*
 * Holds the quest state: refresh times, slot counts and ongoing counters as nullable integers,
 * plus one list per quest category. Update merges a partial snapshot into it. A scalar is
 * overwritten only when the update carries a value, each list present in the update replaces the
 * old contents in place, and lastUpdated advances to the newest quest timestamp seen. Equals
 * compares every scalar and list except lastUpdated, using the quests' own Equals per element, and
 * logs and counts the first difference. City quests keep their given order, while the other lists
 * are sorted when stored and when compared.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class QuestInfo
{
    /// <summary>
    /// Newest quest lastUpdated seen by Update; it never moves backward, and Equals ignores it.
    /// </summary>
    public int? lastUpdated;
    public int? cityTimerQuestRefreshTime;
    public int? clanTimerQuestRefreshTime;
    public int? realmQuestRefreshTime;
    public int? cityTimerQuestSlotsRemaining;
    public int? clanTimerQuestSlotsRemaining;
    public int? cityTimerQuestOngoing;
    public int? clanTimerQuestOngoing;
    public List<CityQuest> cityQuests;
    public List<CityTimerQuest> cityTimerQuests;
    public List<ClanTimerQuest> clanTimerQuests;
    public List<RealmQuest> realmQuests;
    public List<StoryQuest> storyQuests;

    /// <summary>
    /// Two null lists are equal, and a null against a non-null list is not. When sort is true only
    /// list2 is sorted, in place, so the second list passed in is reordered. The lists on this
    /// object are already sorted when Update filled them, and List.Sort throws if the element type
    /// is not comparable.
    /// </summary>
    private bool ListEqual<T>(List<T> list1, List<T> list2, bool sort = true) where T : BaseQuest
    {
        if (list1 == null || list2 == null)
            return list1 == list2;
        if (list1.Count != list2.Count)
            return false;
        if (sort)
            list2.Sort();
        // Compared by position after the count check, so the same quests in another order are
        // unequal when sort is false.
        for (int i = 0, j = list1.Count; i < j; i++)
        {
            if (!list1[i].Equals(list2[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the scalars in declaration order, then the lists, and returns at the first
    /// difference.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj.GetType() != typeof(QuestInfo))
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - type {0}, {1}", obj.GetType(), typeof(QuestInfo));
            return false;
        }

        QuestInfo x = (QuestInfo)obj;

        // The XOR makes null differ from 0: both default to 0, but HasValue is false on one side
        // and true on the other, so the check fails; two nulls pass.
        if (x.cityTimerQuestRefreshTime.GetValueOrDefault() != cityTimerQuestRefreshTime.GetValueOrDefault() || x.cityTimerQuestRefreshTime.HasValue ^ cityTimerQuestRefreshTime.HasValue)
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - cityTimerQuestRefreshTime {0}, {1}", x.cityTimerQuestRefreshTime, cityTimerQuestRefreshTime);
            return false;
        }
        if (x.clanTimerQuestRefreshTime.GetValueOrDefault() != clanTimerQuestRefreshTime.GetValueOrDefault() || x.clanTimerQuestRefreshTime.HasValue ^ clanTimerQuestRefreshTime.HasValue)
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - clanTimerQuestRefreshTime {0}, {1}", x.clanTimerQuestRefreshTime, clanTimerQuestRefreshTime);
            return false;
        }
        if (x.realmQuestRefreshTime.GetValueOrDefault() != realmQuestRefreshTime.GetValueOrDefault() || x.realmQuestRefreshTime.HasValue ^ realmQuestRefreshTime.HasValue)
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - realmQuestRefreshTime {0}, {1}", x.realmQuestRefreshTime, realmQuestRefreshTime);
            return false;
        }
        if (x.cityTimerQuestSlotsRemaining.GetValueOrDefault() != cityTimerQuestSlotsRemaining.GetValueOrDefault() || x.cityTimerQuestSlotsRemaining.HasValue ^ cityTimerQuestSlotsRemaining.HasValue)
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - cityTimerQuestSlotsRemaining {0}, {1}", x.cityTimerQuestSlotsRemaining, cityTimerQuestSlotsRemaining);
            return false;
        }
        if (x.clanTimerQuestSlotsRemaining.GetValueOrDefault() != clanTimerQuestSlotsRemaining.GetValueOrDefault() || x.clanTimerQuestSlotsRemaining.HasValue ^ clanTimerQuestSlotsRemaining.HasValue)
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - clanTimerQuestSlotsRemaining {0}, {1}", x.clanTimerQuestSlotsRemaining, clanTimerQuestSlotsRemaining);
            return false;
        }
        if (x.cityTimerQuestOngoing.GetValueOrDefault() != cityTimerQuestOngoing.GetValueOrDefault() || x.cityTimerQuestOngoing.HasValue ^ cityTimerQuestOngoing.HasValue)
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - cityTimerQuestOngoing {0}, {1}", x.cityTimerQuestOngoing, cityTimerQuestOngoing);
            return false;
        }
        if (x.clanTimerQuestOngoing.GetValueOrDefault() != clanTimerQuestOngoing.GetValueOrDefault() || x.clanTimerQuestOngoing.HasValue ^ clanTimerQuestOngoing.HasValue)
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - clanTimerQuestOngoing {0}, {1}", x.clanTimerQuestOngoing, clanTimerQuestOngoing);
            return false;
        }
        // City quests are compared without sorting, so their order matters.
        if (!ListEqual(cityQuests, x.cityQuests, false))
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - cityQuests {0}, {1}", cityQuests != null ? cityQuests.Count : 0, x.cityQuests != null ? x.cityQuests.Count : 0);
            return false;
        }
        if (!ListEqual(cityTimerQuests, x.cityTimerQuests, true))
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - cityTimerQuests {0}, {1}", cityTimerQuests != null ? cityTimerQuests.Count : 0, x.cityTimerQuests != null ? x.cityTimerQuests.Count : 0);
            return false;
        }
        if (!ListEqual(clanTimerQuests, x.clanTimerQuests, true))
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - clanTimerQuests {0}, {1}", clanTimerQuests != null ? clanTimerQuests.Count : 0, x.clanTimerQuests != null ? x.clanTimerQuests.Count : 0);
            return false;
        }
        if (!ListEqual(realmQuests, x.realmQuests, true))
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - realmQuests {0}, {1}", realmQuests != null ? realmQuests.Count : 0, x.realmQuests != null ? x.realmQuests.Count : 0);
            return false;
        }
        if (!ListEqual(storyQuests, x.storyQuests, true))
        {
            QuestInfoDebug.LogAndCount("QuestInfo Not Equal - storyQuests {0}, {1}", storyQuests != null ? storyQuests.Count : 0, x.storyQuests != null ? x.storyQuests.Count : 0);
            return false;
        }

        return true;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <summary>
    /// Replaces the contents of oldQuests rather than the list object, so references held elsewhere
    /// to that list see the new quests.
    /// </summary>
    private void UpdateQuests<T>(List<T> oldQuests, List<T> newQuests, bool sort = true) where T : BaseQuest
    {
        if (newQuests != null)
        {
            oldQuests.Clear();
            oldQuests.AddRange(newQuests);
            if (sort)
                oldQuests.Sort();
        }

        // Keeps the largest lastUpdated. An unset value takes the first quest's value even when
        // that is null, and after that only a strictly larger quest value replaces it; 100 with
        // quests at 90 and 120 ends at 120.
        foreach (T quest in newQuests)
        {
            if (!lastUpdated.HasValue)
                lastUpdated = quest.lastUpdated;
            else if(quest.lastUpdated.HasValue)
            {
                if (quest.lastUpdated.HasValue && lastUpdated.HasValue && quest.lastUpdated.Value > lastUpdated.Value)
                {
                    lastUpdated = quest.lastUpdated;
                }
            }
        }
    }

    /// <summary>
    /// Partial merge: a null update is ignored, and fields or lists absent from the update keep
    /// their current values.
    /// </summary>
    public void Update(QuestInfo updatedInfo)
    {
        if (updatedInfo == null)
            return;
        if (updatedInfo.cityTimerQuestRefreshTime.HasValue)
            cityTimerQuestRefreshTime = updatedInfo.cityTimerQuestRefreshTime;
        if (updatedInfo.clanTimerQuestRefreshTime.HasValue)
            clanTimerQuestRefreshTime = updatedInfo.clanTimerQuestRefreshTime;
        if (updatedInfo.realmQuestRefreshTime.HasValue)
            realmQuestRefreshTime = updatedInfo.realmQuestRefreshTime;
        if (updatedInfo.cityTimerQuestSlotsRemaining.HasValue)
            cityTimerQuestSlotsRemaining = updatedInfo.cityTimerQuestSlotsRemaining;
        if (updatedInfo.clanTimerQuestSlotsRemaining.HasValue)
            clanTimerQuestSlotsRemaining = updatedInfo.clanTimerQuestSlotsRemaining;
        if (updatedInfo.cityTimerQuestOngoing.HasValue)
            cityTimerQuestOngoing = updatedInfo.cityTimerQuestOngoing;
        if (updatedInfo.clanTimerQuestOngoing.HasValue)
            clanTimerQuestOngoing = updatedInfo.clanTimerQuestOngoing;

        // A non-null list replaces the old contents even when empty, so an empty list in the
        // update clears that category; a missing local list is created on first use.
        if (updatedInfo.cityQuests != null)
        {
            if (cityQuests == null)
                cityQuests = new List<CityQuest>();
            // sort false keeps city quests in the update's order, which matches the unsorted
            // comparison in Equals.
            UpdateQuests(cityQuests, updatedInfo.cityQuests, false);
        }

        if (updatedInfo.cityTimerQuests != null)
        {
            if (cityTimerQuests == null)
                cityTimerQuests = new List<CityTimerQuest>();
            // The other categories are sorted once stored, the order Equals expects on this side.
            UpdateQuests(cityTimerQuests, updatedInfo.cityTimerQuests);
        }

        if (updatedInfo.clanTimerQuests != null)
        {
            if (clanTimerQuests == null)
                clanTimerQuests = new List<ClanTimerQuest>();
            UpdateQuests(clanTimerQuests, updatedInfo.clanTimerQuests);
        }

        if (updatedInfo.realmQuests != null)
        {
            if (realmQuests == null)
                realmQuests = new List<RealmQuest>();
            UpdateQuests(realmQuests, updatedInfo.realmQuests);
        }

        if (updatedInfo.storyQuests != null)
        {
            if (storyQuests == null)
                storyQuests = new List<StoryQuest>();
            UpdateQuests(storyQuests, updatedInfo.storyQuests);
        }
    }
}
