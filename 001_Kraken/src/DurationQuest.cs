using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Duration Quest model. A duration quest is an entity that users collect that
/// lasts through a certain duration after which it can be collected.
/// </summary>
public class DurationQuest
{
    public int id;
    public int? questId;
    public int questType;    
    public int? duration;
    public int? sortRank;

    public int? lastUpdate;
    public int? startDate;
    public int? completionDate;
    public int? collectionDate;

    /// <summary>
    /// The static parameters of the quest as set out by the Backoffice.
    /// </summary>
    public StaticData quest;
    public List<Reward> rewards;

    /// <summary>
    /// Whether the quest is either not started yet or not collected yet.
    /// </summary>
    public bool Displayable
    {
        // Hidden only once a quest has been both started and collected.
        get { return !this.startDate.HasValue || !this.collectionDate.HasValue; }
    }

    /// <summary>
    /// Whether the quest has been started and not collected yet.
    /// </summary>
    public bool Ongoing
    {
        get { return this.startDate.HasValue && !this.collectionDate.HasValue; }
    }

    public bool Started
    {
        get { return this.startDate.HasValue; }
    }

    public bool Startable
    {
        get { return !this.startDate.HasValue; }
    }

    /// <summary>
    /// Whether the quest's completion date has been reached.
    /// </summary>
    public bool Completed
    {
        get
        {
            if (this.completionDate.HasValue)
            {
                TimeSyncStore timeSyncStore = Singleton<TimeSyncStore>.Instance;
                // A quest counts as complete when the remaining time is zero or negative.
                return timeSyncStore.TimeRemained(this.completionDate.Value).TotalSeconds <= 0;
            }
            return false;
        }
    }

    public bool Collectable
    {
        // The quest must be complete and not yet collected.
        get { return !this.collectionDate.HasValue && this.Completed; }
    }

    /// <summary>
    /// Static data on a quest.
    /// </summary>
    public class StaticData
    {
        public string title;
        public string description;
        public int rarity;
    }
}
