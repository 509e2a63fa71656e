/*
 * Keeps one observable dictionary of timer trackers per TimerType, keyed by an int id, in step
 * with the game stores and a per-second clock. Awake creates these dictionaries, inverts the march
 * and activity maps, groups their dictionaries into aggregated transactions and subscribes
 * handlers to store changes. Start adds pause and resume hooks and seeds the trackers from current
 * store contents. Most handlers funnel into UpdateTimerType, which prunes stale trackers,
 * refreshes availability and updates or creates trackers inside a transaction. Realm marches and
 * activities arrive as diffs and are ignored while the realm store is paused; the pause and resume
 * hooks prune and rebuild them instead. LateUpdate, at most once per second, notifies tick
 * observers and runs due scheduled callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;
using Logging = JALMELIO.Utility.Logging;
using Kraken.Timer;

/// <summary>
/// Singleton component; Awake destroys any second instance's game object before it registers
/// anything.
/// </summary>
public class TimerTrackingController : SingletonBehaviour<TimerTrackingController>
{
	/// <summary>
	/// Timer types listed here stay hidden until their unfolding step is unfolded;
	/// IsTrackerUnfolded treats every type missing from this map as unfolded. Several types share a
	/// step: CRAFTING, HERO_TIER and HERO_RANK all wait on HERO.
	/// </summary>
	public static readonly Dictionary<TimerType, string> timerUnfolding = new Dictionary<TimerType, string>(new TimerTypeEqualityComparer())
	{
		{ TimerType.RESEARCH,        UnfoldingStep.RESEARCH } ,
		{ TimerType.TRAINING,        UnfoldingStep.TRAINING } ,
		{ TimerType.HEALING,         UnfoldingStep.HEALING } ,
		{ TimerType.CHEST_UNLOCKING, UnfoldingStep.CHEST } ,
		{ TimerType.QUESTING_CLAN_TIMER_QUEST_ACTIVE,  UnfoldingStep.GROUP } ,
		{ TimerType.QUESTING_CITY_TIMER_QUEST_REFRESH, UnfoldingStep.TIMER_QUEST } ,
		{ TimerType.QUESTING_CLAN_DURATION_QUEST_ACTIVE,  UnfoldingStep.GROUP } ,
		{ TimerType.QUESTING_CITY_DURATION_QUEST_REFRESH, UnfoldingStep.TIMER_QUEST } ,
		{ TimerType.CRAFTING, UnfoldingStep.HERO } ,
		{ TimerType.HERO_TIER, UnfoldingStep.HERO } ,
		{ TimerType.HERO_RANK, UnfoldingStep.HERO } ,
	};

	/// <summary>
	/// Awake inverts this into timerToMarch. March types missing here get no tracker in
	/// OnMarchUpdate or OnRealmStoreResumed.
	/// </summary>
	public static readonly Dictionary<MarchType, TimerType> marchToTimer = new Dictionary<MarchType, TimerType>(new MarchTypeEqualityComparer()) {
		{ MarchType.USER_OFFENSIVE_STATIC,          TimerType.REALM_MARCH_OFFENSIVE_STATIC } ,
		{ MarchType.USER_DEFENSIVE,                 TimerType.REALM_MARCH_DEFENSIVE } ,
		{ MarchType.USER_SCOUTING,                  TimerType.REALM_MARCH_SCOUTING } ,
		{ MarchType.USER_CASTING,                   TimerType.REALM_MARCH_CASTING } ,
		{ MarchType.USER_RESOURCE,                  TimerType.REALM_MARCH_RESOURCE } ,
		{ MarchType.USER_GATHERING,                 TimerType.REALM_MARCH_GATHERING } ,
		{ MarchType.USER_RALLY_JOIN,                TimerType.REALM_MARCH_RALLY_JOIN } ,
		{ MarchType.USER_OFFENSIVE_DYNAMIC,         TimerType.REALM_MARCH_OFFENSIVE_DYNAMIC } ,
		{ MarchType.USER_STATIONING_RALLY_JOIN,     TimerType.REALM_MARCH_STATIONING_RALLY_JOIN } ,
	};

	/// <summary>
	/// Awake inverts this into timerToActivity. Activity types missing here get no tracker in
	/// OnActivityUpdate or OnRealmStoreResumed.
	/// </summary>
	public static readonly Dictionary<ActivityType, TimerType> activityToTimer = new Dictionary<ActivityType, TimerType>(new ActivityTypeEqualityComparer()) {
		{ ActivityType.COMBAT,                    TimerType.REALM_ACTIVITY_COMBAT } ,
		{ ActivityType.RESOURCE_GATHERING,        TimerType.REALM_ACTIVITY_RESOURCE_GATHERING } ,
		{ ActivityType.OFFENSIVE_REINFORCE,       TimerType.REALM_ACTIVITY_OFFENSIVE_REINFORCE } ,
		{ ActivityType.DEFENSIVE_REINFORCE,       TimerType.REALM_ACTIVITY_DEFENSIVE_REINFORCE } ,
		{ ActivityType.WONDER_CAPTURING,          TimerType.REALM_ACTIVITY_WONDER_CAPTURING } ,
		{ ActivityType.OFFENSIVE_REINFORCE_WONDER, TimerType.REALM_ACTIVITY_OFFENSIVE_REINFORCE_WONDER } ,
	};

	/// <summary>
	/// Awake adds an entry for every TimerType value, so timers[type] can be indexed without a key
	/// check. Inner keys are tracker ids: a land id, an object id, a quest id, or 0 for the single
	/// refresh trackers.
	/// </summary>
	public readonly Dictionary<TimerType, ObservableDictionary<int, AbstractTimerTracker>> timers = new Dictionary<TimerType, ObservableDictionary<int, AbstractTimerTracker>>(new TimerTypeEqualityComparer());
	/// <summary>
	/// Last availability seen per type. A missing key makes the first UpdateTrackerAvailability
	/// call for that type notify.
	/// </summary>
	private readonly Dictionary<TimerType, bool> timerAvailability = new Dictionary<TimerType, bool>(new TimerTypeEqualityComparer());
	/// <summary>
	/// Built in Awake; its keys are the march timer types walked by the pause, resume and
	/// availability loops.
	/// </summary>
	public readonly Dictionary<TimerType, MarchType> timerToMarch = new Dictionary<TimerType, MarchType>(new TimerTypeEqualityComparer());
	/// <summary>
	/// Built in Awake; values are cast to int to rebuild realm object keys when pruning activity
	/// trackers.
	/// </summary>
	public readonly Dictionary<TimerType, ActivityType> timerToActivity = new Dictionary<TimerType, ActivityType>(new TimerTypeEqualityComparer());

	/// <summary>
	/// Groups every march-type dictionary so one begin and commit spans them all. REALM_MARCH_DELAY
	/// is not in marchToTimer, so its dictionary is not part of this group.
	/// </summary>
	private readonly AggregatedTransactional marchTrx = new AggregatedTransactional();
	/// <summary>
	/// Groups every activity-type dictionary so one begin and commit spans them all.
	/// </summary>
	private readonly AggregatedTransactional activityTrx = new AggregatedTransactional();

	/// <summary>
	/// Handle returned to callers for cancelling or rescheduling. It does not override equality, so
	/// hash sets hold it by reference. callbackExecuteDateTime is the key of its bucket, and
	/// changing it after scheduling would keep CancelScheduledCallback from finding it.
	/// </summary>
	public class ScheduledCallback
	{
		public TimerScheduledCallback callback;
		public DateTime callbackExecuteDateTime;

		public ScheduledCallback(TimerScheduledCallback callback, DateTime callbackExecuteDateTime)
		{
			this.callback = callback;
			this.callbackExecuteDateTime = callbackExecuteDateTime;
		}
	}

	/// <summary>
	/// Buckets of callbacks keyed by execute time in client time. The sorted order puts the
	/// earliest bucket first, which lets ExecuteScheduledCallbacks stop at the first future key.
	/// </summary>
	private readonly SortedDictionary<DateTime, HashSet<ScheduledCallback>> scheduledCallbacks = new SortedDictionary<DateTime, HashSet<ScheduledCallback>>();
	/// <summary>
	/// MinValue makes the first LateUpdate always tick.
	/// </summary>
	private DateTime lastTickTime = DateTime.MinValue;

	/// <summary>
	/// Scratch snapshot reused on each run, so callbacks can schedule or cancel entries without
	/// changing the collection being enumerated.
	/// </summary>
	private static readonly SortedDictionary<DateTime, HashSet<ScheduledCallback>> _scheduledCallbacksCopy = new SortedDictionary<DateTime, HashSet<ScheduledCallback>>();
	/// <summary>
	/// Scratch copy of one bucket; CancelScheduledCallback removes from the real bucket while this
	/// copy is iterated.
	/// </summary>
	private static readonly HashSet<ScheduledCallback> _callbacksCopy = new HashSet<ScheduledCallback>();

	// Tick observation methods
	private SimpleObservable tickObservable = new SimpleObservable();

	/// <summary>
	/// The order matters: every timers entry must exist before the map loops call
	/// marchTrx.Add(timers[...]) and before any handler runs. cityTroops drives both the training
	/// and the healing handlers, and userHeroes drives both hero handlers, because availability of
	/// those timers depends on them.
	/// </summary>
	private void Awake()
	{
		if (_instance != null && _instance != this)
		{
			Logging.LogError($"{Logging.GetLogPrefix(this)}: Second instance awoken - destroying");
			Destroy(this.gameObject);
			return;
		}

		// Assigned only after the duplicate check, so a second instance never replaces the first.
		Instance = this;

		//subscribing for events

		foreach (TimerType type in Enum.GetValues(typeof(TimerType)))
		{
			// Dictionary.Add throws on a repeated key, so this loop runs only once per instance.
			timers.Add(type, new ObservableDictionary<int, AbstractTimerTracker>());
		}

		foreach (var pair in marchToTimer)
		{
			timerToMarch[pair.Value] = pair.Key;
			marchTrx.Add(timers[pair.Value]);
		}

		foreach (var pair in activityToTimer)
		{
			timerToActivity[pair.Value] = pair.Key;
			activityTrx.Add(timers[pair.Value]);
		}
		
		RequirementStore.Instance.researches.Observe(OnResearchUpdate);
		RequirementStore.Instance.userRequirements.Observe(OnResearchUpdate);

		LandStore.Instance.lands.Observe(OnLandUpdate);

		TroopStore.Instance.troopTrainings.Observe(OnTrainingUpdate);
		TroopStore.Instance.cityTroops.Observe(OnTrainingUpdate);

		TroopStore.Instance.troopHealings.Observe(OnHealingUpdate);
		TroopStore.Instance.cityTroops.Observe(OnHealingUpdate);

		HeroStore.Instance.heroTierTimers.Observe(OnHeroTierTimerUpdate);
		HeroStore.Instance.heroRankTimers.Observe(OnHeroRankTimerUpdate);
		HeroStore.Instance.userHeroes.Observe(OnHeroTierTimerUpdate);
		HeroStore.Instance.userHeroes.Observe(OnHeroRankTimerUpdate);

		EquipmentStore.Instance.crafts.Observe(OnCraftingUpdate);

		CompetitionStore.Instance.competitionInstances.Observe(OnCompetitionUpdate);
		CompetitionStore.Instance.competitionProgresses.Observe(OnCompetitionUpdate);

		DurationQuestStore.Instance.observableQuestInfo.Observe(OnDurationQuestUpdate);
		QuestStore.Instance.observableQuestInfo.Observe(OnQuestUpdate);

		ChestStore.Instance.unlockings.Observe(OnChestUnlockingUpdate);
		ChestStore.Instance.lockedChests.Observe(OnChestUnlockingUpdate);

		ResourceStore.Instance.userEnergy.Observe(OnEnergyUpdate);
		
		RealmStore.Instance.userCities.Observe(OnUserCityUpdate);
		RealmStore.Instance.marches.ObserveDiff(OnMarchUpdate);
		RealmStore.Instance.activities.ObserveDiff(OnActivityUpdate);
	}

	/// <summary>
	/// Seeds the tracker sets from what the stores already hold. Marches and activities receive the
	/// whole backing dictionary as their diff, so each existing entry is handled as a change.
	/// </summary>
	private void Start()
	{
		KrakenApplication.Instance.OnApplicationPaused  += OnApplicationPaused;
		KrakenApplication.Instance.OnApplicationResumed += OnApplicationResumed;
		RealmStore.Instance.OnPaused   += OnRealmStorePaused;
		RealmStore.Instance.OnResumed  += OnRealmStoreResumed;

		OnResearchUpdate();
		OnLandUpdate();
		OnTrainingUpdate();
		OnHealingUpdate();
		OnCraftingUpdate();
		OnCompetitionUpdate();
		OnQuestUpdate();
		OnHeroTierTimerUpdate();
		OnHeroRankTimerUpdate();
		OnChestUnlockingUpdate();
		OnEnergyUpdate();
		OnUserCityUpdate();
		OnMarchUpdate(RealmStore.Instance.marches.BackingDictionary());
		OnActivityUpdate(RealmStore.Instance.activities.BackingDictionary());
	}

	/// <summary>
	/// Throttles to about one tick per second of client time. Example: last tick at 12:00:00.0 and
	/// now 12:00:00.7 gives 0.7 s, so it returns; at 12:00:01.05 it ticks and stores 12:00:01.05.
	/// Because the stored time is the frame time, late frames push later ticks back. If the clock
	/// steps backwards the difference is negative and ticking waits until time passes the stored
	/// value. This does not run while OnApplicationPaused has disabled the component.
	/// </summary>
	private void LateUpdate()
	{
		var currentDateTime = TimeSyncStore.Instance.CurrentClientTime;

		if ((currentDateTime - lastTickTime).TotalSeconds < 1)
		{
			return;
		}

		// Tick observers run before the due callbacks within the same tick.
		NotifyTickObservers();
		ExecuteScheduledCallbacks(currentDateTime);

		lastTickTime = currentDateTime;
	}

	/// <summary>
	/// Runs every callback whose bucket time is at or before currentDateTime. It returns early when
	/// there are no buckets or the earliest one is still in the future. Otherwise it walks a
	/// snapshot in ascending time. Each callback is invoked, any exception is logged so the
	/// remaining callbacks still run, and then the callback is cancelled, which removes it and
	/// drops its bucket once the bucket is empty.
	/// </summary>
	private void ExecuteScheduledCallbacks(DateTime currentDateTime)
	{
		if (scheduledCallbacks.Count == 0)
		{
			return;
		}

		var firstCallbackKey = scheduledCallbacks.First().Key;
		if (firstCallbackKey > currentDateTime)
		{
			return;
		}

		_scheduledCallbacksCopy.Clear();
		foreach (var pair in scheduledCallbacks)
		{
			_scheduledCallbacksCopy.Add(pair.Key, pair.Value);
		}

		// Keys are ascending, so the first future key ends the loop.
		foreach (var pair in _scheduledCallbacksCopy)
		{
			if (pair.Key > currentDateTime)
			{
				break;
			}

			// The inner set is copied because CancelScheduledCallback removes entries from the
			// real set during this loop.
			_callbacksCopy.Clear();
			foreach (var val in pair.Value)
			{
				_callbacksCopy.Add(val);
			}

			foreach (var callback in _callbacksCopy)
			{
				try
				{
					callback.callback();
				}
				catch (Exception e)
				{
					Logging.LogError("Failed to invoke scheduled callback ({0}): {1}", callback.callback, e);
				}

				// Only this handle is removed, so a callback that rescheduled itself under a new
				// handle stays queued.
				CancelScheduledCallback(callback);
			}
		}
	}

	/// <summary>
	/// Converts "now plus offsetSeconds" to a whole-second timestamp on the server's clock for
	/// ScheduleCallback. Example: client timestamp 1000, difference 5 s, offset 2.7 gives
	/// (int)997.7 = 997. ScheduleCallback then turns this into the DateTime for 997 plus 5 s, which
	/// is client second 1002. The fraction of the offset is truncated.
	/// </summary>
	public ScheduledCallback ScheduleCallbackFromNow(TimerScheduledCallback callback, float offsetSeconds, ScheduledCallback existingCallback = null)
	{
		return ScheduleCallback(callback, (int)(TimeSyncStore.Instance.CurrentClientTimestamp - TimeSyncStore.Instance.ClientServerTimeDifference.TotalSeconds + offsetSeconds), existingCallback);
	}

	/// <summary>
	/// Cancels existingCallback first, so passing the old handle reschedules rather than
	/// duplicates. executeTime is a seconds timestamp, shifted by ClientServerTimeDifference into
	/// the client time that LateUpdate compares against. Callbacks with the same DateTime share one
	/// bucket. A time already past runs on the next tick. Keep the returned handle to cancel the
	/// callback.
	/// </summary>
	public ScheduledCallback ScheduleCallback(TimerScheduledCallback callback, int executeTime, ScheduledCallback existingCallback = null)
	{
		CancelScheduledCallback(existingCallback);

		var dateTime = BaseUtility.TimestampToDateTime(executeTime) + TimeSyncStore.Instance.ClientServerTimeDifference;
		var result = new ScheduledCallback(callback, dateTime);

		if (scheduledCallbacks.ContainsKey(dateTime))
		{
			scheduledCallbacks[dateTime].Add(result);
		}
		else
		{
			var set = new HashSet<ScheduledCallback> { result };
			scheduledCallbacks[dateTime] = set;
		}

		return result;
	}

	/// <summary>
	/// Null returns false. Otherwise it returns true whenever a bucket exists at the handle's time,
	/// and removes the bucket once its last handle is gone.
	/// </summary>
	public bool CancelScheduledCallback(ScheduledCallback callback)
	{
		if (callback == null)
		{
			return false;
		}

		HashSet<ScheduledCallback> set = null;
		if (scheduledCallbacks.TryGetValue(callback.callbackExecuteDateTime, out set))
		{
			set.Remove(callback);
			if (set.Count == 0)
			{
				scheduledCallbacks.Remove(callback.callbackExecuteDateTime);
			}
			return true;
		}

		return false;
	}

	/// <summary>
	/// While paused, trackers may have crossed state boundaries with no tick. Each tracker
	/// re-checks its state, and its dictionary notifies only when the state changed; commits happen
	/// only when BeginTransaction returned true, as throughout this class. The component is
	/// re-enabled last so ticking resumes after the states are current.
	/// </summary>
	private void OnApplicationResumed()
	{
		foreach (var observableDictionary in timers.Values)
		{
			var transactional = observableDictionary.BeginTransaction();
			foreach (var tracker in observableDictionary.Values)
			{
				var previousState = tracker.State;
				tracker.CheckStateCallback();
				if (previousState != tracker.State)
				{
					observableDictionary.NotifyObservers();
				}
			}
			if (transactional)
			{
				observableDictionary.CommitTransaction();
			}
		}
		enabled = true;
	}

	private void OnApplicationPaused()
	{
		// Disabling the component stops LateUpdate, so no ticks or scheduled callbacks run while
		// paused.
		enabled = false;
	}

	/// <summary>
	/// Returns the cached tracker, or creates one with a null model for the given type and caches
	/// it, so callers can observe a timer before its data arrives. The later update handlers find
	/// it and call UpdateModel. A cached id that fails the next validity check in UpdateTimerType
	/// is cleaned and removed, for example a research id absent from RequirementStore.researches.
	/// timerId defaults to 0, the id used by the single refresh trackers.
	/// </summary>
	public AbstractTimerTracker GetTracker(TimerType timerType, int timerId = 0)
	{
		AbstractTimerTracker result = null;
		if (!timers[timerType].TryGetValue(timerId, out result))
		{
			switch (timerType)
			{
				// Game Play
				case TimerType.RESEARCH:
					result = ResearchTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.CONSTRUCTION:
					result = ConstructionTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.EXPLORATION:
					result = ExplorationTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.CITY_COMBAT:
					result = CityCombatTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.TRAINING:
					result = TrainingTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.HEALING:
					result = HealingTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.SHIELD_EXPIRY:
					result = ShieldExpiryTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.SHIELD_PREVENTION_EXPIRY:
					result = ShieldExpiryTimerExtension.CreatePreventionExpiryTracker(null, timerId);
					break;
				case TimerType.COMPETITION:
					result = CompetitionTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.COMPETITION_COOLDOWN:
					result = CompetitionTimerExtension.CreateCooldownTracker(null, timerId);
					break;
				case TimerType.QUESTING_CITY_TIMER_QUEST_ACTIVE:
				case TimerType.QUESTING_STORY_QUEST_ACTIVE:
				case TimerType.QUESTING_REALM_QUEST_ACTIVE:
				case TimerType.QUESTING_CLAN_TIMER_QUEST_ACTIVE:
					result = QuestTimerExtension.CreateTracker(null, timerType, timerId);
					break;
				case TimerType.QUESTING_CITY_TIMER_QUEST_REFRESH:
				case TimerType.QUESTING_REALM_QUEST_REFRESH:
				case TimerType.QUESTING_CLAN_TIMER_QUEST_REFRESH:
					result = QuestRefreshTimerExtension.CreateTracker(null, timerType, timerId);
					break;
				case TimerType.QUESTING_CITY_DURATION_QUEST_ACTIVE:
				case TimerType.QUESTING_CLAN_DURATION_QUEST_ACTIVE:
					result = DurationQuestTimerExtension.CreateTracker(null, timerType, timerId);
					break;
				case TimerType.QUESTING_CITY_DURATION_QUEST_REFRESH:
				case TimerType.QUESTING_CLAN_DURATION_QUEST_REFRESH:
					result = DurationQuestRefreshTimerExtension.CreateTracker(null, timerType, timerId);
					break;
				case TimerType.HERO_TIER:
					result = HeroTierTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.HERO_RANK:
					result = HeroRankTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.CRAFTING:
					result = CraftingTimerExtension.CreateTracker(null, timerId);
					break;
				case TimerType.CHEST_UNLOCKING:
					result = ChestUnlockingTimerExtension.CreateTracker(null, timerId);
					break;
				// World View
				case TimerType.REALM_MARCH_OFFENSIVE_STATIC:
				case TimerType.REALM_MARCH_DEFENSIVE:
				case TimerType.REALM_MARCH_SCOUTING:
				case TimerType.REALM_MARCH_CASTING:
				case TimerType.REALM_MARCH_RESOURCE:
				case TimerType.REALM_MARCH_GATHERING:
				case TimerType.REALM_MARCH_RALLY_JOIN:
				case TimerType.REALM_MARCH_OFFENSIVE_DYNAMIC:
				case TimerType.REALM_MARCH_STATIONING_RALLY_JOIN:
					result = MarchTimerExtension.CreateTracker(null, timerType, timerId);
					break;
				case TimerType.REALM_MARCH_DELAY:
					result = MarchTimerExtension.CreateDepartureDelayTracker(null, timerType, timerId);
					break;
				case TimerType.REALM_ACTIVITY_COMBAT:
				case TimerType.REALM_ACTIVITY_RESOURCE_GATHERING:
				case TimerType.REALM_ACTIVITY_OFFENSIVE_REINFORCE:
				case TimerType.REALM_ACTIVITY_DEFENSIVE_REINFORCE:
				case TimerType.REALM_ACTIVITY_WONDER_CAPTURING:
				case TimerType.REALM_ACTIVITY_OFFENSIVE_REINFORCE_WONDER:
					result = ActivityTimerExtension.CreateTracker(null, timerType, timerId);
					break;
				case TimerType.ENERGY:
					result = EnergyTimerExtension.CreateTracker(null, timerId);
					break;
				// unknown type
				default:
					// Unhandled types return null and nothing is cached.
					return null;
			}

			if (result != null)
			{
				timers[timerType][timerId] = result;
			}
		}

		return result;
	}

	public bool IsTrackerUnfolded(TimerType timerType)
	{
		// Types absent from timerUnfolding count as unfolded.
		if (timerUnfolding.ContainsKey(timerType))
		{
			return UnfoldingService.IsUnfolded(timerUnfolding[timerType]);
		}
		return true;
	}

	/// <summary>
	/// Only the listed types consult a service. March, activity, quest, competition, shield and
	/// energy timers always count as available.
	/// </summary>
	public bool IsTrackerAvailable(TimerType timerType)
	{
		switch (timerType)
		{
			case TimerType.RESEARCH:
				return ResearchService.ResearchAvailable();
			case TimerType.TRAINING:
				return TroopService.TrainingAvailable();
			case TimerType.HEALING:
				return TroopService.HealingAvailable();
			case TimerType.CONSTRUCTION:
				return LandService.ConstructionAvailable();
			case TimerType.EXPLORATION:
				return LandService.ExplorationAvailable();
			case TimerType.CITY_COMBAT:
				return LandService.CityCombatAvailable();
			case TimerType.CRAFTING:
				return EquipmentService.CraftingAvailable();
			case TimerType.HERO_TIER:
				return HeroService.HeroTierTimerAvailable();
			case TimerType.HERO_RANK:
				return HeroService.HeroRankTimerAvailable();
			case TimerType.CHEST_UNLOCKING:
				return ChestService.UnlockingAvailable();
		}

		return true;
	}

	/// <summary>
	/// Notifies the type's observers when availability is first checked or changes. Example:
	/// TRAINING stored true and now false notifies and stores false; a second false call does
	/// nothing.
	/// </summary>
	public void UpdateTrackerAvailability(TimerType timerType)
	{
		var available = IsTrackerAvailable(timerType);
		if (!timerAvailability.ContainsKey(timerType) 
			|| available != timerAvailability[timerType])
		{
			timers[timerType].NotifyObservers();
			timerAvailability[timerType] = available;
		}
	}

	#region Update timers

	/// <summary>
	/// Core sync for one timer type, all inside one transaction. First it cleans and removes
	/// trackers whose id fails isTrackerValid; the ids are collected before removal because the
	/// dictionary cannot change while it is enumerated. Next it refreshes availability. Then, for
	/// each item, it updates the existing tracker with getTrackerModel(item) or creates one; a null
	/// result from createTracker is not stored. A null items list only prunes. A tracker whose id
	/// stays valid but has no matching item is kept.
	/// </summary>
	private void UpdateTimerType<T>(TimerType type, IEnumerable<T> items, Func<int, bool> isTrackerValid, Func<T, int> getTrackerId, Func<int, T, AbstractTimerTracker> createTracker, Func<T, object> getTrackerModel = null)
	{
		// Identity by default. Land updates pass land ids as items and map them to the land's
		// sub-object here.
		getTrackerModel = getTrackerModel ?? (item => item);
		
		var transaction = timers[type].BeginTransaction();

		if (timers[type].Count > 0)
		{
			var cleanIds = new List<int>();
			foreach (var pair in timers[type])
			{
				if (!isTrackerValid(pair.Key))
				{
					pair.Value.Clean();
					cleanIds.Add(pair.Key);
				}
			}
			
			foreach (var id in cleanIds)
			{
				timers[type].Remove(id);
			}
		}

		UpdateTrackerAvailability(type);

		// One flag for the whole list, so any number of changed models produce a single
		// notification.
		var notifyTimers = false;
		if (items != null)
		{
			foreach (var item in items)
			{
				var trackerId = getTrackerId(item);
				var tracker = timers[type].GetValueOrNull(trackerId);
				if (tracker != null)
				{
					notifyTimers |= tracker.UpdateModel(getTrackerModel(item));
				}
				else
				{
					tracker = createTracker(trackerId, item);
				}

				if (tracker != null)
				{
					// Reassigning an existing tracker under the same id is harmless and keeps
					// create and update on one path.
					timers[type][trackerId] = tracker;
				}
			}
		}

		if (transaction)
		{
			timers[type].CommitTransaction();
		}

		// Model changes are announced with one NotifyObservers after the commit.
		if (notifyTimers)
		{
			timers[type].NotifyObservers();
		}
	}

	/// <summary>
	/// A tracker survives only while its id is a key of dict, so getTrackerId must return each
	/// value's own key. Otherwise every tracker is pruned and recreated on each call.
	/// </summary>
	private void UpdateTimerType<T>(TimerType type, IDictionary<int, T> dict, Func<T, int> getTrackerId, Func<int, T, AbstractTimerTracker> createTracker)
	{
		UpdateTimerType(type, dict.Values, trackerId => dict.ContainsKey(trackerId), getTrackerId, createTracker);
	}

	private void OnResearchUpdate()
	{
		UpdateTimerType(TimerType.RESEARCH, RequirementStore.Instance.researches,
			ResearchTimerExtension.GetID, (trackerId, model) => ResearchTimerExtension.CreateTracker(model, trackerId));
	}
	
	/// <summary>
	/// Sorts lands into at most one timer kind, in order construction, then exploration, then
	/// combat. A land with both a construction and an exploration gets only a construction tracker,
	/// and any exploration tracker for it is pruned. Tracker ids are land ids.
	/// </summary>
	private void OnLandUpdate()
	{
		var lands = LandStore.Instance.lands;
		var constructions = new HashSet<int>();
		var explorations = new HashSet<int>();
		var landCombats = new HashSet<int>();
		
		foreach (var pair in lands)
		{
			var land = pair.Value;

			if (land.construction != null)
			{
				constructions.Add(pair.Key);
			}
			else if (land.exploration != null)
			{
				explorations.Add(pair.Key);
			}
			else if (land.landCombat != null)
			{
				landCombats.Add(pair.Key);
			}
		}

		UpdateTimerType(TimerType.CONSTRUCTION, constructions, 
			trackerId => constructions.Contains(trackerId),
			landId => landId,
			(trackerId, landId) => ConstructionTimerExtension.CreateTracker(lands[landId].construction, trackerId),
			landId => lands[landId].construction);
		
		UpdateTimerType(TimerType.EXPLORATION, explorations, 
			trackerId => explorations.Contains(trackerId),
			landId => landId,
			(trackerId, landId) => ExplorationTimerExtension.CreateTracker(lands[landId].exploration, trackerId),
			landId => lands[landId].exploration);
		
		UpdateTimerType(TimerType.CITY_COMBAT, landCombats, 
			trackerId => landCombats.Contains(trackerId),
			landId => landId,
			(trackerId, landId) => CityCombatTimerExtension.CreateTracker(lands[landId].landCombat, trackerId),
			landId => lands[landId].landCombat);
	}

	private void OnTrainingUpdate()
	{
		UpdateTimerType(TimerType.TRAINING, TroopStore.Instance.troopTrainings,
			TrainingTimerExtension.GetID, (trackerId, model) => TrainingTimerExtension.CreateTracker(model, trackerId));
	}

	private void OnHealingUpdate()
	{
		UpdateTimerType(TimerType.HEALING, TroopStore.Instance.troopHealings,
			HealingTimerExtension.GetID, (trackerId, model) => HealingTimerExtension.CreateTracker(model, trackerId));
	}

	private void OnHeroTierTimerUpdate()
	{
		UpdateTimerType(TimerType.HERO_TIER, HeroStore.Instance.heroTierTimers,
			HeroTierTimerExtension.GetID, (trackerId, model) => HeroTierTimerExtension.CreateTracker(model, trackerId));
	}

	private void OnHeroRankTimerUpdate()
	{
		UpdateTimerType(TimerType.HERO_RANK, HeroStore.Instance.heroRankTimers,
			HeroRankTimerExtension.GetID, (trackerId, model) => HeroRankTimerExtension.CreateTracker(model, trackerId));
	}

	private void OnCraftingUpdate()
	{
		UpdateTimerType(TimerType.CRAFTING, EquipmentStore.Instance.crafts,
			((Crafting craft) => craft.GetID()), (trackerId, model) => CraftingTimerExtension.CreateTracker(model, trackerId));
	}
	
	private void OnCompetitionUpdate()
	{
		// Both competition types share one batch, so one commit covers both updates.
		var batch = new AggregatedTransactional(timers[TimerType.COMPETITION], timers[TimerType.COMPETITION_COOLDOWN]);
		var transaction = batch.BeginTransaction();
		
		UpdateTimerType(TimerType.COMPETITION, CompetitionStore.Instance.competitionInstances,
			CompetitionTimerExtension.GetID, (trackerId, model) => CompetitionTimerExtension.CreateTracker(model, trackerId));
		
		// Fed by the same instances as COMPETITION, so validity is checked against
		// competitionInstances keys explicitly.
		UpdateTimerType(TimerType.COMPETITION_COOLDOWN, CompetitionStore.Instance.competitionInstances.Values,
			trackerId => CompetitionStore.Instance.competitionInstances.ContainsKey(trackerId),
			CompetitionTimerExtension.GetID, (trackerId, model) => CompetitionTimerExtension.CreateCooldownTracker(model, trackerId));
		
		if (transaction)
		{
			batch.CommitTransaction();
		}
	}
	
	/// <summary>
	/// A tracker is valid only while its quest instance id is in the current list. A null list
	/// leaves questIds empty, which prunes every tracker of this type and adds none. The outer
	/// transaction spans the whole update.
	/// </summary>
	private void UpdateQuestTimer<T>(TimerType questTimerType, List<T> quests) where T : TimerQuest
	{
		var transaction = timers[questTimerType].BeginTransaction();
		var questIds = new HashSet<int>();
		if (quests != null)
		{
			foreach (var quest in quests)
			{
				questIds.Add(quest.questInstanceId);
			}
		}

		UpdateTimerType(questTimerType, quests, trackerId => questIds.Contains(trackerId), 
			model => model.questInstanceId, (trackerId, model) => QuestTimerExtension.CreateTracker(model, questTimerType, trackerId));
		
		if (transaction)
		{
			timers[questTimerType].CommitTransaction();
		}
	}

	/// <summary>
	/// One tracker per refresh type, always under id 0. All three refresh types take
	/// QuestStore.questInfo as their model. There is no pruning or availability check here, and the
	/// tracker is stored even when it was only updated.
	/// </summary>
	private void UpdateQuestRefreshTimer(TimerType questRefreshTimerType)
	{
		var transaction = timers[questRefreshTimerType].BeginTransaction();
		var tracker = timers[questRefreshTimerType].GetValueOrDefault(0);
		if (tracker != null)
		{
			if (tracker.UpdateModel(QuestStore.Instance.questInfo))
			{
				timers[questRefreshTimerType].NotifyObservers();
			}
		}
		else
		{
			tracker = QuestRefreshTimerExtension.CreateTracker(QuestStore.Instance.questInfo, questRefreshTimerType, 0);
		}

		timers[questRefreshTimerType][0] = tracker;

		if (transaction)
		{
			timers[questRefreshTimerType].CommitTransaction();
		}
	}

	/// <summary>
	/// Four active-quest types are synced from their lists and three refresh types from the shared
	/// quest info.
	/// </summary>
	public void OnQuestUpdate()
	{
		UpdateQuestTimer(TimerType.QUESTING_CITY_TIMER_QUEST_ACTIVE, QuestStore.Instance.cityTimerQuests);
		UpdateQuestTimer(TimerType.QUESTING_CLAN_TIMER_QUEST_ACTIVE, QuestStore.Instance.clanTimerQuests);
		UpdateQuestTimer(TimerType.QUESTING_REALM_QUEST_ACTIVE, QuestStore.Instance.realmQuests);
		UpdateQuestTimer(TimerType.QUESTING_STORY_QUEST_ACTIVE, QuestStore.Instance.storyQuests);
		UpdateQuestRefreshTimer(TimerType.QUESTING_CITY_TIMER_QUEST_REFRESH);
		UpdateQuestRefreshTimer(TimerType.QUESTING_CLAN_TIMER_QUEST_REFRESH);
		UpdateQuestRefreshTimer(TimerType.QUESTING_REALM_QUEST_REFRESH);
	}

	/// <summary>
	/// Same pattern as UpdateQuestTimer, but keyed by the duration quest's id.
	/// </summary>
	private void UpdateDurationQuestTimer(TimerType timerType, List<DurationQuest> quests)
	{
		var transaction = timers[timerType].BeginTransaction();
		var questIds = new HashSet<int>();
		if (quests != null)
		{
			for (int i = 0, size = quests.Count; i < size; i++)
			{
				var quest = quests[i];
				questIds.Add(quest.id);
			}
		}
		
		UpdateTimerType(timerType, quests, trackerId => questIds.Contains(trackerId), 
			model => model.id, (trackerId, model) => DurationQuestTimerExtension.CreateTracker(model, timerType, trackerId));
		
		if (transaction)
		{
			timers[timerType].CommitTransaction();
		}
	}

	/// <summary>
	/// Same as UpdateQuestRefreshTimer, but uses DurationQuestStore.QuestInfo as the model for the
	/// id 0 tracker.
	/// </summary>
	private void UpdateDurationQuestRefreshTimer(TimerType timerType)
	{
		var transaction = timers[timerType].BeginTransaction();
		var tracker = timers[timerType].GetValueOrDefault(0);
		if (tracker != null)
		{
			if (tracker.UpdateModel(DurationQuestStore.Instance.QuestInfo))
			{
				timers[timerType].NotifyObservers();
			}
		}
		else
		{
			tracker = DurationQuestRefreshTimerExtension.CreateTracker(DurationQuestStore.Instance.QuestInfo, timerType, 0);
		}

		timers[timerType][0] = tracker;

		if (transaction)
		{
			timers[timerType].CommitTransaction();
		}
	}

	/// <summary>
	/// Reads cityQuests and clanQuests from DurationQuestStore.QuestInfo; the two refresh types
	/// share that same info.
	/// </summary>
	public void OnDurationQuestUpdate()
	{
		UpdateDurationQuestTimer(TimerType.QUESTING_CITY_DURATION_QUEST_ACTIVE, DurationQuestStore.Instance.QuestInfo.cityQuests);
		UpdateDurationQuestTimer(TimerType.QUESTING_CLAN_DURATION_QUEST_ACTIVE, DurationQuestStore.Instance.QuestInfo.clanQuests);
		UpdateDurationQuestRefreshTimer(TimerType.QUESTING_CITY_DURATION_QUEST_REFRESH);
		UpdateDurationQuestRefreshTimer(TimerType.QUESTING_CLAN_DURATION_QUEST_REFRESH);
	}

	/// <summary>
	/// A chest tracker stays valid only if the chest has an unlocking entry, is still in
	/// lockedChests and its state is not LOCKED. Items cover every entry in lockedChests, so a
	/// tracker pruned here is created again in the same call if its chest is still listed.
	/// </summary>
	public void OnChestUnlockingUpdate()
	{
		UpdateTimerType(TimerType.CHEST_UNLOCKING, ChestStore.Instance.lockedChests.Values,
			trackerId =>
			{
				var chest = ChestStore.Instance.lockedChests.GetValueOrNull(trackerId);
				return ChestStore.Instance.unlockings.ContainsKey(trackerId) && chest != null && chest.state != UserRewardContainer.State.LOCKED;
			},
			((UserRewardContainer chest) => chest.GetID()), (trackerId, model) => ChestUnlockingTimerExtension.CreateTracker(model, trackerId));
		// The unlocking arrives apart from the chest: each chest's tracker gets its own (or none).
		foreach (var tracker in timers[TimerType.CHEST_UNLOCKING].Values)
		{
			((ChestUnlockingTimerTracker)tracker).UpdateUnlocking(ChestStore.Instance.unlockings.GetValueOrNull(tracker.ID));
		}
	}

	/// <summary>
	/// Energy trackers exist only while TimeToFull is above zero. Creation returns null for full
	/// energy, so no tracker is stored, and a tracker whose energy has filled is cleaned and
	/// removed on the next update.
	/// </summary>
	public void OnEnergyUpdate()
	{
		UpdateTimerType(TimerType.ENERGY, ResourceStore.Instance.userEnergy.Values,
			trackerId => ResourceStore.Instance.userEnergy[trackerId].TimeToFull > 0, 
			((Energy energy) => energy.GetID()), 
			(trackerId, model) =>
			{
				// Check if the user really needs an energy timer
				return model.TimeToFull > 0 ? EnergyTimerExtension.CreateTracker(model, trackerId) : null;
			});
	}
	
	#endregion

	/// <summary>
	/// On realm pause, trims march and activity trackers down to the user's own objects. March
	/// trackers and departure-delay trackers are kept only if their id matches the ObjectId of a
	/// userMarches key. Activity trackers are kept only if the key rebuilt from the activity type
	/// and tracker id is in userActivities. Trackers are removed here without Clean().
	/// </summary>
	private void OnRealmStorePaused()
	{
		var transactional = false;
		var userMarchIds = new HashSet<int>();
		foreach (var key in RealmStore.Instance.userMarches.Keys)
		{
			userMarchIds.Add(key.ObjectId);
		}

		transactional = marchTrx.BeginTransaction();
		
		foreach (var timerType in timerToMarch.Keys)
		{
			if (timers[timerType].Count > 0)
			{
				timers[timerType].Remove((pair) => !userMarchIds.Contains(pair.Key));
			}
		}
		
		if (timers[TimerType.REALM_MARCH_DELAY].Count > 0)
		{
			// The delay dictionary sits outside marchTrx, so it changes outside that transaction.
			timers[TimerType.REALM_MARCH_DELAY].Remove((pair) => !userMarchIds.Contains(pair.Key));
		}

		if (transactional)
		{
			marchTrx.CommitTransaction(true);
		}
		
		transactional = activityTrx.BeginTransaction();

		foreach (var timerType in timerToActivity.Keys)
		{
			if (timers[timerType].Count > 0)
			{
				timers[timerType].Remove((pair) =>
				{
					var key = RealmObject.GetObjectKey((int)timerToActivity[timerType], pair.Key);
					return !RealmStore.Instance.userActivities.ContainsKey(key);
				});
			}
		}
		
		if (transactional)
		{
			activityTrx.CommitTransaction(true);
		}
	}

	/// <summary>
	/// On realm resume, rebuilds march and activity trackers from the whole store. March trackers
	/// whose march key is gone are removed and cleaned, together with any departure-delay tracker
	/// under the same id. Each mapped march then updates or creates its tracker. Activities are
	/// pruned against userActivities but rebuilt from activities. Departure-delay trackers are only
	/// removed here; OnMarchUpdate creates them.
	/// </summary>
	private void OnRealmStoreResumed()
	{
		var transactional = false;
		
		transactional = marchTrx.BeginTransaction();
		
		foreach (var timerType in timerToMarch.Keys)
		{
			if (timers[timerType].Count > 0)
			{
				var oldTrackers = timers[timerType].Remove((pair) =>
				{
					var key = RealmObject.GetObjectKey((int)timerToMarch[timerType], pair.Key);
					return !RealmStore.Instance.marches.ContainsKey(key);
				});

				foreach (var oldTracker in oldTrackers)
				{
					var delayTracker = timers[TimerType.REALM_MARCH_DELAY].GetValueOrNull(oldTracker.Key);
					if (delayTracker != null)
					{
						delayTracker.Clean();
						timers[TimerType.REALM_MARCH_DELAY].Remove(oldTracker.Key);
					}
					oldTracker.Value.Clean();
				}
			}
		}

		foreach (var pair in RealmStore.Instance.marches)
		{
			if (marchToTimer.TryGetValue(pair.Value.marchType, out var timerType))
			{
				var tracker = timers[timerType].GetValueOrNull(pair.Value.objectId);
				if (tracker != null)
				{
					if (tracker.UpdateModel(pair.Value))
					{
						timers[timerType].NotifyObservers();
					}
				}
				else
				{
					tracker = MarchTimerExtension.CreateTracker(pair.Value, timerType, pair.Value.objectId);
				}
				timers[timerType][pair.Value.objectId] = tracker;
			}
		}
		
		if (transactional)
		{
			marchTrx.CommitTransaction();
		}
		
		transactional = activityTrx.BeginTransaction();

		foreach (var timerType in timerToActivity.Keys)
		{
			if (timers[timerType].Count > 0)
			{
				var oldTrackers = timers[timerType].Remove((pair) =>
				{
					var key = RealmObject.GetObjectKey((int)timerToActivity[timerType], pair.Key);
					return !RealmStore.Instance.userActivities.ContainsKey(key);
				});
				
				foreach (var oldTracker in oldTrackers)
				{
					oldTracker.Value.Clean();
				}
			}
		}

		foreach (var pair in RealmStore.Instance.activities)
		{
			if (activityToTimer.TryGetValue(pair.Value.activityType, out var timerType))
			{
				var tracker = timers[timerType].GetValueOrDefault(pair.Value.objectId);
				if (tracker != null)
				{
					if (tracker.UpdateModel(pair.Value))
					{
						timers[timerType].NotifyObservers();
					}
				}
				else
				{
					tracker = ActivityTimerExtension.CreateTracker(pair.Value, timerType, pair.Value.objectId);
				}
				timers[timerType][pair.Value.objectId] = tracker;
			}
		}

		if (transactional)
		{
			activityTrx.CommitTransaction();
		}
	}

	#region Unit Specific

	/// <summary>
	/// Skipped while the realm store is paused; resume does not rebuild these. Each user city gets
	/// a shield-expiry and a prevention-expiry tracker, both keyed by siteObjectId.
	/// </summary>
	public void OnUserCityUpdate()
	{
		if (RealmStore.Instance.Paused)
		{
			return;
		}

		UpdateTimerType(TimerType.SHIELD_EXPIRY, RealmStore.Instance.userCities, (model => model.siteObjectId), (trackerId, model) => ShieldExpiryTimerExtension.CreateTracker(model, trackerId));
		UpdateTimerType(TimerType.SHIELD_PREVENTION_EXPIRY, RealmStore.Instance.userCities, (model => model.siteObjectId), (trackerId, model) => ShieldExpiryTimerExtension.CreatePreventionExpiryTracker(model, trackerId));
	}

	/// <summary>
	/// Skipped while paused. The first pass cleans and removes a march tracker if the store has no
	/// entry for the key, the tracker has no model, or the store entry's returning flag differs
	/// from the model's. Example: tracker 42 has returning=false and the store holds
	/// returning=true, so pass one removes it and pass two creates a fresh one. The second pass
	/// rereads the store for each key and updates or creates the trackers.
	/// </summary>
	public void OnMarchUpdate(Dictionary<RealmKey, March> diff)
	{
		if (RealmStore.Instance.Paused)
		{
			return;
		}

		var transactional = marchTrx.BeginTransaction();
		
		foreach (var pair in diff)
		{
			var key = pair.Key;
			var newMarch = pair.Value;
			var oldMarch = RealmStore.Instance.marches.GetValueOrNull(key);

			var march = newMarch ?? oldMarch;
			if (marchToTimer.TryGetValue(march.marchType, out var timerType))
			{
				var tracker = timers[timerType].GetValueOrNull(march.objectId);
				if (tracker != null)
				{
					if (oldMarch == null || (tracker as MarchTimerTracker).model == null
						|| oldMarch.returning != (tracker as MarchTimerTracker).model.returning)
					{
						tracker.Clean();
						timers[timerType].Remove(march.objectId);
					}
				}
			}
			
			// Only static offensive marches have a departure delay. Their delay tracker is dropped
			// when the store has no entry, the tracker has no model, or the stored march has
			// already started marching.
			if (march.marchType == MarchType.USER_OFFENSIVE_STATIC)
			{
				timerType = TimerType.REALM_MARCH_DELAY;
				var departureDelayTracker = timers[timerType].GetValueOrDefault(march.objectId); 
				if (departureDelayTracker != null)
				{
					if (oldMarch == null || (departureDelayTracker as MarchDepartureDelayTimerTracker).model == null 
						|| oldMarch.startedMarching)
					{
						departureDelayTracker.Clean();
						timers[timerType].Remove(march.objectId);
						departureDelayTracker = null;
					}
				}
			}
		}

		foreach (var timerType in timerToMarch.Keys)
		{
			UpdateTrackerAvailability(timerType);
		}
		
		// The delay type is not in timerToMarch, so its availability is refreshed on its own.
		UpdateTrackerAvailability(TimerType.REALM_MARCH_DELAY);

		foreach (var pair in diff)
		{
			var key = pair.Key;
			var newMarch = RealmStore.Instance.marches.GetValueOrNull(key);
			if (newMarch != null)
			{
				if (marchToTimer.TryGetValue(newMarch.marchType, out var timerType))
				{
					// Creating unit timer
					var tracker = timers[timerType].GetValueOrNull(newMarch.objectId);
					if (tracker != null)
					{
						if (tracker.UpdateModel(newMarch))
						{
							timers[timerType].NotifyObservers();
						}
					}
					else
					{
						tracker = MarchTimerExtension.CreateTracker(newMarch, timerType, newMarch.objectId);
					}
					timers[timerType][newMarch.objectId] = tracker;
				}
				
				// Delay trackers are created or updated only before departure. After
				// startedMarching is set, the first pass removes the tracker on the next diff.
				if (newMarch.marchType == MarchType.USER_OFFENSIVE_STATIC && !newMarch.startedMarching)
				{
					timerType = TimerType.REALM_MARCH_DELAY;
					var departureDelayTracker = timers[timerType].GetValueOrDefault(newMarch.objectId);
					if (departureDelayTracker != null)
					{
						if (departureDelayTracker.UpdateModel(newMarch))
						{
							timers[timerType].NotifyObservers();
						}
					}
					else
					{
						departureDelayTracker = MarchTimerExtension.CreateDepartureDelayTracker(newMarch, timerType, newMarch.objectId);
					}
					
					if (departureDelayTracker != null)
					{
						timers[timerType][newMarch.objectId] = departureDelayTracker;
					}
				}
			}
		}
		
		if (transactional)
		{
			marchTrx.CommitTransaction();
		}
	}

	/// <summary>
	/// Skipped while paused. The first pass removes an existing tracker only when the diff brings
	/// an activity the store has no entry for, so a new activity never reuses a leftover tracker
	/// with the same object id. The second pass rereads the store for each diff key and updates or
	/// creates the tracker for mapped types.
	/// </summary>
	public void OnActivityUpdate(Dictionary<RealmKey, Activity> diff)
	{
		if (RealmStore.Instance.Paused)
		{
			return;
		}

		var transaction = activityTrx.BeginTransaction();
		
		foreach (var pair in diff)
		{
			var key = pair.Key;
			var oldActivity = RealmStore.Instance.activities.GetValueOrNull(key);
			if (oldActivity == null && pair.Value != null)
			{
				if (activityToTimer.TryGetValue(pair.Value.activityType, out var timerType))
				{
					var tracker = timers[timerType].GetValueOrNull(pair.Value.objectId);
					if (tracker != null)
					{
						tracker.Clean();
						timers[timerType].Remove(pair.Value.objectId);
					}
				}
			}
		}

		// Availability is refreshed after removals and before trackers are rebuilt.
		foreach (var timerType in timerToActivity.Keys)
		{
			UpdateTrackerAvailability(timerType);
		}
		
		foreach (var pair in diff)
		{
			var key = pair.Key;
			var newActivity = RealmStore.Instance.activities.GetValueOrNull(key);
			if (newActivity != null && activityToTimer.TryGetValue(newActivity.activityType, out var timerType))
			{
				var tracker = timers[timerType].GetValueOrDefault(newActivity.objectId);
				if (tracker != null)
				{
					if (tracker.UpdateModel(newActivity))
					{
						timers[timerType].NotifyObservers();
					}
				}
				else
				{
					tracker = ActivityTimerExtension.CreateTracker(newActivity, timerType, newActivity.objectId);
				}
				timers[timerType][newActivity.objectId] = tracker;
			}
		}
		
		if (transaction)
		{
			activityTrx.CommitTransaction();
		}
	}

	#endregion

	#region Tick Observation

	/// <summary>
	/// Registered callbacks run from LateUpdate about once per second of client time, while the
	/// component is enabled.
	/// </summary>
	public void ObserveTicks(ObserverCallback callback)
	{
		tickObservable.Observe(callback);
	}

	public void RemoveTickObservation(ObserverCallback callback)
	{
		tickObservable.RemoveObservation(callback);
	}

	public void ClearTickObservation()
	{
		tickObservable.ClearObservation();
	}

	/// <summary>
	/// Public so callers can force a tick outside LateUpdate's one-second throttle.
	/// </summary>
	public void NotifyTickObservers()
	{
		tickObservable.NotifyObserversSafe();
	}
}
#endregion
