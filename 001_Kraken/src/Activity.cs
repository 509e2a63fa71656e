/*
 * Wraps one realm activity at an x, y map position and exposes read-only views of it. The nullable
 * integer timestamps for scheduled, start and end time are converted to DateTime values on demand.
 * Those values are cached and dropped whenever the raw timestamp changes, and the status checks
 * compare them with the synced server time. A comma-separated description is split once and read
 * by position for the initiator march, the target and the target group. A static comparison orders
 * combat activities, and a separate comparer lets ActivityType act as a dictionary key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Compares ActivityType values directly and hashes each by its integer value, so it can serve as
/// the key comparer of a dictionary or set.
/// </summary>
public class ActivityTypeEqualityComparer : IEqualityComparer<ActivityType>
{
	bool IEqualityComparer<ActivityType>.Equals(ActivityType x, ActivityType y)
	{
		return x == y;
	}
	
	int IEqualityComparer<ActivityType>.GetHashCode(ActivityType obj)
	{
		return (int)obj;
	}
}

public class Activity : RealmObject
{
	/// <summary>
	/// Static table of five integer pairs shared by every instance; readonly fixes only the
	/// reference, so entries can still be added or changed at runtime.
	/// </summary>
	public static readonly Dictionary<int, int> ACTIVITY_MARCH_TYPES = new Dictionary<int, int>()
    {   { 300, 200 },
        { 301, 207 },
        { 304, 206 },
        { 305, 208 },
        { 306, 209 }
    };
    public int x;
    public int y;
    public int siteObjectType;
    public int siteObjectId;
    public int marchCount;
    public ActivityProgression activityProgress { get; set; }
    public ulong? capacity;

    private int? _scheduledTime;
    /// <summary>
    /// Setting a different value clears the cached DateTime, so ScheduledDateTime converts again on
    /// its next read; setting the same value keeps the cache.
    /// </summary>
    public int? scheduledTime
    {
        get
        {
            return _scheduledTime;
        }
        set
        {
            if (value != _scheduledTime)
            {
                _scheduledTime = value;
                _scheduledDateTime = null;
            }
        }
    }

    private DateTime? _scheduledDateTime;
    
    private int? _startTime;
    /// <summary>
    /// Same cache-clearing rule as scheduledTime, applied to StartDateTime.
    /// </summary>
    public int? startTime
    {
        get
        {
            return _startTime;
        }
        set
        {
            if (value != _startTime)
            {
                _startTime = value;
                _startDateTime = null;
            }
        }
    }

    private DateTime? _startDateTime;
    
    private int? _endTime;
    /// <summary>
    /// Same cache-clearing rule as scheduledTime, applied to EndDateTime.
    /// </summary>
    public int? endTime
    {
        get
        {
            return _endTime;
        }
        set
        {
            if (value != _endTime)
            {
                _endTime = value;
                _endDateTime = null;
            }
        }
    }
    
    private DateTime? _endDateTime;
    
    /// <summary>
    /// The activity kind is the base object's objectType cast to the enum.
    /// </summary>
    public ActivityType activityType
    {
        get
        {
            return (ActivityType)objectType;
        }
    }
    
    public SiteType siteSiteType
    {
        get
        {
            return (SiteType)siteObjectType;
        }
    }

    public RealmKey siteKey
    {
        get
        {
            return RealmObject.GetObjectKey(siteObjectType, siteObjectId);
        }
    }

    public bool IsInRange(RealmRange range)
    {
        return range.Contains(x,y);
    }

    /// <summary>
    /// Frustum ranges hold flat cell indexes, so the coordinates are turned into one index before
    /// the lookup.
    /// </summary>
    public bool IsInFrustumRange(RealmFrustumRange frustumRange)
    {
        return frustumRange.Contains(RealmCoordinate.IndexFromCoordinates(x, y));
    }

    /// <summary>
    /// True when there is an end time and either no start time or a start at or after the end, e.g.
    /// start 100 with end 100, or no start with end 50.
    /// </summary>
    public bool IsInstant
    {
        get
        {
            return endTime.HasValue && (!startTime.HasValue || (startTime.Value >= endTime.Value));
        }
    }
    
    /// <summary>
    /// Converts once and caches the result; while scheduledTime is null it returns null and tries
    /// again on each read.
    /// </summary>
    public DateTime? ScheduledDateTime
    {
        get
        {
            if (!_scheduledDateTime.HasValue)
            { 
                if (scheduledTime.HasValue)
                    _scheduledDateTime = BaseUtility.TimestampToDateTime(scheduledTime.Value);
            }
            return _scheduledDateTime;
        }
    }

    /// <summary>
    /// Same lazy conversion and caching as ScheduledDateTime.
    /// </summary>
    public DateTime? StartDateTime
    {
        get
        {
            if (!_startDateTime.HasValue)
            {
                if (startTime.HasValue)
                    _startDateTime = BaseUtility.TimestampToDateTime(startTime.Value);
            }
            return _startDateTime;
        }
    }

    /// <summary>
    /// Same lazy conversion and caching as ScheduledDateTime.
    /// </summary>
    public DateTime? EndDateTime
    {
        get
        {
            if (!_endDateTime.HasValue)
            {
                if (endTime.HasValue)
                    _endDateTime = BaseUtility.TimestampToDateTime(endTime.Value);
            }
            return _endDateTime;
        }
    }

    /// <summary>
    /// Prefers the start time and falls back to the scheduled time, so it is null only when both
    /// are null.
    /// </summary>
    public DateTime? ScheduledOrStartDateTime
    {
        get
        {
            return StartDateTime.HasValue ? StartDateTime : ScheduledDateTime;
        }
    }

    /// <summary>
    /// True only while the scheduled moment is strictly after the current server time.
    /// </summary>
    public bool IsScheduled
    {
        get
        {
            return scheduledTime.HasValue && ScheduledDateTime.Value > Singleton<TimeSyncStore>.Instance.CurrentServerTime;
        }
    }
    
    /// <summary>
    /// A start exactly at the current server time already counts as started.
    /// </summary>
    public bool IsStarted
    {
        get
        {
            return startTime.HasValue && StartDateTime.Value <= Singleton<TimeSyncStore>.Instance.CurrentServerTime;
        }
    }
    
    /// <summary>
    /// An end exactly at the current server time already counts as ended.
    /// </summary>
    public bool IsEnded
    {
        get
        {
            return endTime.HasValue && EndDateTime.Value <= Singleton<TimeSyncStore>.Instance.CurrentServerTime;
        }
    }

    /// <summary>
    /// Excludes start equal to end, so zero-length activities are never ongoing; an activity that
    /// has started and has no end time counts as ongoing.
    /// </summary>
    public bool IsOngoing
    {
        get
        {
            return IsStarted && !IsEnded && startTime != endTime;
        }
    }

    /// <summary>
    /// Ended either through the object's state or because the end time has passed.
    /// </summary>
    public bool IsActivityObjectEnded
    {
        get
        {
            return (state.HasValue && state.Value == (int)RealmActivityState.ENDED) || IsEnded;
        }
    }

    /// <summary>
    /// Description split on commas, filled by whichever getter below runs first and then reused.
    /// </summary>
    string[] descriptives;

    /// <summary>
    /// Field 0 of the description. An empty field gives null, and a non-numeric one makes
    /// Int32.Parse throw; "5,12,,7" gives 5.
    /// </summary>
    public int? initiatorMarchObjectType
    {
        get
        {
            if (String.IsNullOrEmpty(description))
                return null;
            if (descriptives == null)
                descriptives = description.Split(',');
            return String.IsNullOrEmpty(descriptives[0]) ? null : (int?)Int32.Parse(descriptives[0]);
        }
    }
    
    /// <summary>
    /// Field 1 of the description; "5,12,,7" gives 12.
    /// </summary>
    public int? initiatorMarchObjectId
    {
        get
        {
            if (String.IsNullOrEmpty(description))
                return null;
            if (descriptives == null)
                descriptives = description.Split(',');
            return String.IsNullOrEmpty(descriptives[1]) ? null : (int?)Int32.Parse(descriptives[1]);
        }
    }
    
    /// <summary>
    /// Builds a key only when fields 0 and 1 are both non-empty, otherwise null.
    /// </summary>
    public RealmKey initiatorMarchKey
    {
        get
        {
            if (String.IsNullOrEmpty(description))
                return null;
            if (descriptives == null)
                descriptives = description.Split(',');
            if (String.IsNullOrEmpty(descriptives[0]) || String.IsNullOrEmpty(descriptives[1]))
                return null;
            return GetObjectKey(Int32.Parse(descriptives[0]), Int32.Parse(descriptives[1]));
        }
    }
    
    /// <summary>
    /// Field 2 of the description; in "5,12,,7" that field is empty, so the result is null.
    /// </summary>
    public int? targetId
    {
        get
        {
            if (String.IsNullOrEmpty(description))
                return null;
            if (descriptives == null)
                descriptives = description.Split(',');
            // Logs on a short description and reports no target in that case.
            if (descriptives.Length < 3)
            {
                Debug.LogError(key);
                return null;
            }
            return String.IsNullOrEmpty(descriptives[2]) ? null : (int?)Int32.Parse(descriptives[2]);
        }
    }
    
    /// <summary>
    /// Field 3, or null when there are fewer than four fields; "5,12,,7" gives 7.
    /// </summary>
    public int? targetGroupId
    {
        get
        {
            if (String.IsNullOrEmpty(description))
                return null;
            if (descriptives == null)
                descriptives = description.Split(',');
            if (descriptives.Length < 4)
                return null;
            return String.IsNullOrEmpty(descriptives[3]) ? null : (int?)Int32.Parse(descriptives[3]);
        }
    }
    
    /// <summary>
    /// Only user-city sites count; compares field 3 with the current group id from GroupStore.
    /// </summary>
    public bool TargetingMyClan
    {
        get
        {
            return siteObjectType == (int)SiteType.USER_CITY && targetGroupId.HasValue && targetGroupId.Value == Singleton<GroupStore>.Instance.groupId;
        }
    }
    
    /// <summary>
    /// Only user-city sites count; compares field 2 with the current user's id from UserStore.
    /// </summary>
    public bool TargetingMe
    {
        get
        {
            return siteObjectType == (int)SiteType.USER_CITY && targetId.HasValue && targetId.Value == UserStore.Instance.gameUser.userId;
        }
    }

    /// <summary>
    /// Joining is open only for offensive reinforcements still in the scheduled state.
    /// </summary>
    public bool AllowJoin
    {
        get
        {
            return activityType == ActivityType.OFFENSIVE_REINFORCE
                && state.HasValue && state.Value == (int)RealmActivityState.SCHEDULED;
        }
    }

    /// <summary>
    /// For combat activities the level value holds the attack type, and a rally is recognised from
    /// it.
    /// </summary>
    public bool IsRallyCombatActivity
    {
        get
        {
            return activityType == ActivityType.COMBAT
                && level.HasValue && (RealmAttackType)level.Value == RealmAttackType.Rally;
        }
    }
    
    /// <summary>
    /// Capacity minus size, each taken as 0 when null and clamped at 0 so the unsigned subtraction
    /// cannot wrap; capacity 100 with size 30 gives 70, with size 130 gives 0.
    /// </summary>
    public ulong AvailableSize
    {
        get
        {
            ulong total = capacity ?? 0;
            ulong used = size ?? 0;
            return total > used ? total - used : 0UL;
        }
    }
    
    /// <summary>
    /// Sort comparison. Activities with an end time come first, earliest end first; if only one has
    /// an end time, that one sorts first; if neither has one, they are ordered by scheduled time.
    /// Ends 50 and 20 put the 20 first.
    /// </summary>
    public static int CombatActivityCompare(Activity a1, Activity a2)
    {
        if (a1.endTime != null && a2.endTime != null)
        {
            return ((int)a1.endTime).CompareTo((int)a2.endTime);
        }
        else if (a1.endTime != null)
        {
            return -1;
        }
        else if (a2.endTime != null)
        {
            return 1;
        }
        return ((int)a1.scheduledTime).CompareTo((int)a2.scheduledTime);
    }

    /// <summary>
    /// One-line log text with key, owner, position and server time, plus start and end times when
    /// set.
    /// </summary>
    public string ToDebugString()
    {
        string debugString = key + " - owner: " + ownerUsername + " x: " + x + " y: " + y + " serverTime: " + Singleton<TimeSyncStore>.Instance.CurrentServerTime;
        if (StartDateTime.HasValue)
            debugString += " StartDateTime: " + StartDateTime.Value;
        if (EndDateTime.HasValue)
            debugString += " EndDateTime: " + EndDateTime.Value;
        return debugString;
    }
}
