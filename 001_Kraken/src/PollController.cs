/*
 * Keeps the client's game state in step with the server by polling it, both on fixed periods and
 * when a tracked timer ends. Start and OnEnable run one round of polls, start the quest,
 * competition and ping coroutines, and run the periodic fallback coroutines only while the
 * subscription is down. Store observers create or refresh one TimerPollListener per timer tracker;
 * when the tracker finishes or is cleaned, the listener calls a Poll method that asks the server
 * and compares the store with the expected value, retrying with a doubling back-off capped at 120
 * seconds. World polls share two segment-id sets so that bypassing polls skip segments already
 * polled or in flight. OnDisable stops every coroutine, removes the observers and destroys the
 * listeners.
 */
using System.Collections;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class PollController : SingletonBehaviour<PollController> {
	/// <summary>
	/// Back-off in seconds given to a new listener when none is passed; each failed or unfinished
	/// poll doubles it, so retries wait 1, 2, 4, 8, 16, 32 and 64 seconds and then 120.
	/// </summary>
	private const float DEFAULT_INITIAL_BACKOFF = 0.5f;
	/// <summary>
	/// Cap on any doubled back-off: Mathf.Min keeps 64 * 2 = 128 down to 120, and every later retry
	/// also waits 120.
	/// </summary>
	private const float MAX_POLL_WAIT = 120f;
	/// <summary>
	/// One listener per timer tracker; a TimerPollListener adds itself here in its constructor and
	/// removes itself on Destroy or when its tracker is cleaned, so the On...Update handlers look
	/// it up here before creating a new one.
	/// </summary>
	protected Dictionary<AbstractTimerTracker, TimerPollListener> pollListeners;
	/// <summary>
	/// Set once OnEnable has run the one-off initial polls and started the quest, competition and
	/// (with wsPingEnabled) ping coroutines; OnDisable clears it so the next OnEnable does them
	/// again.
	/// </summary>
	public bool polling = false;
	/// <summary>
	/// Set by Start; OnEnable does nothing until it is true.
	/// </summary>
	public bool started = false;
	/// <summary>
	/// Handle of the running ping coroutine, or null; StartPinging and StopPinging check it so that
	/// at most one ping coroutine runs.
	/// </summary>
	Coroutine pingCoroutine = null;

	/// <summary>
	/// Handles of the seven fallback coroutines; an empty list means fallback polling is off, which
	/// StartFallbackPolling checks so it never starts a second set.
	/// </summary>
	private readonly List<Coroutine> fallbackPollingCoroutines = new List<Coroutine>();
	/// <summary>
	/// Segments whose world state a poll has returned; a poll with bypassPolledSegments skips them
	/// while the remote client is subscribing. Cleared on pause and trimmed by
	/// ExpirePolledSegments.
	/// </summary>
	private readonly HashSet<int> polledSegmentIds = new HashSet<int>();
	/// <summary>
	/// Segments with a world poll request in flight; they move to polledSegmentIds on success, are
	/// dropped on failure, and are skipped like polled ones by bypassing polls.
	/// </summary>
	private readonly HashSet<int> pendingSegmentIds = new HashSet<int>();
	
	/// <summary>
	/// Signature every Poll method and retry uses: the timer's id, the value the poll should find
	/// in the store, and the back-off in seconds to double from on the next retry.
	/// </summary>
	protected delegate void PollCallback(int id, object expected, float backoff);

	/// <summary>
	/// Ties one timer tracker to the poll that should run when it ends: it observes the tracker's
	/// state, calls the poll callback on STATE_FINISHED and the optional clean callback on
	/// STATE_CLEANED, and keeps the expected value the callback compares against.
	/// </summary>
	protected class TimerPollListener {
		private PollController controller;
		private AbstractTimerTracker tracker;
		private PollCallback callback;
		private int id;
		private object expected;
		private float originalBackOff;
		private float backOff;
		private PollCallback callbackOnClean;
		/// <summary>
		/// True once a callback has run since the last Update; Update uses it to fire again at once
		/// if the tracker is still finished, so a new expected value is checked without waiting for
		/// another state change.
		/// </summary>
		private bool hasPolled;

		/// <summary>
		/// Registers itself in controller.pollListeners keyed by the tracker, so callers create it
		/// with new and drop the reference. Dictionary.Add throws if the tracker already has a
		/// listener, which is why every caller checks TryGetValue first.
		/// </summary>
		public TimerPollListener(PollController controller, AbstractTimerTracker tracker, PollCallback callback, int id = -1, object expected = null, float backOff = DEFAULT_INITIAL_BACKOFF, PollCallback callbackOnClean = null) {
			this.controller = controller;
			this.tracker = tracker;
			this.callback = callback;
			this.id = id;
			this.expected = expected;
			this.originalBackOff = backOff;
			this.backOff = backOff;
			this.callbackOnClean = callbackOnClean;
			this.hasPolled = false;
			tracker.ObserveState(OnStateUpdate, true);
			controller.pollListeners.Add(tracker, this);
		}

		/// <summary>
		/// The march and activity handlers read this to see whether the old expectation has been
		/// met before replacing it.
		/// </summary>
		public object Expected {
			get { return expected; }
		}

		/// <summary>
		/// Replaces all three callback fields; an argument left out sets its field to null, so
		/// OnLandUpdate's exploration branch, for example, clears expected and callbackOnClean. If
		/// a callback already ran and the tracker is still finished, the finished callback runs
		/// again right away with the new values; hasPolled is reset first and set again inside
		/// OnStateUpdate.
		/// </summary>
		public void Update(PollCallback callback, object expected = null, PollCallback callbackOnClean = null) {
			this.callback = callback;
			this.expected = expected;
			this.callbackOnClean = callbackOnClean;

			var shouldCallback = hasPolled;
			hasPolled = false;

			if (tracker.State == TimerState.STATE_FINISHED && shouldCallback)
				OnStateUpdate(TimerState.STATE_FINISHED);
		}

		/// <summary>
		/// On STATE_CLEANED the listener unregisters from both the tracker and the map before
		/// calling callbackOnClean, so it cannot be looked up again and a later Destroy does
		/// nothing. The clean callback is optional; the finished callback is always set.
		/// </summary>
		public void OnStateUpdate(TimerState state) {
			if (state == TimerState.STATE_CLEANED) {
				tracker.RemoveStateObservation(OnStateUpdate);
				controller.pollListeners.Remove(tracker);
				tracker = null;
				if (callbackOnClean != null) {
					callbackOnClean(id, expected, backOff);
					hasPolled = true;
				}
			}

			if (state == TimerState.STATE_FINISHED) {
				callback(id, expected, backOff);
				hasPolled = true;
			}
		}

		/// <summary>
		/// Does nothing once the tracker is null, whether from an earlier Destroy or from the
		/// tracker being cleaned.
		/// </summary>
		public void Destroy() {
			if (tracker != null) {
				tracker.RemoveStateObservation(OnStateUpdate);
				controller.pollListeners.Remove(tracker);
				tracker = null;
			}
		}

		/// <summary>
		/// Puts the back-off handed to callbacks back to the constructor's value; PollMarch calls
		/// this once a march poll finds the expected state. No other code in the class writes the
		/// field after construction.
		/// </summary>
		public void ResetBackOff() {
			backOff = originalBackOff;
		}
	}

	/// <summary>
	/// Unity runs Awake before OnEnable and Start, so the map exists before any listener is added.
	/// </summary>
	private void Awake() {
		pollListeners = new Dictionary<AbstractTimerTracker, TimerPollListener>();
	}

	/// <summary>
	/// Unity calls OnEnable before Start, while started is still false and OnEnable returns at
	/// once, so Start sets the flag and calls OnEnable itself for the first round.
	/// </summary>
	private void Start() {
		started = true;
		polling = false;

		OnEnable();

		// Clearing both segment sets on pause makes the first bypassing world poll after resume
		// request every relevant segment again.
		KrakenApplication.Instance.OnApplicationPaused += () =>
		{
			polledSegmentIds.Clear();
			pendingSegmentIds.Clear();
		};

		// On resume, refreshes chat, mail, timer help requests, clan rallies and the world around
		// the view, including the user's city; notices and the user city poll are not repeated
		// here.
		KrakenApplication.Instance.OnApplicationResumed += () =>
		{
			PerformChatPoll();
			PerformMailPoll();
			PerformTimerHelpsPoll();
			PerformClanRallyPoll(RealmStore.Instance, false);
			PerformWorldPoll(bypassPolledSegments: false,
				alwaysIncludeUserCity: true,
				allowConcurrentPolls: true);
		};

		var connectivityStore = ConnectivityStore.Instance;
		// Fallback polling runs only while the subscription is disconnected and stops once it
		// connects. With wsPingEnabled off, pinging follows the connection instead: on when
		// connected, off when disconnected. A disconnect seen while the application is pausing
		// changes nothing.
		connectivityStore.Subscription.Observe(() =>
		{
			var pingEnabled = ConfigStore.Instance.GameConfig.val.wsPingEnabled;

			if (connectivityStore.SubscriptionConnected)
			{
				StopFallbackPolling();
				if (!pingEnabled)
					StartPinging();
			}
			else if (!KrakenApplication.Instance.Pausing)
			{
				StartFallbackPolling();
				if (!pingEnabled)
					StopPinging();
			}
		});
	}

	/// <summary>
	/// The first block runs once per enable cycle, guarded by polling; the rest runs on every call,
	/// registers the store observers and then calls each handler once so timers already in the
	/// stores get listeners without waiting for a change.
	/// </summary>
	private void OnEnable() {
		if (started) {
			var pingEnabled = ConfigStore.Instance.GameConfig.val.wsPingEnabled;

			if (!polling) {
				PerformNoticePoll();
				PerformChatPoll();
				PerformMailPoll();
				PerformTimerHelpsPoll();
				PerformUserCityPoll();
				PerformWorldPoll(bypassPolledSegments: false,
					alwaysIncludeUserCity: true,
					allowConcurrentPolls: true);

				// Quest polling depends on the device config; like the competitions coroutine it
				// is stopped only by StopAllCoroutines in OnDisable.
				if (ConfigStore.Instance.DeviceConfig.ShouldPollQuests)
					StartCoroutine(QuestsPollCoroutine());

				StartCoroutine(CompetitionsPollCoroutine());

				// With wsPingEnabled, pinging starts here whatever the connection; without it,
				// pinging starts below only when connected and then follows the subscription
				// observer set up in Start.
				if (pingEnabled)
					StartPinging();

				polling = true;
			}

			// Chooses fallback polling or pinging from the connection state right now; both starts
			// do nothing when already running.
			var connectivityStore = ConnectivityStore.Instance;
			if (!connectivityStore.SubscriptionConnected)
			{
				StartFallbackPolling();
			}
			else
			{
				if (!pingEnabled)
					StartPinging();
			}

			LandStore.Instance.lands.Observe(OnLandUpdate);
			RequirementStore.Instance.researches.Observe(OnResearchUpdate);
			TroopStore.Instance.troopTrainings.Observe(OnTroopTrainingUpdate);
			TroopStore.Instance.troopHealings.Observe(OnTroopHealingUpdate);
			// Hero tier and rank handlers are each added to two observables, userHeroes and their
			// timer map, so a change in either refreshes the listeners.
			HeroStore.Instance.userHeroes.Observe(OnHeroTierUpdate);
			HeroStore.Instance.userHeroes.Observe(OnHeroRankUpdate);
			HeroStore.Instance.heroTierTimers.Observe(OnHeroTierUpdate);
			HeroStore.Instance.heroRankTimers.Observe(OnHeroRankUpdate);
			EquipmentStore.Instance.crafts.Observe(OnCraftingUpdate);
			ChestStore.Instance.unlockings.Observe(OnUnlockingUpdate);
			// Marches and activities are observed by diff, so their handlers get only the changed
			// entries.
			RealmStore.Instance.marches.ObserveDiff(OnMarchesUpdate);
			RealmStore.Instance.activities.ObserveDiff(OnActivitiesUpdate);
			DurationQuestStore.Instance.observableQuestInfo.Observe(OnDurationQuestsUpdate);
			CompetitionStore.Instance.competitionInstances.Observe(OnCompetitionsUpdate);

			if (KrakenConfig.Instance.serverConfiguration.helpfishEnabled)
				HelpfishManager.Instance.StartPolling();

			OnLandUpdate();
			OnResearchUpdate();
			OnTroopTrainingUpdate();
			OnTroopHealingUpdate();
			OnHeroTierUpdate();
			OnHeroRankUpdate();
			OnCraftingUpdate();
			OnUnlockingUpdate();
			// Passing the whole backing dictionary treats every current march and activity as
			// changed, so each gets a listener.
			OnMarchesUpdate(RealmStore.Instance.marches.BackingDictionary());
			OnActivitiesUpdate(RealmStore.Instance.activities.BackingDictionary());
			OnDurationQuestsUpdate();
			OnCompetitionsUpdate();
		}
	}

	/// <summary>
	/// Each store's Instance can be null here, so each is checked before its observation is
	/// removed; KrakenConfig and HelpfishManager are used without such a check.
	/// </summary>
	private void OnDisable() {
		if (LandStore.Instance != null)
			LandStore.Instance.lands.RemoveObservation(OnLandUpdate);
		if (RequirementStore.Instance != null)
			RequirementStore.Instance.researches.RemoveObservation(OnResearchUpdate);
		if (TroopStore.Instance != null) {
			TroopStore.Instance.troopTrainings.RemoveObservation(OnTroopTrainingUpdate);
			TroopStore.Instance.troopHealings.RemoveObservation(OnTroopHealingUpdate);
		}

		if (HeroStore.Instance != null) {
			HeroStore.Instance.userHeroes.RemoveObservation(OnHeroTierUpdate);
			HeroStore.Instance.userHeroes.RemoveObservation(OnHeroRankUpdate);
			HeroStore.Instance.heroTierTimers.RemoveObservation(OnHeroTierUpdate);
			HeroStore.Instance.heroRankTimers.RemoveObservation(OnHeroRankUpdate);
		}

		if (EquipmentStore.Instance != null) {
			EquipmentStore.Instance.crafts.RemoveObservation(OnCraftingUpdate);
		}

		if (ChestStore.Instance != null)
			ChestStore.Instance.unlockings.RemoveObservation(OnUnlockingUpdate);
		if (RealmStore.Instance != null) {
			RealmStore.Instance.marches.RemoveDiffObservation(OnMarchesUpdate);
			RealmStore.Instance.activities.RemoveDiffObservation(OnActivitiesUpdate);
		}

		if (DurationQuestStore.Instance != null)
			DurationQuestStore.Instance.observableQuestInfo.RemoveObservation(OnDurationQuestsUpdate);

		if (CompetitionStore.Instance != null) {
			CompetitionStore.Instance.competitionInstances.RemoveObservation(OnCompetitionsUpdate);
		}

		if (KrakenConfig.Instance.serverConfiguration.helpfishEnabled)
			HelpfishManager.Instance.EndPolling();

		// This also ends the fallback and ping coroutines, so the lists and handles that track them
		// are cleared here too.
		StopAllCoroutines();
		fallbackPollingCoroutines.Clear();
		pingCoroutine = null;

		// Clearing polling makes the next OnEnable run the initial polls and restart the quest and
		// competition coroutines that StopAllCoroutines just ended.
		polling = false;

		// Values are copied into an array first because Destroy removes each listener from
		// pollListeners, and changing a Dictionary while enumerating it throws
		// InvalidOperationException.
		TimerPollListener[] tempListeners = new TimerPollListener[pollListeners.Count];
		pollListeners.Values.CopyTo(tempListeners, 0);
		foreach (var listener in tempListeners)
			listener.Destroy();
	}

	/// <summary>
	/// Starts one coroutine per periodic poll (notices, chat, mail, timer helps, user city, world
	/// and clan rallies) only if none is running; each polls at once except the clan rally one,
	/// which waits one period first.
	/// </summary>
	public void StartFallbackPolling()
	{
		if (fallbackPollingCoroutines.Count <= 0)
		{
			fallbackPollingCoroutines.Add(StartCoroutine(NoticePollCoroutine()));
			fallbackPollingCoroutines.Add(StartCoroutine(ChatPollCoroutine()));
			fallbackPollingCoroutines.Add(StartCoroutine(MailPollCoroutine()));
			fallbackPollingCoroutines.Add(StartCoroutine(TimerHelpsPollCoroutine()));
			fallbackPollingCoroutines.Add(StartCoroutine(UserCityPollCoroutine()));
			fallbackPollingCoroutines.Add(StartCoroutine(WorldPollCoroutine()));
			fallbackPollingCoroutines.Add(StartCoroutine(ClanRallyPollCoroutine()));
		}
	}

	/// <summary>
	/// Stops the coroutines by their stored handles and empties the list so StartFallbackPolling
	/// can start them again.
	/// </summary>
	public void StopFallbackPolling()
	{
		if (fallbackPollingCoroutines.Count > 0) {
			foreach (var coroutine in fallbackPollingCoroutines) {
				StopCoroutine(coroutine);
			}

			fallbackPollingCoroutines.Clear();
		}
	}

	public void StartPinging()
	{
		if (pingCoroutine == null)
			pingCoroutine = StartCoroutine(PingCoroutine());
	}

	public void StopPinging()
	{
		if (pingCoroutine != null) {
			StopCoroutine(pingCoroutine);
			pingCoroutine = null;
		}
	}

	/// <summary>
	/// Unity overloads == so a destroyed component compares equal to null; poll response handlers
	/// call this so a retry after destruction logs and returns null instead of calling
	/// StartCoroutine on a destroyed object.
	/// </summary>
	Coroutine StartCoroutineIfStillAlive(IEnumerator coroutine) {
		if (this == null) {
			Logging.Log("{0}: Not starting coroutine because {0} is no longer alive", Logging.GetLogPrefix(this));
			return null;
		}
		return StartCoroutine(coroutine);
	}

	#region Polling
	/// <summary>
	/// First waits half of the client–server time difference in seconds, then pings every
	/// pingPeriod seconds, passing both timestamps when TimeSyncStore exists and none otherwise. A
	/// difference of 3 seconds sends the first ping after 1.5 seconds.
	/// </summary>
	IEnumerator PingCoroutine() {
		yield return new WaitForSeconds((float)TimeSyncStore.Instance.ClientServerTimeDifference.TotalSeconds / 2f);

		while (true) {
			var timeSyncStore = TimeSyncStore.Instance;
			if (timeSyncStore != null) {
				NonessentialManager.Ping(
					timeSyncStore.CurrentServerTimestamp,
					timeSyncStore.CurrentClientTimestamp);
			} else {
				NonessentialManager.Ping();
			}
			yield return new WaitForSeconds((float)ConfigStore.Instance.pingPeriod);
		}
	}

	/// <summary>
	/// Each periodic coroutine below polls first and then waits its period from ConfigStore,
	/// reading the period again on every pass so a changed config applies from the next wait.
	/// </summary>
	IEnumerator ChatPollCoroutine() {
		while (true) {
			PerformChatPoll();
			yield return new WaitForSeconds((float)ConfigStore.Instance.chatPollPeriod);
		}
	}

	/// <summary>
	/// Sends the last known global message id, group chat id and group comment modify time; no
	/// success callback is given, and failures are only logged.
	/// </summary>
	void PerformChatPoll() {
		PollManager.PollChat(ChatStore.Instance.globalMessagesLastId,
			ChatStore.Instance.groupChatLastId,
			ChatStore.Instance.groupCommentLastModifyTime, null,
			KrakenUtility.GetDefaultFailureCallback(null,
				delegate(JObject data, string message) {
					Logging.LogError("Error when polling chat: {0}", message);
				}),
			autoPromptGroups: true);
	}

	IEnumerator UserCityPollCoroutine() {
		while (true) {
			PerformUserCityPoll();
			yield return new WaitForSeconds((float)ConfigStore.Instance.userCityPollPeriod);
		}
	}

	void PerformUserCityPoll() {
		WorldManager.GetUserCity(null,
			KrakenUtility.GetDefaultFailureCallback(null,
				delegate(JObject data, string message) {
					Logging.LogError("Error when getting user city: {0}", message);
				}), false);
	}

	IEnumerator TimerHelpsPollCoroutine()
	{
		while (true) {
			PerformTimerHelpsPoll();
			yield return new WaitForSeconds((float)ConfigStore.Instance.GameConfig.val.timerHelpsPollPeriod);
		}
	}

	void PerformTimerHelpsPoll()
	{
		TimerManager.GetTimerHelpRequests(null,
			KrakenUtility.GetDefaultFailureCallback(null,
				delegate(JObject data, string message) {
					Logging.LogError("Error when getting timer help requests: {0}", message);
				}), true);
	}

	/// <summary>
	/// Set as the loading indicator's delay while a world poll is in flight and reset to 0 when it
	/// ends.
	/// </summary>
	static readonly float WORLD_POLL_DELAY_TOLERANCE = 2f;

	/// <summary>
	/// Polls the segments WorldService finds relevant in the current world; alwaysIncludeUserCity
	/// is passed through to that lookup.
	/// </summary>
	public bool PerformWorldPoll(bool bypassPolledSegments, bool alwaysIncludeUserCity, bool allowConcurrentPolls) {
		var segmentIds = WorldService.GetRelevantSegmentIds(alwaysIncludeUserCity);
		var worldId = RealmStore.Instance.currentWorldId;
		return InternalPollWorld(worldId, segmentIds, bypassPolledSegments, allowConcurrentPolls);
	}

	/// <summary>
	/// A forced update polls every segment of the range again, even while another poll runs.
	/// </summary>
	public bool PerformWorldPoll(RealmRange range, bool forceUpdate) {
		// forceUpdate true turns bypassing off and concurrency on; false skips polled or pending
		// segments and yields to a running poll.
		return PerformWorldPoll(range, !forceUpdate, forceUpdate);
	}

	/// <summary>
	/// An invalid range returns false without polling; otherwise the range's edges pick the segment
	/// ids from the current world.
	/// </summary>
	public bool PerformWorldPoll(RealmRange range, bool bypassPolledSegments, bool allowConcurrentPolls) {
		if (!range.IsValid)
			return false;

		var world = RealmStore.Instance.CurrentWorld;
		var segmentIds = world.GetSegmentIds(range.Left, range.Bottom, range.Right, range.Top);
		return InternalPollWorld(world.worldId, segmentIds, bypassPolledSegments, allowConcurrentPolls);
	}

  /// <summary>
  /// Returns true when a request was sent, or when the set was empty and the success path ran
  /// directly. Returns false when the realm view is already polling and concurrency is not allowed,
  /// when the camera is moving and not about to stop, or when bypassing removed every segment.
  /// </summary>
  bool InternalPollWorld(int worldId, HashSet<int> segmentIds, bool bypassPolledSegments, bool allowConcurrentPolls) {
		bool polled = false;

		RealmLoadingIndicatorController loadingIndicator = null;
		// The indicator is used only in the realm view; elsewhere it stays null, isPolling is
		// false and a running poll never blocks a new one.
		if (NavigationController.Instance.inRealmView)
			loadingIndicator = KrakenScreenController.Instance.realmLoadingIndicator;

		var isPolling = loadingIndicator != null && loadingIndicator.isPolling;

    var cameraController = NavigationController.Instance.realmCameraController;

	  // A poll goes ahead with no camera controller, while the camera follows a target, or when it
	  // will stop within two tiles; a camera still panning farther skips the poll, and
	  // WorldPollCoroutine then retries after one second.
	  var shouldPoll = cameraController == null
	                   || cameraController.IsFollowing
	                   || cameraController.IsStoppingWithin(RealmLayoutTileController.TILE_SIZE * 2f);

	  if ((!isPolling || allowConcurrentPolls) && shouldPoll) {
			// Skipping applies only while the remote client is subscribing. Example: segments {4,
			// 5, 6} with polled {5} and pending {6} leave {4} to request. RemoveWhere edits the
			// set the caller passed in, and the response callbacks use that same set.
			if (bypassPolledSegments && KrakenApplication.Instance.remoteClient.IsSubscribing) {
        segmentIds.RemoveWhere(segmentId => polledSegmentIds.Contains(segmentId) || pendingSegmentIds.Contains(segmentId));
				if (segmentIds.Count <= 0)
					return false;
			}

			// Marking the segments pending before the request lets an overlapping bypassing poll
			// skip them until this one ends.
			foreach (var segmentId in segmentIds)
				pendingSegmentIds.Add(segmentId);

			if (loadingIndicator != null) {
				loadingIndicator.delay = WORLD_POLL_DELAY_TOLERANCE;
				loadingIndicator.isPolling = true;
			}

			// An empty set skips the request and runs the success path at once, which turns off
			// the indicator just switched on.
			if (segmentIds.Count > 0) {
          NonessentialManager.PollSegmentsRealmState(segmentIds,
            true,
					data => OnPollWorldStateBySegmentsSuccess(segmentIds, loadingIndicator),
					KrakenUtility.GetDefaultFailureCallback(null,
							(data, message) => {
								// On failure the segments leave the pending set without entering
								// the polled set, so the next bypassing poll asks for them again;
								// the indicator is reset as on success.
								foreach (var segmentId in segmentIds) {
									pendingSegmentIds.Remove(segmentId);
									Logging.LogError("Error when polling world state: {0}", message);
								}

								if (loadingIndicator != null) {
									loadingIndicator.delay = 0f;
									loadingIndicator.isPolling = false;
								}
							}),
						autoPromptGroups: true);
			}
			else {
				OnPollWorldStateBySegmentsSuccess(segmentIds, loadingIndicator);
			}

			polled = true;
		}

		return polled;
	}

	/// <summary>
	/// Dropping the segments from both sets makes the next bypassing world poll request them again.
	/// </summary>
	public void ExpirePolledSegments(HashSet<int> expiredSegmentIds) {
		polledSegmentIds.ExceptWith(expiredSegmentIds);
		pendingSegmentIds.ExceptWith(expiredSegmentIds);
	}

	void OnPollWorldStateBySegmentsSuccess(IEnumerable<int> segmentIds, RealmLoadingIndicatorController loadingIndicator) {
		foreach (var segmentId in segmentIds) {
			pendingSegmentIds.Remove(segmentId);
			polledSegmentIds.Add(segmentId);
		}

		if (loadingIndicator != null) {
			loadingIndicator.delay = 0f;
			loadingIndicator.isPolling = false;
		}
	}

	/// <summary>
	/// With allowConcurrentPolls false, nothing is sent while the realm indicator reports a poll or
	/// the camera is moving, and the loop then retries after 1 second instead of worldPollPeriod.
	/// </summary>
	IEnumerator WorldPollCoroutine() {
		while (true) {
			var polled = PerformWorldPoll(bypassPolledSegments: false, alwaysIncludeUserCity: false, allowConcurrentPolls: false);
			yield return new WaitForSeconds(polled ? ConfigStore.Instance.worldPollPeriod : 1f);
		}
	}

	/// <summary>
	/// Unlike the other fallback coroutines, this one waits one rallyPollPeriod before its first
	/// poll.
	/// </summary>
	IEnumerator ClanRallyPollCoroutine() {
		var realmStore = RealmStore.Instance;

		while (true) {
			yield return new WaitForSeconds((float)ConfigStore.Instance.GameConfig.val.rallyPollPeriod);

			PerformClanRallyPoll(realmStore, false);
		}
	}

	/// <summary>
	/// Polls clan realm state without a success callback and only logs failures; retry is passed to
	/// NonessentialManager, and the periodic and resume callers pass false.
	/// </summary>
	public void PerformClanRallyPoll(RealmStore realmStore, bool retry = true) {
		RemoteSuccessCallback<JObject> successCallback = null;
		var failureCallback = KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling clan rally state: {0}", message);
		});
		NonessentialManager.PollClanRealmState(true, successCallback, failureCallback, retry);
	}

	IEnumerator NoticePollCoroutine() {
		while (true) {
			PerformNoticePoll();
			yield return new WaitForSeconds((float)ConfigStore.Instance.noticesPollPeriod);
		}
	}

	/// <summary>
	/// Passes NoticeStore's last id; failures are only logged.
	/// </summary>
	void PerformNoticePoll() {
		PollManager.PollNotices(NoticeStore.Instance.lastId, null, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling notices: {0}", message);
		}), autoPromptGroups: true);
	}

	IEnumerator MailPollCoroutine() {
		while (true) {
			PerformMailPoll();
			yield return new WaitForSeconds((float)ConfigStore.Instance.mailPollPeriod);
		}
	}

	void PerformMailPoll() {
		PollManager.PollMail(MailStore.Instance.lastId, null, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling mail: {0}", message);
		}), autoPromptGroups: true);
	}

	/// <summary>
	/// Started once from OnEnable when the device config enables quest polling; each pass sends the
	/// quest store's last update time.
	/// </summary>
	IEnumerator QuestsPollCoroutine() {
		while (true) {
			PollManager.PollQuests(QuestStore.Instance.lastUpdated, null, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
				Logging.LogError("Error when polling quests: {0}", message);
			}), autoPromptGroups: true);
			yield return new WaitForSeconds((float)ConfigStore.Instance.questsPollPeriod);
		}
	}

	/// <summary>
	/// Started from OnEnable with no device check; each pass sends the ids of the known competition
	/// instances and the store's last instance update date.
	/// </summary>
	IEnumerator CompetitionsPollCoroutine() {
		var competitionStore = CompetitionStore.Instance;

		while (true) {
			PollManager.PollCompetitions(competitionStore.competitionInstances.Keys,
				competitionStore.lastInstanceUpdatedDate,
				null,
				KrakenUtility.GetDefaultFailureCallback(null, (data, message) => {
					Logging.LogError("Error when polling competitions: {0}", message);
				}),
				autoPromptGroups: true
			);

			yield return new WaitForSeconds(ConfigStore.Instance.competitionsPollPeriod);
		}
	}

	/// <summary>
	/// Waits delay seconds if positive, then backOff more, then calls the callback with that
	/// backOff so its own retries double from there. Example: a failed PollResearch at 0.5 doubles
	/// to 1, waits 1 second and calls PollResearch with 1; a second failure waits 2.
	/// </summary>
	IEnumerator DelayedPollCallback(PollCallback callback, int id, object expected, float backOff, float delay = 0f) {
		if (delay > 0f)
			yield return new WaitForSeconds(delay);

		yield return new WaitForSeconds(backOff);
		callback(id, expected, backOff);
	}

	/// <summary>
	/// For each research in progress, refreshes or creates the listener on its RESEARCH tracker
	/// with PollResearch and the research as expected value, keyed by research id.
	/// </summary>
	public void OnResearchUpdate() {
		var researchStore = RequirementStore.Instance;
		foreach (var expectedResearch in researchStore.researches.Values) {
			var tracker = TimerTrackingController.Instance.GetTracker(TimerType.RESEARCH, expectedResearch.researchId);
			TimerPollListener listener = null;
			if (pollListeners.TryGetValue(tracker, out listener))
				listener.Update(PollResearch, expectedResearch);
			else
				new TimerPollListener(this, tracker, PollResearch, expectedResearch.researchId, expectedResearch);
		}
	}
	
	/// <summary>
	/// For each land, refreshes or creates up to three listeners: construction with the
	/// construction as expected value, and exploration and city combat with none, as their polls
	/// only check that the entry has cleared.
	/// </summary>
	public void OnLandUpdate() {
		var landStore = LandStore.Instance;
		foreach (var pair in landStore.lands) {
			var expectedId = pair.Key;
			var expectedLand = pair.Value;

			if (expectedLand.construction != null) {
				var tracker = TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, expectedId);
				TimerPollListener listener = null;
				if (pollListeners.TryGetValue(tracker, out listener))
					listener.Update(PollConstruction, expectedLand.construction);
				else
					new TimerPollListener(this, tracker, PollConstruction, expectedId, expectedLand.construction);
			}

			if (expectedLand.exploration != null) {
				var tracker = TimerTrackingController.Instance.GetTracker(TimerType.EXPLORATION, expectedId);
				TimerPollListener listener = null;
				if (pollListeners.TryGetValue(tracker, out listener))
					listener.Update(PollExploration);
				else
					new TimerPollListener(this, tracker, PollExploration, expectedId);
			}

			if (expectedLand.landCombat != null) {
				var tracker = TimerTrackingController.Instance.GetTracker(TimerType.CITY_COMBAT, expectedId);
				TimerPollListener listener = null;
				if (pollListeners.TryGetValue(tracker, out listener))
					listener.Update(PollCityCombat);
				else
					new TimerPollListener(this, tracker, PollCityCombat, expectedId);
			}
		}
	}

	/// <summary>
	/// Training listeners keep the training as expected value; PollTroopTraining compares its
	/// amount.
	/// </summary>
	public void OnTroopTrainingUpdate() {
		var troopStore = TroopStore.Instance;
		foreach (var pair in troopStore.troopTrainings) {
			var expectedId = pair.Key;
			var expectedTraining = pair.Value;
			var tracker = TimerTrackingController.Instance.GetTracker(TimerType.TRAINING, expectedId);
			TimerPollListener listener = null;
			if (pollListeners.TryGetValue(tracker, out listener))
				listener.Update(PollTroopTraining, expectedTraining);
			else
				new TimerPollListener(this, tracker, PollTroopTraining, expectedId, expectedTraining);
		}
	}

	/// <summary>
	/// Healing listeners keep the healing as expected value; PollTroopHealing compares its amount.
	/// </summary>
	public void OnTroopHealingUpdate() {
		var troopStore = TroopStore.Instance;
		foreach (var pair in troopStore.troopHealings) {
			var expectedId = pair.Key;
			var expectedTroopHeal = pair.Value;
			var tracker = TimerTrackingController.Instance.GetTracker(TimerType.HEALING, expectedId);
			TimerPollListener listener = null;
			if (pollListeners.TryGetValue(tracker, out listener))
				listener.Update(PollTroopHealing, expectedTroopHeal);
			else
				new TimerPollListener(this, tracker, PollTroopHealing, expectedId, expectedTroopHeal);
		}
	}

	/// <summary>
	/// Runs when userHeroes or heroTierTimers changes; trackers are keyed by heroType, which
	/// PollHero then receives as its id.
	/// </summary>
	public void OnHeroTierUpdate() {
		var heroStore = HeroStore.Instance;
		foreach (var pair in heroStore.heroTierTimers) {
			var expectedHeroTier = pair.Value;
			var tracker = TimerTrackingController.Instance.GetTracker(TimerType.HERO_TIER, expectedHeroTier.heroType);
			TimerPollListener listener = null;
			if (pollListeners.TryGetValue(tracker, out listener))
				listener.Update(PollHero, expectedHeroTier);
			else
				new TimerPollListener(this, tracker, PollHero, expectedHeroTier.heroType, expectedHeroTier);
		}
	}

	/// <summary>
	/// Same as OnHeroTierUpdate for rank timers; PollHero tells tier from rank by the expected
	/// value's type.
	/// </summary>
	public void OnHeroRankUpdate() {
		var heroStore = HeroStore.Instance;
		foreach (var pair in heroStore.heroRankTimers) {
			var expectedHeroRank = pair.Value;
			var tracker = TimerTrackingController.Instance.GetTracker(TimerType.HERO_RANK, expectedHeroRank.heroType);
			TimerPollListener listener = null;
			if (pollListeners.TryGetValue(tracker, out listener))
				listener.Update(PollHero, expectedHeroRank);
			else
				new TimerPollListener(this, tracker, PollHero, expectedHeroRank.heroType, expectedHeroRank);
		}
	}

	/// <summary>
	/// Trackers and listener ids use the craft's equipmentId, which PollCrafting looks up in
	/// userEquipment.
	/// </summary>
	public void OnCraftingUpdate() {
		var equipmentStore = EquipmentStore.Instance;
		foreach (var pair in equipmentStore.crafts) {
			var expectedCraft = pair.Value;
			var tracker = TimerTrackingController.Instance.GetTracker(TimerType.CRAFTING, expectedCraft.equipmentId);
			TimerPollListener listener = null;
			if (pollListeners.TryGetValue(tracker, out listener))
				listener.Update(PollCrafting, expectedCraft);
			else
				new TimerPollListener(this, tracker, PollCrafting, expectedCraft.equipmentId, expectedCraft);
		}
	}

	/// <summary>
	/// Trackers and listener ids use the chest's rewardContainerInstanceId.
	/// </summary>
	public void OnUnlockingUpdate() {
		var chestStore = ChestStore.Instance;
		foreach (var pair in chestStore.unlockings) {
			var expectedUnlocking = pair.Value;
			var tracker = TimerTrackingController.Instance.GetTracker(TimerType.CHEST_UNLOCKING, expectedUnlocking.rewardContainerInstanceId);
			TimerPollListener listener = null;
			if (pollListeners.TryGetValue(tracker, out listener))
				listener.Update(PollUnlocking, expectedUnlocking);
			else
				new TimerPollListener(this, tracker, PollUnlocking, expectedUnlocking.rewardContainerInstanceId, expectedUnlocking);
		}
	}

	/// <summary>
	/// Both refresh trackers use id 0, while the listener id carries the quest type so
	/// PollDurationQuestRefresh knows which quests to request; no expected value is kept.
	/// </summary>
	public void OnDurationQuestsUpdate() {
		AbstractTimerTracker tracker = null;
		TimerPollListener listener = null;

		tracker = TimerTrackingController.Instance.GetTracker(TimerType.QUESTING_CITY_DURATION_QUEST_REFRESH, 0);
		if (pollListeners.TryGetValue(tracker, out listener))
			listener.Update(PollDurationQuestRefresh);
		else
			new TimerPollListener(this, tracker, PollDurationQuestRefresh, (int)QuestType.CITY_TIMER_QUEST);

		tracker = TimerTrackingController.Instance.GetTracker(TimerType.QUESTING_CLAN_DURATION_QUEST_REFRESH, 0);
		if (pollListeners.TryGetValue(tracker, out listener))
			listener.Update(PollDurationQuestRefresh);
		else
			new TimerPollListener(this, tracker, PollDurationQuestRefresh, (int)QuestType.CLAN_TIMER_QUEST);
	}

	/// <summary>
	/// Zero when there is no object or the remote client is not subscribing; otherwise the
	/// configured delay for objects owned by the user or for others. PollMarch and PollActivity
	/// wait this long after the timer ends before polling.
	/// </summary>
	float GetWorldCompletionPollDelay(RealmObject realmObject) {
		if (realmObject == null || !KrakenApplication.Instance.remoteClient.IsSubscribing)
			return 0f;

		if (realmObject.OwnedByMe)
			return ConfigStore.Instance.GameConfig.val.userWorldCompletionPollDelay;

		return ConfigStore.Instance.GameConfig.val.shardWorldCompletionPollDelay;
	}

	/// <summary>
	/// Same user-or-shard choice for activity data polls but without the subscribing check; callers
	/// turn any value of 0 or less into 2 seconds.
	/// </summary>
	float GetWorldDataPollDelay(RealmObject realmObject) {
		if (realmObject == null)
			return 0f;

		if (realmObject.OwnedByMe)
			return ConfigStore.Instance.GameConfig.val.userWorldDataPollDelay;

		return ConfigStore.Instance.GameConfig.val.shardWorldDataPollDelay;
	}

	/// <summary>
	/// Handles only changed entries: a march gone from the store or of a type with no timer is
	/// skipped. Only the current user's marches get a clean callback. New listeners start from a
	/// 1-second back-off.
	/// </summary>
	public void OnMarchesUpdate(Dictionary<RealmKey, March> diff) {
		foreach (var pair in diff) {
			var march = RealmStore.Instance.marches.GetValueOrNull(pair.Key);
			if (march == null)
				continue;

			TimerType timerType;
			if (!TimerTrackingController.marchToTimer.TryGetValue(march.marchType, out timerType))
				continue;

			var marchType = march.marchType;
			var id = march.objectId;
			var ownerUserId = march.ownerUserId;
			var tracker = TimerTrackingController.Instance.GetTracker(timerType, id);

			TimerPollListener listener = null;
			PollCallback callbackOnClean = null;
			if (ownerUserId != null && ownerUserId == UserStore.Instance.gameUser.userId)
				callbackOnClean = (cleanId, expected, backOff) => PollMarchOnClean(marchType, cleanId, expected, backOff);

			// The delay is worked out now and captured by the callbacks below, so a later config
			// change does not reach this listener.
			var delay = GetWorldCompletionPollDelay(march);
			if (pollListeners.TryGetValue(tracker, out listener)) {
				// When the old expected march is not yet reached, the listener is left as it is,
				// callbacks included, and keeps waiting for the old state.
				if (IsMarchPolled(listener.Expected as March)) {
					listener.Update((cleanId, expected, backOff) =>
							PollMarch(marchType, cleanId, expected, backOff, delay),
						march, callbackOnClean);
				}
			} else {
				new TimerPollListener(this, tracker, (cleanId, expected, backOff) =>
						PollMarch(marchType, cleanId, expected, backOff, delay),
					id, march, backOff: 1f, callbackOnClean: callbackOnClean);
			}
		}
	}

	/// <summary>
	/// Activities with neither a scheduled nor an end time, or with a type that has no timer, are
	/// skipped. Every activity gets a clean callback, which polls user state only for the owner.
	/// hasEndTime marks a new listener or an end time that the old expected activity lacked; then,
	/// if the data is not yet loaded, PollActivityData is scheduled after the data delay.
	/// </summary>
	public void OnActivitiesUpdate(Dictionary<RealmKey, Activity> diff) {
		foreach (var pair in diff) {
			var activity = RealmStore.Instance.activities.GetValueOrNull(pair.Key);
			if (activity == null || (activity.scheduledTime == null && activity.endTime == null))
				continue;

			TimerType timerType;
			if (!TimerTrackingController.activityToTimer.TryGetValue(activity.activityType, out timerType))
				continue;

			var activityType = activity.activityType;
			var activityId = activity.objectId;
			var ownerUserId = activity.ownerUserId;
			var hasEndTime = false;
			var tracker = TimerTrackingController.Instance.GetTracker(timerType, activityId);

			TimerPollListener listener = null;
			PollCallback callbackOnClean = (cleanId, expected, backOff) => PollActivityOnClean(activityType, cleanId, expected, backOff, true);

			var delay = GetWorldCompletionPollDelay(activity);
			if (pollListeners.TryGetValue(tracker, out listener)) {
				var expectedActivity = listener.Expected as Activity;
				// Read from the listener's old expected activity before Update replaces it.
				hasEndTime = expectedActivity.endTime == null && activity.endTime != null;
				if (IsActivityPolled(listener.Expected as Activity)) {
					listener.Update((cleanId, expected, backOff) =>
							PollActivity(activityType, cleanId, expected, backOff, true, delay),
						activity, callbackOnClean);
				}
			} else {
				new TimerPollListener(this, tracker, (cleanId, expected, backOff) =>
						PollActivity(activityType, cleanId, expected, backOff, true, delay),
					activityId, activity, backOff: 1f, callbackOnClean: callbackOnClean);
				hasEndTime = true;
			}

			if (hasEndTime && !IsActivityDataAvailable(activity)) {
				var dataDelay = GetWorldDataPollDelay(activity);
				// A configured delay of 0 or less becomes 2 seconds, so the data poll never runs
				// in the same frame.
				if (dataDelay <= 0)
					dataDelay = 2f;
				TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollActivityData(activityType, activityId, activity, dataDelay), dataDelay);
			}
		}
	}

	/// <summary>
	/// Existing listeners are always updated, but a new one is created only when the cooldown
	/// tracker has not already finished.
	/// </summary>
	public void OnCompetitionsUpdate() {
		foreach (var expectedCompetition in CompetitionStore.Instance.competitionInstances.Values) {
			var tracker = TimerTrackingController.Instance.GetTracker(TimerType.COMPETITION_COOLDOWN, expectedCompetition.instanceId);
			TimerPollListener listener = null;
			if (pollListeners.TryGetValue(tracker, out listener))
				listener.Update(PollCompetitions, expectedCompetition);
			else if (tracker.State != TimerState.STATE_FINISHED)
				new TimerPollListener(this, tracker, PollCompetitions, expectedCompetition.instanceId, expectedCompetition);
		}
	}

	/// <summary>
	/// Success needs the user's requirement for id at or above the expected research level and the
	/// research no longer in progress; otherwise, and on request failure, it retries through
	/// DelayedPollCallback.
	/// </summary>
	public void PollResearch(int id, object expected, float backOff) {
		PollManager.PollResearch(delegate(PollResearchPacket response) {
			var research = expected as Research;
			var pollSuccessful = false;
			if (RequirementStore.Instance.userRequirements.ContainsKey(id)) {
				if (RequirementStore.Instance.userRequirements[id].level >= research.level) {
					if (!RequirementStore.Instance.researches.ContainsKey(id)) {
						pollSuccessful = true;
					}
				}
			}

			if (!pollSuccessful) {
				// Doubling the captured parameter sets where the next call starts: 0.5 becomes 1,
				// and 64 becomes 128, clamped to 120.
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollResearch, id, expected, backOff));
				Logging.LogWarning("{0}: Poll research did not finish as expected.  Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
			}
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling research: {0}", message);
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollResearch, id, expected, backOff));
		}), autoPromptGroups: true);
	}

	/// <summary>
	/// Success needs a building on the land, no construction left, and a building level equal to
	/// the expected construction level.
	/// </summary>
	public void PollConstruction(int id, object expected, float backOff) {
		CityManager.PollLand(id, NoticeStore.Instance.lastId, delegate(JObject data) {
			var construction = expected as Construction;
			var pollSuccessful = false;
			if (LandStore.Instance.lands.ContainsKey(id)) {
				var userBuilding = LandStore.Instance.lands[id].userBuilding;
				var newConstruction = LandStore.Instance.lands[id].construction;
				if (userBuilding != null && newConstruction == null && userBuilding.level == construction.level) {
					pollSuccessful = true;
				}
			}

			if (!pollSuccessful) {
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollConstruction, id, expected, backOff));
				Logging.LogWarning("{0}: Poll construction did not finish as expected.  Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
			}
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling construction: {0}", message);
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollConstruction, id, expected, backOff));
		}, null, false), autoPromptGroups: true);
	}

	/// <summary>
	/// Success once the land's exploration has cleared.
	/// </summary>
	public void PollExploration(int id, object expected, float backOff) {
		CityManager.PollLand(id, NoticeStore.Instance.lastId, delegate(JObject data) {
			var pollSuccessful = false;
			if (LandStore.Instance.lands[id].exploration == null) {
				pollSuccessful = true;
			}

			if (!pollSuccessful) {
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollExploration, id, expected, backOff));
				Logging.LogWarning("{0}: Poll exploration did not finish as expected.  Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
			}
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling exploration: {0}", message);
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollExploration, id, expected, backOff));
		}, null, false), autoPromptGroups: true);
	}

	/// <summary>
	/// Success when the land is gone, null, or has no combat left.
	/// </summary>
	public void PollCityCombat(int id, object expected, float backOff) {
		CityManager.PollLand(id, NoticeStore.Instance.lastId, delegate(JObject data) {
			var pollSuccessful = false;
			Land land = null;
			if (!LandStore.Instance.lands.TryGetValue(id, out land) || land == null || land.landCombat == null) {
				pollSuccessful = true;
			}

			if (!pollSuccessful) {
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollCityCombat, id, expected, backOff));
				Logging.LogWarning("{0}: Poll city combat did not finish as expected.  Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
			}
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling citycombat: {0}", message);
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollCityCombat, id, expected, backOff));
		}), autoPromptGroups: true);
	}

	/// <summary>
	/// Success when the healing entry is gone or its amount differs from the expected one.
	/// </summary>
	void PollTroopHealing(int id, object expected, float backOff) {
		PollManager.PollTroopHealing(delegate(PollTroopHealingPacket pollTroopHealingPacket) {
			var troopHealing = expected as TroopHealing;
			var pollSuccessful = false;
			if ((!TroopStore.Instance.troopHealings.ContainsKey(id) || 
				 TroopStore.Instance.troopHealings[id].amount != troopHealing.amount)) {
				pollSuccessful = true;
			}

			if (!pollSuccessful) {
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollTroopHealing, id, expected, backOff));
				Logging.LogWarning("{0}: Poll troop healing did not finish as expected.  Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
			}
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling troop healing: {0}", message);
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollTroopHealing, id, expected, backOff));
		}), autoPromptGroups: true);
	}

	/// <summary>
	/// Success when the training entry is gone or its amount differs from the expected one.
	/// </summary>
	void PollTroopTraining(int id, object expected, float backOff) {
		PollManager.PollTroopTraining(delegate(PollTroopTrainingPacket pollTroopTrainingPacket) {
			var troopTraining = expected as TroopTraining;
			var pollSuccessful = false;
			if ((!TroopStore.Instance.troopTrainings.ContainsKey(id) ||
				TroopStore.Instance.troopTrainings[id].amount != troopTraining.amount)) {
				pollSuccessful = true;
			}

			if (!pollSuccessful) {
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollTroopTraining, id, expected, backOff));
				Logging.LogWarning("{0}: Poll troop training did not finish as expected.  Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
			}
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling troop training: {0}", message);
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollTroopTraining, id, expected, backOff));
		}), autoPromptGroups: true);
	}

	/// <summary>
	/// The expected value's type picks the check: a HeroTierTimer needs the hero's tier to equal
	/// its expected value and the tier timer to be gone, and a HeroRankTimer needs the same of
	/// rank. With neither type it logs an error, still sends the request, and the response counts
	/// as unsuccessful.
	/// </summary>
	public void PollHero(int heroType, object expected, float backOff) {
		var tierTimer = expected as HeroTierTimer;
		var rankTimer = expected as HeroRankTimer;
		if (rankTimer == null && tierTimer == null) {
			Logging.LogError("Error when attempting to polling hero: expected value is not a HeroTierTimer or HeroRankTimer");
		}
		HeroManager.GetHeroGamestate(heroType, delegate(JObject data) {
			var pollSuccessful = false;
			UserHero userHero = null;
			if (HeroStore.Instance.userHeroes.TryGetValue(heroType, out userHero)) {
				if (tierTimer != null) {
					if (userHero.heroTier == tierTimer.expectedValue && !HeroStore.Instance.heroTierTimers.ContainsKey(heroType))
						pollSuccessful = true;
				}

				if (rankTimer != null) {
					if (userHero.heroRank == rankTimer.expectedValue && !HeroStore.Instance.heroRankTimers.ContainsKey(heroType))
						pollSuccessful = true;
				}
			}

			if (!pollSuccessful) {
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollHero, heroType, expected, backOff));
				Logging.LogWarning("{0}: Poll hero of type {1} did not finish as expected.  Scheduling retry after {2}s", Logging.GetLogPrefix(this), expected.GetType().Name, backOff);
			}
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling hero: {0}", message);
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollHero, heroType, expected, backOff));
		}), autoPromptGroups: true);
	}

	/// <summary>
	/// Success when the equipment's level has reached the craft's equipment level and no craft is
	/// running for it.
	/// </summary>
	public void PollCrafting(int id, object expected, float backOff) {
		PollManager.PollEquipment(delegate(JObject data) {
			var crafting = expected as Crafting;
			var pollSuccessful = false;
			if (EquipmentStore.Instance.userEquipment.ContainsKey(id)) {
				if (EquipmentStore.Instance.userEquipment[id].level >= crafting.equipmentLevel) {
					if (!EquipmentStore.Instance.crafts.ContainsKey(id)) {
						pollSuccessful = true;
					}
				}
			}

			if (!pollSuccessful) {
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollCrafting, id, expected, backOff));
				Logging.LogWarning("{0}: Poll crafting did not finish as expected.  Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
			}
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling equipment: {0}", message);
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollCrafting, id, expected, backOff));
		}), autoPromptGroups: true);
	}

	/// <summary>
	/// Success when the container is gone from both chests and unlockings; id is used only for the
	/// retry.
	/// </summary>
	public void PollUnlocking(int id, object expected, float backOff) {
		PollManager.PollUnlocking(delegate(JObject data) {
			var unlocking = expected as Unlocking;
			var pollSuccessful = false;
			if (!ChestStore.Instance.chests.ContainsKey(unlocking.rewardContainerInstanceId) &&
				!ChestStore.Instance.unlockings.ContainsKey(unlocking.rewardContainerInstanceId)) {
				pollSuccessful = true;
			}

			if (!pollSuccessful) {
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollUnlocking, id, expected, backOff));
				Logging.LogWarning("{0}: Poll unlocking did not finish as expected.  Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
			}
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			Logging.LogError("Error when polling unlocking: {0}", message);
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollUnlocking, id, expected, backOff));
		}), autoPromptGroups: true);
	}

	/// <summary>
	/// A march counts as reached when it has left the store, when its stationing flag changed while
	/// the expected march was not returning, or when its returning flag changed.
	/// </summary>
	bool IsMarchPolled(March expected) {
		bool isPolled = false;
		var actualMarch = RealmStore.Instance.marches.GetValueOrNull(expected.key);
		if (actualMarch == null) {
			isPolled = true;
		}
		else if (actualMarch.isStationing != expected.isStationing && !expected.returning) {
			isPolled = true;
		}
		else if (expected.returning != actualMarch.returning) {
			isPolled = true;
		}
		return isPolled;
	}

	/// <summary>
	/// A positive initialDelay reschedules the call with no delay and returns. Nothing is sent if
	/// the march already shows the change. After a response, an unreached state retries through
	/// TimerTrackingController with the back-off doubled; a reached one resets the listener's
	/// back-off so the next timer starts from its initial value. Failures retry only while the
	/// state is still unreached.
	/// </summary>
	void PollMarch(MarchType marchType, int id, object expected, float backOff, float initialDelay = 0f) {
		if (initialDelay > 0f) {
			TimerTrackingController.Instance.ScheduleCallbackFromNow(() =>
					PollMarch(marchType, id, expected, backOff, 0f),
				initialDelay);
			return;
		}

		var expectedMarch = expected as March;

		if (!IsMarchPolled(expectedMarch)) {
			NonessentialManager.GetUserMarch((int)marchType, id,
				delegate(JObject data) {
					if (!IsMarchPolled(expectedMarch)) {
						backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
						TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollMarch(marchType, id, expected, backOff), backOff);

						Logging.LogWarning("{0}: Poll march completion did not finish as expected. Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
					} else {
						TimerType timerType;
						if (TimerTrackingController.marchToTimer.TryGetValue(marchType, out timerType)) {
							var tracker = TimerTrackingController.Instance.GetTracker(timerType, id);

							TimerPollListener listener = null;
							if (tracker != null)
								pollListeners.TryGetValue(tracker, out listener);

							if (listener != null)
								listener.ResetBackOff();
						}
					}
				},
				KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
					Logging.LogError("Error polling march arrival/returning: {0}", message);
					if (!IsMarchPolled(expectedMarch)) {
						backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
						TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollMarch(marchType, id, expected, backOff), backOff);
					}
				}),
				autoPromptGroups: true);
		}
	}

	/// <summary>
	/// Requests the user's world state once the march's timer is cleaned; there is no success
	/// check, so only failures retry.
	/// </summary>
	void PollMarchOnClean(MarchType marchType, int id, object expected, float backOff) {
		NonessentialManager.PollWorldUserState((int)marchType, id, NoticeStore.Instance.lastId, null,
			KrakenUtility.GetDefaultFailureCallback(null,
				(data, message) => {
					Logging.LogError("Error polling world user state for march ({0}, {1}): {2}", marchType, id, message);
					backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
					TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollMarchOnClean(marchType, id, expected, backOff), backOff);
				}), autoPromptGroups: true);
	}

	/// <summary>
	/// Only combat activities need data: a scheduled combat with no end time needs a result entry,
	/// any other needs a completed result. Other types count as available.
	/// </summary>
	bool IsActivityDataAvailable(Activity activity) {
		var dataAvailable = true;
		if (activity.activityType == ActivityType.COMBAT) {
			var isScheduled = activity.IsScheduled && activity.endTime == null;
			if (isScheduled) {
				dataAvailable = CombatStore.Instance.combatResults.ContainsKey(activity.objectId);
			} else {
				var combat = CombatStore.Instance.combatResults.GetValueOrNull(activity.objectId);
				dataAvailable = combat != null && combat.completed;
			}
		}
		return dataAvailable;
	}

	/// <summary>
	/// Runs only when the activity's controller is loaded in the realm view or the activity is the
	/// user's own, and only while data is missing. Combats fetch the combat and retry with doubling
	/// while data stays missing; when not subscribing, node and PvE sites are also fetched, for any
	/// activity type.
	/// </summary>
	void PollActivityData(ActivityType activityType, int id, object expected, float backOff) {
		var expectedActivity = expected as Activity;
		var isActivityLoaded = NavigationController.Instance.inRealmView && SingletonBehaviour<RealmController>.Instance.GetActivityController(expectedActivity.key) != null;
		if (isActivityLoaded || expectedActivity.OwnedByMe) {
			if (!IsActivityDataAvailable(expectedActivity)) {
				if (activityType == ActivityType.COMBAT) {
					NonessentialManager.GetCombat(id, delegate(JObject data) {
						if (!IsActivityDataAvailable(expectedActivity)) {
							backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
							TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollActivityData(activityType, id, expected, backOff), backOff);
						}
					}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
						if (!IsActivityDataAvailable(expectedActivity)) {
							backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
							TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollActivityData(activityType, id, expected, backOff), backOff);
						}
					}), autoPromptGroups: true);
				}

				if (!KrakenApplication.Instance.remoteClient.IsSubscribing) {
					switch (expectedActivity.siteObjectType) {
					case WorldObjectType.WorldNodeObject:
						NonessentialManager.GetResourceNodeInstance(expectedActivity.siteObjectId);
						break;
					case WorldObjectType.WorldPveObject:
						NonessentialManager.GetWorldPveInstance(expectedActivity.siteObjectId);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// An activity counts as reached when it has left the store or its progress differs from the
	/// expected one.
	/// </summary>
	bool IsActivityPolled(Activity expected) {
		bool isPolled = false;
		var actualActivity = RealmStore.Instance.activities.GetValueOrNull(expected.key);
		if (actualActivity == null) {
			isPolled = true;
		}
		else if (expected.activityProgress != actualActivity.activityProgress) {
			isPolled = true;
		}
		return isPolled;
	}

	/// <summary>
	/// The data poll is scheduled before the initial-delay check, and the delayed re-call passes
	/// false, so it is scheduled once per timer. The rest follows PollMarch but without a back-off
	/// reset on success.
	/// </summary>
	void PollActivity(ActivityType activityType, int id, object expected, float backOff, bool pollActivityData = false, float initialDelay = 0f) {
		var expectedActivity = expected as Activity;

		if (pollActivityData) {
			var dataDelay = GetWorldDataPollDelay(expectedActivity);
			if (dataDelay <= 0)
				dataDelay = 2f;
			TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollActivityData(activityType, id, expected, backOff), dataDelay);
		}

		if (initialDelay > 0f) {
			TimerTrackingController.Instance.ScheduleCallbackFromNow(() =>
					PollActivity(activityType, id, expected, backOff, false, 0f),
				initialDelay);
			return;
		}

		if (!IsActivityPolled(expectedActivity)) {
			NonessentialManager.GetUserActivity((int)activityType, id,
				delegate(JObject data) {
					if (!IsActivityPolled(expectedActivity)) {
						backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
						TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollActivity(activityType, id, expected, backOff, false, 0f), backOff);

						Logging.LogWarning("{0}: Poll activity completion did not finish as expected. Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
					}
				},
				KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
					Logging.LogError("Error polling activity start/completion: {0}", message);
					if (!IsActivityPolled(expectedActivity)) {
						backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
						TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollActivity(activityType, id, expected, backOff, false, 0f), backOff);
					}
				}),
				autoPromptGroups: true);
		}
	}

	/// <summary>
	/// Polls world user state only for the user's own activity, also polls a march keyed to the
	/// activity, then the activity data when asked. The failure retry omits pollActivityData, so
	/// data is not polled again from there.
	/// </summary>
	void PollActivityOnClean(ActivityType activityType, int id, object expected, float backOff, bool pollActivityData = false) {
		var expectedActivity = expected as Activity;
		var ownerUserId = expectedActivity.ownerUserId;
		if (ownerUserId != null && ownerUserId == UserStore.Instance.gameUser.userId) {
			NonessentialManager.PollWorldUserState((int)activityType, id, NoticeStore.Instance.lastId, null,
				KrakenUtility.GetDefaultFailureCallback(null,
					(data, message) => {
						Logging.LogError("Error polling world user state for activity ({0}, {1}): {2}", activityType, id, message);
						backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
						TimerTrackingController.Instance.ScheduleCallbackFromNow(() => PollActivityOnClean(activityType, id, expected, backOff), backOff);
					}), autoPromptGroups: true);
		}

		Dictionary<RealmKey, March> marches;
		if (RealmStore.Instance.marchesByWorldModelType.TryGetValue(WorldModelType.ACTIVITY, out marches)) {
			var march = marches.GetValueOrNull(expectedActivity.key);
			// A march linked to this activity is polled as well, from the default back-off. On
			// failure it doubles from there, clamped by Mathf.Min.
			if (march != null)
				PollMarch(march.marchType, march.objectId, march, DEFAULT_INITIAL_BACKOFF, GetWorldCompletionPollDelay(march));
		}

		if (pollActivityData)
			PollActivityData(activityType, id, expected, backOff);
	}

	/// <summary>
	/// The id carries the quest type: city quests always refresh, and clan quests only while the
	/// user is in a group; returning there ends the retry chain. Any other id requests NON_QUEST.
	/// </summary>
	void PollDurationQuestRefresh(int id, object expected, float backOff)
	{
		var questType = QuestType.NON_QUEST;
		if (id == (int)QuestType.CITY_TIMER_QUEST) {
			questType = QuestType.CITY_TIMER_QUEST;
		} else if (id == (int)QuestType.CLAN_TIMER_QUEST) {
			if (GroupStore.Instance.isInGroup) {
				questType = QuestType.CLAN_TIMER_QUEST;
			} else {
				// do not get quests, we aren't in a group anymore!
				return;
			}
		}

		DurationQuestManager.GetQuestsByType(questType, delegate(JObject data) {
			GetDurationQuestsSuccess(id, expected, backOff);
		}, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message) {
			GetDurationQuestsFailure(message, id, expected, backOff);
		}), autoPromptGroups: true);
	}

	/// <summary>
	/// A next refresh time already at or before the server's current time starts another retry with
	/// the back-off doubled; a zero timestamp, or an id of neither type, ends the chain.
	/// </summary>
	void GetDurationQuestsSuccess(int id, object expected, float backOff)
	{
		var refreshTimestamp = 0;
		if (id == (int)QuestType.CITY_TIMER_QUEST) {
			refreshTimestamp = DurationQuestStore.Instance.NextCityQuestRefresh;
		} else if (id == (int)QuestType.CLAN_TIMER_QUEST) {
			refreshTimestamp = DurationQuestStore.Instance.NextClanQuestRefresh;
		}
		if (refreshTimestamp > 0 && BaseUtility.TimestampToDateTime(refreshTimestamp) <= TimeSyncStore.Instance.CurrentServerTime) {
			backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
			StartCoroutineIfStillAlive(DelayedPollCallback(PollDurationQuestRefresh, id, expected, backOff));
			Logging.LogWarning("{0}: Poll duration quest refresh did not finish as expected.  Scheduling retry after {1}s", Logging.GetLogPrefix(this), backOff);
		}
	}

	void GetDurationQuestsFailure(string message, int id, object expected, float backOff)
	{
		Logging.LogError("Error when refreshing quests: {0}", message);
		backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
		StartCoroutineIfStillAlive(DelayedPollCallback(PollDurationQuestRefresh, id, expected, backOff));
	}

	/// <summary>
	/// Polls every known competition rather than just id; there is no success check, so only
	/// request failures retry.
	/// </summary>
	void PollCompetitions(int id, object expected, float backOff) {
		var competitionStore = CompetitionStore.Instance;

		PollManager.PollCompetitions(competitionStore.competitionInstances.Keys, 
			competitionStore.lastInstanceUpdatedDate, 
			null,
			KrakenUtility.GetDefaultFailureCallback(null, (data, message) => {
				Logging.LogError("Error when polling competitions: {0}", message);
				backOff = Mathf.Min(backOff * 2f, MAX_POLL_WAIT);
				StartCoroutineIfStillAlive(DelayedPollCallback(PollCompetitions, id, expected, backOff));
			}),
			autoPromptGroups: true
		);
	}
	#endregion
}
