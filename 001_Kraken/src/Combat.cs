/*
 * Holds one combat record and derives views of it: start and end times, site lookup, combat kind,
 * whether the current user attacks or defends, and progress against server time. Start and end
 * DateTimes are converted once and cached, with DateTime.MinValue as the not-yet-set marker. The
 * per-user processed data is built lazily for the logged-in user.
 */
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Utility;
using UnityEngine;

[Serializable]
public class Combat
{
	public int combatInstanceId;
	public SiteType attackerType;
	public int attackerId;
	public string attackerName;
	public int? attackerGroupId;
	public string attackerGroupName;
	public SiteType defenderType;
	public int defenderId;
	public string defenderName;
	public int? defenderGroupId;
	public string defenderGroupName;
	public int x;
	public int y;
	public SiteType siteType;
	public int siteId;
	public int attackerReinforceSize;
	public int defenderReinforceSize;
	public CombatResult result;
	public int? resultCombatInstanceId;
	public bool attackerSuccess;
	public bool targetSurvival;
	public int? rallyInitiatedTime;
	public int rallyDuration;
	public int startTime;
	public int endTime;
	public bool collected;
	public bool viewed;
	public List<CombatParticipant> participants;
	public Dictionary<int, List<CombatLoot>> loots;
	public int timestamp;
	public bool completed;

	private DateTime _startDateTime = DateTime.MinValue;
	private DateTime _endDateTime = DateTime.MinValue;

	public ProcessedCombatData processedData
	{
		get
		{
			// The processed data is built on first access for the user logged in at that moment
			// and then reused. ProcessDataAsUser builds a fresh, uncached copy for any other user
			// id.
			if (_processedData == null) _processedData = new ProcessedCombatData(this, UserStore.Instance.gameUser.userId);
			return _processedData;
		}
	}

	public DateTime StartDateTime
	{
		get
		{
			if (_startDateTime == DateTime.MinValue) _startDateTime = BaseUtility.TimestampToDateTime(startTime);
			return _startDateTime;
		}
	}

	public DateTime EndDateTime
	{
		get
		{
			if (_endDateTime == DateTime.MinValue) _endDateTime = BaseUtility.TimestampToDateTime(endTime);
			return _endDateTime;
		}
	}

	public int RemainingTime
	{
		get
		{
			// Seconds from start to end, clamped at zero: timestamps 90 seconds apart give 90, and
			// an end at or before the start gives 0.
			return Mathf.Max(0, (int)(EndDateTime - StartDateTime).TotalSeconds);
		}
	}

	public RealmKey SiteKey
	{
		get
		{
			return RealmObject.GetObjectKey((int)siteType, siteId);
		}
	}

	public Site Site
	{
		get
		{
			// Land PvE combats have no realm site, so the lookup is skipped and null is returned.
			return IsLandPve ? null : Singleton<RealmStore>.Instance.sites.GetValueOrNull(SiteKey);
		}
	}

	public bool IsLandPve
	{
		get
		{
			// A user-city site at coordinates (0, 0) marks a land PvE combat.
			return siteType == SiteType.USER_CITY && x == 0 && y == 0;
		}
	}

	public bool IsWorldPve
	{
		get
		{
			return defenderType == SiteType.WORLD_PVE;
		}
	}

	public bool IsPvp
	{
		get
		{
			return defenderType == SiteType.USER_CITY;
		}
	}

	public bool IsRallyCombat
	{
		get
		{
			return rallyInitiatedTime.HasValue && rallyDuration > 0;
		}
	}

	public bool IsPlayerAttacker
	{
		get
		{
			return attackerType == SiteType.USER_CITY && attackerId == UserStore.Instance.gameUser.userId;
		}
	}

	public bool IsPlayerDefender
	{
		get
		{
			return defenderType == SiteType.USER_CITY && defenderId == UserStore.Instance.gameUser.userId;
		}
	}

	public Activity CombatActivity
	{
		get
		{
			// The activity is keyed by the COMBAT activity type and this combat's instance id, and
			// the result stays null when the store has no entry.
			RealmKey key = RealmObject.GetObjectKey((int)ActivityType.COMBAT, combatInstanceId);

			Activity activity = null;
			Singleton<RealmStore>.Instance.activities.TryGetValue(key, out activity);
			return activity;
		}
	}

	public bool IsInstant
	{
		get
		{
			// A combat whose end is not after its start counts as instant.
			return startTime >= endTime;
		}
	}

	public bool IsStarted
	{
		get
		{
			return StartDateTime <= Singleton<TimeSyncStore>.Instance.CurrentServerTime;
		}
	}

	public bool IsEnded
	{
		get
		{
			return EndDateTime <= Singleton<TimeSyncStore>.Instance.CurrentServerTime;
		}
	}

	public ProcessedCombatData ProcessDataAsUser(int userId)
	{
		return new ProcessedCombatData(this, userId);
	}

	private ProcessedCombatData _processedData = null;
}
