using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Quest with an optional start, duration, completion date and expiry, judged against the synced
/// server time.
/// </summary>
[SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
public abstract class TimerQuest : BaseQuest, IComparable<TimerQuest>
{
	public int? expiredDate;
	public int? startDate;
	public int? duration;
	public int? completionDate;

	protected TimerQuest ()
	{
	}

	public override bool startable
	{
		get
		{
			return !this.started;
		}
	}

	public override bool started
	{
		get 
		{
			return startDate != null;
		}
	}

	public override bool expired
	{
		get 
		{
			if (expiredDate == null)
			{
				return false;
			}
			TimeSyncStore sync = Singleton<TimeSyncStore>.Instance;
			// Expired once no time remains before expiredDate, and never when it is unset.
			return sync.TimeRemained(expiredDate.Value).TotalSeconds <= 0;
		}
	}

	/// <summary>
	/// Both checks must pass when both are set; with no score requirement and no dates at all, the
	/// quest reads as completed.
	/// </summary>
	public override bool completed
	{
		get 
		{
			// it is complete if the visibleRequiredScore is non-null and the visibleScore is >= visibleRequestScore
			bool complete = true;
			if (visibleRequiredScore != null)
			{
				complete = complete && (visibleRequiredScore != null && this.visibleScore >= visibleRequiredScore);
			}
			
			if (completionDate != null)
			{
				TimeSyncStore sync = Singleton<TimeSyncStore>.Instance;
				// The -1 gives the completion date one extra second to pass before the quest
				// counts as complete.
				complete = complete && (sync.TimeRemained(completionDate.Value).TotalSeconds <= -1);
			}
			else if (duration != null)
			{
				// with a duration but no completion date it cannot be complete
				return false;
			}
			
			return complete;
		}
	}

    /// <summary>
    /// Completed first; then earlier start, with unstarted last; then sortRank, title and instance
    /// id.
    /// </summary>
    public int Compare(TimerQuest q1, TimerQuest q2)
    {
        if (q1.completed && !q2.completed)
        {
            return -1;
        }
        else if (!q1.completed && q2.completed)
        {
            return 1;
        }
        else
        {
            // Start dates will not be null if the quest is completed (since it needs to have started in
            // order to be completed).
            if (q1.startDate != q2.startDate)
            {
                // Cannot be certain if either is null because they are "complete" at this point.
                if (q1.startDate == null)
                {
                    return 1;
                }
                else if (q2.startDate == null)
                {
                    return -1;
                }
                else
                {
                    // Start dates are integer times, so the difference orders earlier starts
                    // first.
                    return q1.startDate.Value - q2.startDate.Value;
                }
            }
            else if (q1.sortRank != q2.sortRank)
            {
                return (q1.sortRank.GetValueOrDefault() - q2.sortRank.GetValueOrDefault());
            }
			else if (q1.title != q2.title)
			{
				return (String.Compare(q1.title, q2.title)); 
			}
            else
            {
                return (q1.questInstanceId - q2.questInstanceId);
            }
        }
    }
 
    public int CompareTo(TimerQuest other)
    {
        return Compare(this, other);
    }
}

// there's no difference in implementations
#region CityTimerQuest

public class CityTimerQuest : TimerQuest, IComparable<CityTimerQuest>
{
	public CityTimerQuest ()
	{
	}
	
    /// <summary>
    /// IComparable
    /// </summary>
    public int CompareTo(CityTimerQuest other)
    {
        return Compare(this, other);
    }

	// TimerQuest needs to be considered non-cancellable ever since they
	// are removed automatically from the user's quest list when completed (area or both quests list)
	public override bool cancellable
	{
		get 
		{
			return false;
		}
	}
}
#endregion

#region ClanTimerQuest

public class ClanTimerQuest : TimerQuest, IComparable<ClanTimerQuest>
{
	public ClanTimerQuest ()
	{
	}

    /// <summary>
    /// IComparable
    /// </summary>
    public int CompareTo(ClanTimerQuest other)
    {
        return Compare(this, other);
    }

	// TimerQuest needs to be considered non-cancellable ever since they
	// are removed automatically from the user's quest list when completed (area or both quests list)
	public override bool cancellable
	{
		get 
		{
			return false;
		}
	}

}
#endregion

#region RealmQuest
/// <summary>
/// The only timer quest that can be cancelled, and only while it is started and not completed.
/// </summary>
public class RealmQuest : TimerQuest, IComparable<RealmQuest>
{
	public RealmQuest ()
	{
	}
	
    /// <summary>
    /// IComparable
    /// </summary>
    public int CompareTo(RealmQuest other)
    {
        return Compare(this, other);
    }


	/// <summary>
	/// Gets a value indicating whether this <see cref="RealmQuest"/> is cancellable.
	/// Realm Quest is cancellable if it has been started and is not complete.
	/// </summary>
	/// <value><c>true</c> if cancellable; otherwise, <c>false</c>.</value>
	public override bool cancellable
	{
		get 
		{
			return this.started && !this.completed;
		}
	}
}
#endregion

#region StoryQuestProperties
public class StoryQuestProperties : CityQuestProperties
{
	public string availableMessage;
	public string availableMessageAudioAsset;
	
	public StoryQuestProperties()
	{
	}
}
#endregion

#region StoryQuest

public class StoryQuest : TimerQuest, IComparable<StoryQuest>
{
	public StoryQuestProperties properties;

	public StoryQuest ()
	{
	}	

	public override BaseQuestProperties GetProperties ()
	{
		return this.properties;
	}

    /// <summary>
    /// IComparable
    /// </summary>
    public int CompareTo(StoryQuest other)
    {
        return Compare(this, other);
    }

	/// <summary>
	/// Ignores the score and dates; this is true only once completedLevel equals maxLevel.
	/// </summary>
	public override bool completed
	{
		get 
		{
			// for a story quest being completed is different than for a regular timer quest 
			// requires a true completion (i.e. completeLevel == maxlevel) in the API synchronization
			return this.completedLevel == this.maxLevel;
		}
	}

	// Story quests cannot be cancelled (it would cancel the whole quest series!)
	public override bool cancellable
	{
		get 
		{
			return false;
		}
	}
}
#endregion
