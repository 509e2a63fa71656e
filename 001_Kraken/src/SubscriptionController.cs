/*
 * Keeps the client's server-push subscriptions (notices, global messages, mail, group chat and map
 * segments) in step with app lifecycle, connectivity and group state. Start registers response
 * hooks and observers, StartSubscriptions sends the subscribe calls, and ClearSubscriptionStates
 * forgets local state on pause or lost internet. Each tracked segment carries an expiry time that
 * a coroutine started in OnEnable checks every ten seconds, renewing still-relevant segments and
 * queuing the rest in pendingExpiredSegmentIds, which the next InternalSubscribeSegments drops
 * before sending the full set. Failed segment sends retry through a backoff coroutine, and server
 * subscribe or unsubscribe replies update the same local sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Utility;
using UnityEngine;


public class SubscriptionController : SingletonBehaviour<SubscriptionController>
{
	/// <summary>
	/// Null means no group chat is recorded as subscribed; UpdateGroupSubscription compares it with
	/// the active group id to decide whether to switch.
	/// </summary>
	private int? subscribedGroupId;

	private readonly HashSet<int> subscribedSegmentIds = new HashSet<int>();
	/// <summary>
	/// Segments whose expiry passed while not relevant; they leave subscribedSegmentIds on the next
	/// InternalSubscribeSegments unless that call requests them again.
	/// </summary>
	private readonly HashSet<int> pendingExpiredSegmentIds = new HashSet<int>();
	// <SegmentId, ExpiryTime>
	private readonly Dictionary<int, DateTime> segmentsExpiry = new Dictionary<int, DateTime>();
	private IEnumerator expireSegmentsCoroutine;
	private IEnumerator retrySegmentsSubscriptionsCoroutine;
	/// <summary>
	/// Delay source for RetrySetSubscribedSegments: Current is waited in seconds, MoveNext advances
	/// it, and a successful response resets it.
	/// </summary>
	private ExponentialBackoff subscriptionRetryBackoff = new ExponentialBackoff(1, 2, 8);
	private const int SEGMENT_EXPIRY_CHECK_PERIOD_SECONDS = 10;


	void Awake()
	{
		// A second instance destroys its own GameObject, so the first one stays the singleton.
		if (SubscriptionController._instance != null && SubscriptionController._instance != this) {
			Destroy(gameObject);
		} else {
			SubscriptionController.Instance = this;
		}
	}

	void Start()
	{
		KrakenApplication app = KrakenApplication.Instance;

		// Server replies to subscribe and unsubscribe requests are routed back here to mirror the
		// channels locally.
		app.remoteClient.AddResponseHook<List<Subscription>>("subscribe", this, OnReceiveSubscriptions);
		app.remoteClient.AddResponseHook<List<Subscription>>("unsubscribe", this, OnReceiveUnsubscriptions);

		// group subscription
		Singleton<GroupStore>.Instance.groupInfo.Observe(OnGroupInfoUpdate);


		// subscribe
		StartSubscriptions(false);
		// The first call above keeps existing state, while resume uses the overload that clears
		// local state before resubscribing.
		app.OnApplicationResumed += StartSubscriptions;
		app.OnApplicationPaused += ClearSubscriptionStates;

		// subscribe / unsubscribe based on availability of connection
		Singleton<ConnectivityStore>.Instance.Internet.Observe(delegate () {
			// Losing the internet only clears local state; resubscribing waits for the
			// subscription connection to report connected below.
			if (!Singleton<ConnectivityStore>.Instance.InternetConnected) {
				ClearSubscriptionStates();
			}
		});

		Singleton<ConnectivityStore>.Instance.Subscription.Observe(delegate () {
			if (Singleton<ConnectivityStore>.Instance.SubscriptionConnected) {
				StartSubscriptions();
			}
		});
	}

	void OnEnable()
	{
		// OnEnable can run again after OnDisable, so any earlier loop is stopped to avoid two
		// expiry loops running at once.
		if (expireSegmentsCoroutine != null) {
			StopCoroutine(expireSegmentsCoroutine);
		}

		expireSegmentsCoroutine = ExpireSegmentSubscriptions();
		StartCoroutine(expireSegmentsCoroutine);
	}

	void OnDisable()
	{
		StopCoroutine(expireSegmentsCoroutine);
		expireSegmentsCoroutine = null;
	}

	public void StartSubscriptions()
	{
		StartSubscriptions(true);
	}

	public void StartSubscriptions(bool clearSubscriptionStates)
	{
		// Clearing first makes subscribedGroupId null, so UpdateGroupSubscription resubscribes the
		// active group instead of treating it as already subscribed.
		if (clearSubscriptionStates) {
			ClearSubscriptionStates();
		}

		SubscriptionManager.SubscribeNotices();
		SubscriptionManager.SubscribeGlobalMessage(Singleton<RealmStore>.Instance.currentWorldId);
		SubscriptionManager.SubscribeMails();

		GroupInfo groupInfo = Singleton<GroupStore>.Instance.groupInfo.val;
		if (groupInfo != null) {
			UpdateGroupSubscription(groupInfo);
		}

		// Passing true asks WorldService to include the user's city in the relevant segments.
		SubscribeSegments(true);
	}

	public void StopSubscriptions()
	{
		SubscriptionManager.UnsubscribeNotices();
		SubscriptionManager.UnsubscribeGlobalMessage(Singleton<RealmStore>.Instance.currentWorldId);
		SubscriptionManager.UnsubscribeMails();

		// This also removes the groupInfo observer, so later group changes no longer update the
		// group subscription.
		ClearGroupSubscription();
		ClearSegmentSubscription();
	}

	public void ClearSubscriptionStates()
	{
		subscribedGroupId = null;
		subscribedSegmentIds.Clear();
		segmentsExpiry.Clear();
		pendingExpiredSegmentIds.Clear();
		// Only local bookkeeping is reset here; no unsubscribe requests are sent.
		StopRetrySegmentSubsctiptionsCoroutine();
	}


	#region Group

	private void UpdateGroupSubscription(GroupInfo groupInfo)
	{
		int? newGroupId = groupInfo?.ActiveGroupId;
		// Nullable comparison, e.g. subscribed 5 and active 7 unsubscribes 5 then subscribes 7;
		// active null only unsubscribes 5; equal ids do nothing.
		if (newGroupId != subscribedGroupId) {
			if (subscribedGroupId != null) {
				SubscriptionManager.UnsubscribeGroupChat(subscribedGroupId.Value);
			}

			if (newGroupId != null) {
				// Chat and help requests are polled from the stored last ids before subscribing,
				// so items from before the subscription are fetched too.
				PollManager.PollChat(Singleton<ChatStore>.Instance.globalMessagesLastId,
									 Singleton<ChatStore>.Instance.groupChatLastId,
									 Singleton<ChatStore>.Instance.groupCommentLastModifyTime,
									 failure: KrakenUtility.GetDefaultFailureCallback(null, null, null, true),
									 isSilentFailure: true);
				TimerManager.GetTimerHelpRequests(null, KrakenUtility.GetDefaultFailureCallback(null, null, null, true), true);
				SubscriptionManager.SubscribeGroupChat(newGroupId.Value);
			}

			subscribedGroupId = newGroupId;
		}
	}

	private void ClearGroupSubscription()
	{
		Singleton<GroupStore>.Instance.groupInfo.RemoveObservation(OnGroupInfoUpdate);

		if (subscribedGroupId != null) {
			SubscriptionManager.UnsubscribeGroupChat(subscribedGroupId.Value);
			subscribedGroupId = null;
		}
	}

	private void OnGroupInfoUpdate()
	{
		UpdateGroupSubscription(Singleton<GroupStore>.Instance.groupInfo.val);
	}
	#endregion

	#region Segments

	public bool SubscribeSegments(bool alwaysIncludeUserCity)
	{
		HashSet<int> relevantSegmentIds = WorldService.GetRelevantSegmentIds(alwaysIncludeUserCity);
		int worldId = Singleton<RealmStore>.Instance.currentWorldId;

		return InternalSubscribeSegments(worldId, relevantSegmentIds);
	}

	// Subscribe all the segments within the specified range.
	public bool SubscribeSegments(RealmRange range)
	{
		// An invalid range returns false without touching any subscription state.
		if (!range.IsValid) {
			return false;
		}

		World world = Singleton<RealmStore>.Instance.CurrentWorld;
		HashSet<int> segmentIds = world.GetSegmentIds(range.Left, range.Bottom, range.Right, range.Top);

		return InternalSubscribeSegments(world.worldId, segmentIds);
	}

	private bool InternalSubscribeSegments(int worldId, HashSet<int> segmentIds)
	{
		bool didSetSubscribedSegments = false;

		RealmCameraController realmCameraController = NavigationController.Instance.realmCameraController;
		// The camera counts as not in position while following or while still more than two tiles
		// from stopping.
		bool cameraNotInPosition = (realmCameraController != null) && (realmCameraController.IsFollowing || realmCameraController.IsStoppingWithin(RealmLayoutTileController.TILE_SIZE * 2));

		// don't subscribe while in internal national/world view because you can't tap on the segments to see dots then
		// we need to come out to player city view before subscribing
		if (!NavigationController.Instance.inRealmView || cameraNotInPosition) {
			// update timers
			foreach (int segmentId in segmentIds) {
				// Every requested segment gets its expiry pushed forward, including ones already
				// subscribed.
				UpdateSegmentExpiry(segmentId);
			}

			// start subscribing immediately if the expired segment dot is visible again before ttl is reached.

			// pendingRemove exists but new didn't, async get is still going
			// pendingRemove and new exist, need to subscribe new
			// pendingRemove new and subscribed exist, need to remove pendingRemove, and subscribe new
			// new and subscribed exist, do nothing

			pendingExpiredSegmentIds.ExceptWith(segmentIds);
			// segmentIds is the caller's set and is changed in place; after this it holds only
			// newly requested segments.
			segmentIds.ExceptWith(subscribedSegmentIds);

			// While a subscription request is in flight and nothing is added or expired, nothing
			// is sent and the result is false.
			if (KrakenApplication.Instance.remoteClient.IsSubscribing && segmentIds.Count <= 0 && pendingExpiredSegmentIds.Count <= 0) {
				return false;
			}

			// Example: subscribed {1,2,3}, pending {3}, request {2,5} leaves pending {3} and new
			// {5}, so subscribed becomes {1,2,5}.
			subscribedSegmentIds.ExceptWith(pendingExpiredSegmentIds);
			pendingExpiredSegmentIds.Clear();
			subscribedSegmentIds.UnionWith(segmentIds);

			// The whole subscribed set is sent, not just the change.
			SubscriptionManager.SetSubscribedSegements(worldId, subscribedSegmentIds, OnSetSubscribedSegmentsSuccess, OnSetSubscribedSegmentsFailure);
			didSetSubscribedSegments = true;
		}

		return didSetSubscribedSegments;
	}

	private void OnSetSubscribedSegmentsFailure(Newtonsoft.Json.Linq.JObject data, string message)
	{
		// Any earlier retry is stopped so at most one retry coroutine runs.
		StopRetrySegmentSubsctiptionsCoroutine();

		Logging.LogError("Failed to subscribe to segments: {0}", message);
		retrySegmentsSubscriptionsCoroutine = RetrySetSubscribedSegments();
		StartCoroutine(retrySegmentsSubscriptionsCoroutine);
	}

	private void OnSetSubscribedSegmentsSuccess(SubscriptionResponse response)
	{
		if (!response.success) {
			// A reply that arrives but reports failure is handled like a failed request and starts
			// a retry.
			OnSetSubscribedSegmentsFailure(null, "Internal Server Error");
		} else {
			subscriptionRetryBackoff.Reset();
		}
	}

	private void StopRetrySegmentSubsctiptionsCoroutine()
	{
		if (retrySegmentsSubscriptionsCoroutine != null) {
			StopCoroutine(retrySegmentsSubscriptionsCoroutine);
		}
	}

	private IEnumerator RetrySetSubscribedSegments()
	{
		// Waits the current backoff delay, then advances the backoff to its next delay before
		// retrying.
		yield return new WaitForSeconds(subscriptionRetryBackoff.Current);
		subscriptionRetryBackoff.MoveNext();

		// on the off-chance no subscribed segments exist, wait the proper time and subscribe them again
		if (subscribedSegmentIds.Count == 0) {
			// With nothing recorded, the relevant segments are resolved again instead of sending
			// an empty set.
			SubscribeSegments(true);
		} else {
			SubscriptionManager.SetSubscribedSegements(Singleton<RealmStore>.Instance.CurrentWorld.worldId, subscribedSegmentIds, OnSetSubscribedSegmentsSuccess, OnSetSubscribedSegmentsFailure);
		}
	}

	private void ClearSegmentSubscription()
	{
		World currentWorld = Singleton<RealmStore>.Instance.CurrentWorld;
		segmentsExpiry.Clear();
		pendingExpiredSegmentIds.Clear();
		subscribedSegmentIds.Clear();
		StopRetrySegmentSubsctiptionsCoroutine();

		// Sends an empty segment set with no callbacks, so a failure here starts no retry.
		SubscriptionManager.SetSubscribedSegements(currentWorld.worldId, subscribedSegmentIds, null, null);
	}

	private void UpdateSegmentExpiry(int segmentId)
	{
		// The expiry period comes from config and is read in seconds.
		segmentsExpiry[segmentId] = DateTime.UtcNow + TimeSpan.FromSeconds(Singleton<ConfigStore>.Instance.worldSegmentSubscriptionExpiryPeriod);
	}

	private IEnumerator ExpireSegmentSubscriptions()
	{
		HashSet<int> segmentIdsToRemove = new HashSet<int>();
		HashSet<int> segmentIdsToUpdate = new HashSet<int>();

		while (true) {
			yield return new WaitForSeconds(SEGMENT_EXPIRY_CHECK_PERIOD_SECONDS);

			segmentIdsToUpdate.Clear();
			segmentIdsToRemove.Clear();

			HashSet<int> relevantSegmentIds = WorldService.GetRelevantSegmentIds(true);
			DateTime now = DateTime.UtcNow;

			// Expired segments still relevant are renewed; expired ones no longer relevant are
			// queued for removal.
			foreach (var expiryPair in segmentsExpiry) {
				int id = expiryPair.Key;
				if (now >= expiryPair.Value) {
					if (relevantSegmentIds.Contains(id)) {
						segmentIdsToUpdate.Add(id);
					} else {
						segmentIdsToRemove.Add(id);
					}
				}
			}

			foreach (int id in segmentIdsToUpdate) {
				UpdateSegmentExpiry(id);
			}

			// avoid changing the set of objects we'll iterate over
			pendingExpiredSegmentIds.UnionWith(segmentIdsToRemove);

			// Removal happens after the loop because a Dictionary cannot be changed while it is
			// enumerated.
			foreach (int id in segmentIdsToRemove) {
				segmentsExpiry.Remove(id);
			}

			// Expired segments are passed to PollController before resubscribing; exceptions are
			// logged so the loop keeps running.
			if (pendingExpiredSegmentIds.Count > 0) {
				try {
					SingletonBehaviour<PollController>.Instance.ExpirePolledSegments(pendingExpiredSegmentIds);
					// This may send nothing, for example when the camera condition fails, leaving
					// the pending set for a later tick.
					SubscribeSegments(true);
				} catch (Exception e) {
					Logging.LogError("Failed to update subscribed segments: {0}", e);
				}
			}
		}
	}

	#endregion
	#region Subscriptions

	void OnReceiveSubscriptions(List<Subscription> subscriptions)
	{
		foreach (Subscription subscription in subscriptions) {
			// Each reply channel is subscribed silently on the remote client before the local
			// state is updated.
			KrakenApplication.Instance.remoteClient.Subscribe(subscription.channel, subscription.parameters, isSilent: true);

			if (subscription.channel == SubscriptionManager.CHANNEL_GROUP_CHAT) {
				object groupIdObj = subscription.parameters.GetValueOrNull("group_id");
				if (groupIdObj != null) {
					// The server's group id replaces whatever the local state recorded.
					subscribedGroupId = Convert.ToInt32(groupIdObj);
				}
			} else if (subscription.channel == SubscriptionManager.CHANNEL_SEGMENT) {
				object segmentIdObj = subscription.parameters.GetValueOrNull("segment_id");
				if (segmentIdObj != null) {
					int segmentId = Convert.ToInt32(segmentIdObj);
					subscribedSegmentIds.Add(segmentId);
					// Segments confirmed by the server get a fresh expiry, so the expiry loop
					// tracks them.
					UpdateSegmentExpiry(segmentId);
				}
			}
		}
	}

	void OnReceiveUnsubscriptions(List<Subscription> subscriptions)
	{
		foreach (Subscription subscription in subscriptions) {
			KrakenApplication.Instance.remoteClient.Unsubscribe(subscription.channel, subscription.parameters);

			if (subscription.channel == SubscriptionManager.CHANNEL_GROUP_CHAT) {
				object groupIdObj = subscription.parameters.GetValueOrNull("group_id");
				if (groupIdObj != null) {
					// The local group is cleared only if it matches the unsubscribed one, so a
					// reply for another group leaves it unchanged.
					if (subscribedGroupId == Convert.ToInt32(groupIdObj)) {
						subscribedGroupId = null;
					}
				}
			} else if (subscription.channel == SubscriptionManager.CHANNEL_SEGMENT) {
				object segmentIdObj = subscription.parameters.GetValueOrNull("segment_id");
				if (segmentIdObj != null) {
					int segmentId = Convert.ToInt32(segmentIdObj);
					// The segment is dropped from all three structures, so the expiry loop no
					// longer tracks it.
					subscribedSegmentIds.Remove(segmentId);
					pendingExpiredSegmentIds.Remove(segmentId);
					segmentsExpiry.Remove(segmentId);
				}
			}
		}
	}

	#endregion
}
