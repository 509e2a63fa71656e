using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Common data for every quest kind; subclasses override the state flags, and these base versions
/// always return false.
/// </summary>
public class BaseQuest : IComparable<BaseQuest>
{
	public int questId;
	public int questInstanceId;
	public int rarity;
	public int visibleLevel;
	public int level;
	public int maxLevel;
	public ulong visibleScore;
	public ulong score;
	public int completedLevel;
	public int? lastUpdated;
	public UInt64? visibleRequiredScore;
	public UInt64? requiredScore;
	public int? uncollectedLevel;
	public int? sortRank;
	public int? questSortRank;
	public string title;
	public string description;
	public string visibleLevelDescription;
	public string levelDescription;
	public List<Reward> rewards;

	public BaseQuest ()
	{
	}

	public virtual BaseQuestProperties GetProperties ()
	{
		return null;
	}

	public virtual bool startable
	{
		get
		{
			return false;
		}
	}

	public virtual bool started
	{
		get 
		{
			return false;
		}
	}

	public virtual bool expired
	{
		get 
		{
			return false;
		}
	}

	public virtual bool completed
	{
		get 
		{
			return false;
		}
	}

	public virtual bool cancellable
	{
		get 
		{
			return false;
		}
	}

	/// <summary>
	/// A non-zero uncollected level counts as pending even when the quest does not read as
	/// completed.
	/// </summary>
	public virtual bool rewardsPending
	{
		get 
		{
			// if uncollected level is set and non zero it is definitely pending
			// if it is not set however, then we need to check the completed and completedLevel;
			return (uncollectedLevel != null && uncollectedLevel != 0) || 
				(this.completed == true && this.completedLevel < this.visibleLevel);
		}
	}

	public virtual bool actionable
	{
		get
		{
			return startable || cancellable || rewardsPending;
		}
	}
	
	/// <summary>
	/// Returns null for quest types not listed here, and GetNameForQuestClass then gets a null
	/// type.
	/// </summary>
	public static Type GetQuestClassByType (QuestType questType)
	{
		Type targetType = null;
		if (questType == QuestType.CITY_QUEST)
		{
			targetType = typeof (CityQuest);
		}
		else if (questType == QuestType.CITY_TIMER_QUEST)
		{
			targetType = typeof (CityTimerQuest);
		}
		else if (questType == QuestType.CLAN_TIMER_QUEST)
		{
			targetType = typeof (ClanTimerQuest);
		}
		else if (questType == QuestType.REALM_QUEST)
		{
			targetType = typeof (RealmQuest);
		}
		else if (questType == QuestType.STORY_QUEST)
		{
			targetType = typeof (StoryQuest); 
		}
		return targetType;
	}
	
	/// <summary>
	/// Any unlisted class maps to NON_QUEST.
	/// </summary>
	public static QuestType GetQuestTypeForClass (Type questClassType)
	{
		QuestType questType = QuestType.NON_QUEST;
		if (questClassType == typeof (CityQuest))
		{
			questType = QuestType.CITY_QUEST;
		}
		else if (questClassType == typeof (CityTimerQuest))
		{
			questType = QuestType.CITY_TIMER_QUEST;
		}
		else if (questClassType == typeof (ClanTimerQuest))
		{
			questType = QuestType.CLAN_TIMER_QUEST;
		}
		else if (questClassType == typeof (RealmQuest))
		{
			questType = QuestType.REALM_QUEST;
		}
		else if (questClassType == typeof (StoryQuest))
		{
			questType = QuestType.STORY_QUEST;
		}

		return questType;
	}
	
	public static string GetNameForQuestClass (Type questClassType)
	{
		return (string)SingletonBehaviour<StringContainerController>.Instance.taskStringContainer.GetTaskStrings(questClassType).taskDefaultTitlePlural;
	}
	
	public static string GetQuestTypeName (QuestType type)
	{
		Type questClassType = GetQuestClassByType (type);
		return GetNameForQuestClass (questClassType);
	}
	
	/// <summary>
	/// Gets the originating QuestType for this BaseQuest derived instance
	/// </summary>
	/// <remarks>If the type cannot be derived then QuestType.NON_QUEST is returned. This
	/// may indicated that an unknown (new) BaseQuest derived type has been encountered.</remarks>
	/// <returns>The quest type.</returns>
	public QuestType GetQuestType()
	{
		return GetQuestTypeForClass(GetType());
	}

    /// <summary>
	/// Gets a pluralised description of the un-prefixed quest type that this quest virtual
	/// type maps onto.
	/// </summary>
	/// <returns>The quest type name.</returns>
	public string GetQuestTypeName()
    {
	    Type questClassType = this.GetType();
		return GetNameForQuestClass (questClassType);
	}

    /// <summary>
    /// IComparer implementation, returns 0 if equal, -1 if less than and 1 if greater than
    /// </summary>
    /// <param name="q1">Q1.</param>
    /// <param name="q2">Q2.</param>
    public static int Compare(BaseQuest q1, BaseQuest q2)
    {

		// Completed quests sort first; otherwise lower sortRank comes first, with a missing rank
		// read as 0, then questSortRank decides.
		int rankResult = 0;
		if (q1.completed && !q2.completed)
		{
			rankResult = -1;
		}
		else if (!q1.completed && q2.completed)
		{
			rankResult = 1;
		}
		else if (q1.sortRank != q2.sortRank)
		{
			// Plain subtraction, so very large ranks of opposite sign could overflow.
			rankResult = (q1.sortRank.GetValueOrDefault() - q2.sortRank.GetValueOrDefault());
		}
		else
		{
			rankResult = (q1.questSortRank.GetValueOrDefault() - q2.questSortRank.GetValueOrDefault());
		}
		
		return rankResult;
    }
    /// <summary>
    /// IComparable
    /// </summary>
    public virtual int CompareTo(BaseQuest other)
    {
        return Compare(this, other);
    }

	/// <summary>
	/// The <see cref="IEqualityComparer"/> to use for comparing BaseQuest instances
	/// </summary>
	public static readonly IEqualityComparer<BaseQuest> DEFAULT_EQUALITY_COMPARER = new QuestEquality.QuestDataEquality();
	
	public override bool Equals(object obj)
	{
		if (obj == null) return false;
		if (object.ReferenceEquals (this, obj)) return true;
		
		if (!(obj is BaseQuest)) return false;
		var other = (BaseQuest)obj;
		
		return BaseQuest.DEFAULT_EQUALITY_COMPARER.Equals (this, other);
	}

	public override int GetHashCode()
	{
		return BaseQuest.DEFAULT_EQUALITY_COMPARER.GetHashCode (this);
	}
}
