/*
 * Keeps one indicator on screen for each visible bookmark, ongoing combat or gathering activity,
 * moving march, and the player's city while the realm view is active. Indicators are pooled: each
 * one released is deactivated, reset and pushed onto indicatorPool, and GetReusedIndicator pops
 * from that pool before instantiating a new one. OnCameraSwitch subscribes the four update
 * handlers to RealmStore and PreferenceStore on entering realm view, runs each once to sync, and
 * unsubscribes on leaving. Update moves march indicators every frame, and UpdateIndicatorOrdering
 * keeps the city indicator drawn above the rest.
 */
using Kraken.AnimationExtentions;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using JALMELIO;
using JALMELIO.UI;
using JALMELIO.Extension;
using Observation = JALMELIO.Observation;

/// <summary>
/// Acts as the IRealmDiscoveryIndicatorParent of every indicator it spawns, giving them the padded
/// border they clamp to and the RectTransform they project into.
/// </summary>
public class RealmDiscoveryController : AbstractViewController, IRealmDiscoveryIndicatorParent {

	/// <summary>
	/// Insets from each edge of this rect inside which off-screen indicators are clamped; Awake
	/// adds the device screen insets to top and bottom.
	/// </summary>
	public float leftPadding;
	public float rightPadding;
	public float topPadding;
	public float bottomPadding;

	public RealmDiscoveryIndicatorController indicatorPrefab;

	public Sprite homeIcon;
	public Sprite[] activityIcons;
	public Sprite[] otherIcons;

	public float LeftPadding { get { return leftPadding; } }
	public float RightPadding { get { return rightPadding; } }
	public float TopPadding { get { return topPadding; } }
	public float BottomPadding { get { return bottomPadding; } }
	public Transform Transform { get { return transform; } }

	/// <summary>
	/// Released indicators, already inactive and Reset; used as a stack from the end of the list.
	/// </summary>
	readonly List<RealmDiscoveryIndicatorController> indicatorPool = new List<RealmDiscoveryIndicatorController>();

	/// <summary>
	/// The three maps hold disjoint sets of live indicators keyed by bookmark id or realm key, so
	/// each source's update can release exactly its own.
	/// </summary>
	Dictionary<int, RealmDiscoveryIndicatorController> bookmarkIndicators = new Dictionary<int, RealmDiscoveryIndicatorController>();
	Dictionary<RealmKey, RealmDiscoveryIndicatorController> activityIndicators = new Dictionary<RealmKey, RealmDiscoveryIndicatorController>();
	Dictionary<RealmKey, RealmDiscoveryIndicatorController> marchIndicators = new Dictionary<RealmKey, RealmDiscoveryIndicatorController>();

	/// <summary>
	/// Created the first time realm view is entered and kept across camera switches;
	/// UpdateIndicatorOrdering dereferences it, so it must exist before that call.
	/// </summary>
	RealmDiscoveryIndicatorController cityIndicator;

	/// <summary>
	/// Called by an indicator at the start of its OnClick, before navigation begins; it has no
	/// effect here.
	/// </summary>
	public void OnIndicatorClick() {
	}
	NavigationController _navigationController;
	/// <summary>
	/// Looked up lazily because the NavigationController singleton may not be ready when this
	/// component is created.
	/// </summary>
	NavigationController navigationController {
		get {
			if (_navigationController == null) {
				_navigationController = SingletonBehaviour<NavigationController>.Instance;
			}
			return _navigationController;
		}
	}
	/// <summary>
	/// Top padding including the screen inset, the base that UpdateTopPadding offsets from.
	/// </summary>
	float originalTopPadding;

	override protected void Awake() {
		base.Awake();
		// Done once in Awake so the insets are added only a single time to the serialized values.
		topPadding += KrakenUtility.GetSafeAreaTop();
		bottomPadding += KrakenUtility.GetSafeAreaBottom();
		originalTopPadding = topPadding;
	}

	override protected void Start() {
		base.Start();
		// From here on, every camera switch calls OnCameraSwitch to attach or detach the store
		// observers.
		navigationController.ObserveCamera(OnCameraSwitch);
	}

	/// <summary>
	/// Syncs bookmark indicators: first releases those whose bookmark no longer exists, then
	/// creates, repositions or releases one per bookmark according to its saved visibility.
	/// </summary>
	public void OnBookmarkUpdate() {
		// remove indicators of deleted bookmarks
		int[] keys = new int[bookmarkIndicators.Count];
		// Keys are copied first because removing from the dictionary while enumerating its Keys
		// would throw.
		bookmarkIndicators.Keys.CopyTo(keys, 0);
		foreach (int bookmarkId in keys) {
			if (!Singleton<RealmStore>.Instance.bookmarks.ContainsKey(bookmarkId)) {
				RealmDiscoveryIndicatorController indicator = bookmarkIndicators[bookmarkId];
				bookmarkIndicators.Remove(bookmarkId);
				indicator.gameObject.SetActive(false);
				indicator.Reset();
				indicatorPool.Add(indicator);
			}
		}
		// The visibility observer is detached while visibility is read for every bookmark and
		// attached again at the end of the method.
		PreferenceStore.Instance.bookmarkVisibility.RemoveObservation(OnBookmarkUpdate);

		bool addedSomething = false;
		foreach (Bookmark bookmark in Singleton<RealmStore>.Instance.bookmarks.Values) {
			// A visible bookmark is re-Setup on every call, even if its indicator already exists,
			// so moved bookmarks get fresh coordinates; a hidden one is released.
			bool shouldUpdate = PreferenceStore.Instance.GetBookmarkVisibility(bookmark.bookmarkId);

			RealmDiscoveryIndicatorController indicator = null;
			bookmarkIndicators.TryGetValue(bookmark.bookmarkId, out indicator);
			if (shouldUpdate) {
				if (indicator == null) {
					indicator = GetReusedIndicator();
					bookmarkIndicators[bookmark.bookmarkId] = indicator;
					addedSomething = true;
				}
				indicator.Setup(bookmark.x, bookmark.y, otherIcons[0], null);
			} else {
				if (indicator != null) {
					bookmarkIndicators.Remove(bookmark.bookmarkId);
					indicator.gameObject.SetActive(false);
					indicator.Reset();
					indicatorPool.Add(indicator);
				}
			}
		}
		PreferenceStore.Instance.bookmarkVisibility.Observe(OnBookmarkUpdate);

		// Reordering runs only when a new indicator may have been placed above the city indicator.
		if (addedSomething) UpdateIndicatorOrdering();
	}

	/// <summary>
	/// Places the city indicator with its distance label on; if the store has no user city, the
	/// indicator keeps whatever it last showed.
	/// </summary>
	private void OnUserSitesUpdate() {
		Site cityEntry = Singleton<RealmStore>.Instance.UserCitySite;
		if (cityEntry != null) {
			cityIndicator.Setup(cityEntry.x, cityEntry.y, homeIcon, cityEntry, true, false, false, 120);
		}
	}

	/// <summary>
	/// Syncs march indicators: releases those whose march is gone or now stationing, then creates
	/// one for each new moving march; existing ones are not touched here because Update repositions
	/// them each frame.
	/// </summary>
	public void OnUserMarchesUpdate() {
		bool addedMarch = false;

		// find and remove any old markers with deleted marches
		List<RealmKey> keys = new List<RealmKey>(marchIndicators.Keys);
		foreach (var key in keys) {
			March march;
			// A stationing march counts as finished here, so its indicator is released even though
			// the march is still in the store.
			if (!Singleton<RealmStore>.Instance.userMarches.TryGetValue(key, out march) || march.isStationing) {
				RealmDiscoveryIndicatorController indicator = marchIndicators[key];
				marchIndicators.Remove(key);
				indicator.gameObject.SetActive(false);
				indicator.Reset();
				indicatorPool.Add(indicator);
			}
		}

		foreach (var userMarchEntry in Singleton<RealmStore>.Instance.userMarches) {
			March userMarch = userMarchEntry.Value;
			if (userMarch.isStationing) continue;

			// create new marker with new marches
			RealmDiscoveryIndicatorController indicator = marchIndicators.GetValueOrDefault(userMarchEntry.Key);
			if (indicator == null) {
				indicator = GetReusedIndicator();
				marchIndicators[userMarchEntry.Key] = indicator;
				RealmCoordinate userMarchCoordinate = userMarch.CurrentCoordinate;
				// immediateEnterIfOnScreen makes the first enter animation skip ENTER_ANIM_DELAY,
				// so a newly sent march appears at once.
				indicator.Setup(userMarchCoordinate.x, userMarchCoordinate.y, otherIcons[4], userMarch, immediateEnterIfOnScreen: true);
				addedMarch = true;
			}
		}

		if (addedMarch) UpdateIndicatorOrdering();
	}

	/// <summary>
	/// Syncs activity indicators: releases those whose activity is missing, not started or ended,
	/// then creates one for each ongoing combat or gathering activity that lacks one.
	/// </summary>
	public void OnUserActivitiesUpdate() {
		bool addedActivity = false;

		// find and remove any old markers with ended activities
		List<RealmKey> keys = new List<RealmKey>(activityIndicators.Keys);
		foreach (var key in keys) {
			Activity activity = Singleton<RealmStore>.Instance.userActivities.GetValueOrDefault(key);
			if (activity == null || !activity.IsStarted || activity.IsEnded) {
				RealmDiscoveryIndicatorController indicator = activityIndicators[key];
				activityIndicators.Remove(key);
				indicator.gameObject.SetActive(false);
				indicator.Reset();
				indicatorPool.Add(indicator);
			}
		}

		// create new marker with new activities
		foreach (var userActivityEntry in Singleton<RealmStore>.Instance.userActivities) {
			if (!userActivityEntry.Value.IsOngoing) continue;

			RealmDiscoveryIndicatorController indicator = activityIndicators.GetValueOrDefault(userActivityEntry.Key);
			if (indicator == null) {
				Activity userActivity = userActivityEntry.Value;
				// Activities of other types get no indicator and are checked again on every
				// update.
				if (userActivity.activityType == ActivityType.COMBAT || userActivity.activityType == ActivityType.RESOURCE_GATHERING) {
					indicator = GetReusedIndicator();
					// activityIcons[0] is used for combat and activityIcons[1] for resource
					// gathering.
					Sprite iconIndex = (userActivity.activityType == ActivityType.COMBAT) ? activityIcons[0] : activityIcons[1];
					indicator.Setup(userActivity.x, userActivity.y, iconIndex, userActivity);

					activityIndicators[userActivityEntry.Key] = indicator;
					addedActivity = true;
				}
			}
		}

		if (addedActivity) UpdateIndicatorOrdering();
	}

	/// <summary>
	/// Per frame, moves every march indicator to the march's current position in tiles, read from
	/// RealmStore.marches and overridden by the live MarchController transform when one exists.
	/// </summary>
	void Update() {
		foreach (var indicator in marchIndicators) {
			var march = Singleton<RealmStore>.Instance.marches.GetValueOrDefault(indicator.Key);
			if (march == null) {
				continue;
			}
			// Positions are in world units; dividing by TILE_SIZE gives tile coordinates.
			Vector2 coord = march.CurrentPosition / RealmLayoutTileController.TILE_SIZE;
			MarchController marchController = null;
			if (SingletonBehaviour<RealmController>.Instance != null) {
				marchController = SingletonBehaviour<RealmController>.Instance.GetMarchController(indicator.Key);
				if (marchController != null) {
					coord = marchController.transform.localPosition / RealmLayoutTileController.TILE_SIZE;
				}
			}

			// Subtracting 0.5 cancels the +0.5 tile-centre offset in OnCameraViewUpdate: a
			// transform at 3.5 tiles is passed as 3.0 and projected back at 3.5. ImmediateEnter is
			// passed back in so this re-Setup does not clear a pending immediate enter.
			indicator.Value.Setup(coord.x - 0.5f, coord.y - 0.5f, otherIcons[4], march, false, indicator.Value.ImmediateEnter);
		}
	}

	/// <summary>
	/// Entering realm view activates this object, ensures the city indicator exists, subscribes all
	/// handlers and runs each once. Leaving unsubscribes them and hides this object, while the map
	/// entries stay for the next entry.
	/// </summary>
	public void OnCameraSwitch() {
		if (navigationController.inRealmView) {
			gameObject.SetActive(true);

			// create city indicator if not exist
			if (cityIndicator == null) {
				// Taken from the pool like any other indicator, but it is never returned to the
				// pool.
				cityIndicator = GetReusedIndicator();
			}

			// update previously stored indicators if any
			Singleton<RealmStore>.Instance.userSites.Observe(OnUserSitesUpdate);
			Singleton<RealmStore>.Instance.bookmarks.Observe(OnBookmarkUpdate);
			PreferenceStore.Instance.bookmarkVisibility.Observe(OnBookmarkUpdate);
			Singleton<RealmStore>.Instance.userMarches.Observe(OnUserMarchesUpdate);
			Singleton<RealmStore>.Instance.userActivities.Observe(OnUserActivitiesUpdate);
			OnBookmarkUpdate();
			OnUserSitesUpdate();
			OnUserMarchesUpdate();
			OnUserActivitiesUpdate();

			// Needed even if no handler added anything, because the city indicator may have just
			// been created.
			UpdateIndicatorOrdering();
		} else {
			// The same delegates as above must be removed, or the handlers would keep firing while
			// the realm view is hidden.
			Singleton<RealmStore>.Instance.userSites.RemoveObservation(OnUserSitesUpdate);
			Singleton<RealmStore>.Instance.bookmarks.RemoveObservation(OnBookmarkUpdate);
			PreferenceStore.Instance.bookmarkVisibility.RemoveObservation(OnBookmarkUpdate);
			Singleton<RealmStore>.Instance.userMarches.RemoveObservation(OnUserMarchesUpdate);
			Singleton<RealmStore>.Instance.userActivities.RemoveObservation(OnUserActivitiesUpdate);
			gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Pops the last pooled indicator and reactivates it, or instantiates a new one under this
	/// transform with parent set; an instantiated one is active and not yet Setup.
	/// </summary>
	RealmDiscoveryIndicatorController GetReusedIndicator() {
		RealmDiscoveryIndicatorController indicator = null;
		if (indicatorPool.Count <= 0)
		{
			// worldPositionStays false keeps the prefab's local RectTransform layout under this
			// parent.
			indicator = Instantiate(indicatorPrefab, transform, false) as RealmDiscoveryIndicatorController;
			indicator.name = "RealmIndicator";
			indicator.parent = this;
		}
		else
		{
			// Taking from the end keeps RemoveAt from shifting the list.
			int index = indicatorPool.Count - 1;
			indicator = indicatorPool[index];
			indicatorPool.RemoveAt(index);
			indicator.gameObject.SetActive(true);
		}
		return indicator;
	}

	/// <summary>
	/// Shows or hides an existing activity indicator, but only for a combat activity whose endTime
	/// is set; any other case is ignored.
	/// </summary>
	public void ToggleRealmDiscoveryActivityIndicator(RealmKey activityKey, bool active) {
		Activity activity = null;
		Singleton<RealmStore>.Instance.activities.TryGetValue(activityKey, out activity);

		RealmDiscoveryIndicatorController indicator = null;
		activityIndicators.TryGetValue(activityKey, out indicator);

		if (activity != null && indicator != null) {
			// Gathering activities and those without an endTime never respond to this toggle.
			if (activity.activityType == ActivityType.COMBAT) {
				if (activity.endTime != null) {
					if (active) {
						indicator.Show();
					} else {
						indicator.Hide();
					}
				}
			}
		}
	}

	/// <summary>
	/// Sets top padding to the stored base plus the offset, so calls do not accumulate: base 40
	/// with diff 20 gives 60 however often it is called, and diff 0 restores 40.
	/// </summary>
	public void UpdateTopPadding(float diffFromOriginal) {
		topPadding = originalTopPadding + diffFromOriginal;

		// Indicators are reprojected at once so off-screen ones follow the new top border.
		if (SingletonBehaviour<NavigationController>.Instance.inRealmView) {
			UpdateIndicatorPositions(activityIndicators.Values);
			UpdateIndicatorPositions(bookmarkIndicators.Values);
			UpdateIndicatorPositions(marchIndicators.Values);
			if (cityIndicator != null) {
				UpdateIndicatorPositions(new List<RealmDiscoveryIndicatorController>() { cityIndicator });
			}
		}
	}

	public void UpdateIndicatorPositions(IEnumerable<RealmDiscoveryIndicatorController> indicators) {
		foreach (var indicator in indicators) {
			indicator.OnCameraViewUpdate();
		}
	}

	/// <summary>
	/// Last sibling is drawn last in UI order, so the city indicator stays on top of overlapping
	/// indicators.
	/// </summary>
	public void UpdateIndicatorOrdering() {
		cityIndicator.CachedTransform.SetAsLastSibling();
	}
}
