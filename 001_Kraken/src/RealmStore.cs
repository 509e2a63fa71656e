/*
 * Keeps the client's picture of the realm map: marches, sites, activities, the player's city and
 * bookmarks, fed by server response hooks and by the full game state. Each world-state packet runs
 * inside one aggregated transaction. Marches, then activities, then sites are pruned according to
 * a clear mode and then merged through per-key timestamp checks that drop stale updates. Side
 * indexes by source site, destination site, activity site, stationing model type and map
 * coordinate are updated in step. Pausing the application clears part of this state and remembers
 * the camera's segment, so a later packet covering that segment can trigger a local prune.
 */
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using JALMELIO.UI;

public class RealmStore : KrakenBaseStore<RealmStore> {

	#region type definitions
    /// <summary>
    /// Chooses which existing keys a clear pass may remove. None removes nothing, UserAndClanRally
    /// removes only the keys of the player's objects and the kept rally objects, Local removes
    /// every key except those, and All removes every key. In every mode a key that also appears in
    /// the incoming packet is spared.
    /// </summary>
    private enum ClearObjectParam { None, UserAndClanRally, Local, All }
    #endregion

    #region pause
    private bool paused;
    /// <summary>
    /// Records whether the most recent assignment to Paused actually changed the value, so callers
    /// can tell a real transition from a repeated set.
    /// </summary>
    public bool PausedValueChanged { get; private set; }
    public bool Paused {
        get { return paused; }
        set {
            // The change flag is computed before the field is updated. Setting true twice in a row
            // fires OnPaused once and leaves PausedValueChanged false after the second set.
            PausedValueChanged = paused != value;
            if (paused != value) {
                paused = value;
                if (paused) {
                    if (OnPaused != null) OnPaused();
                }
                else {
                    if (OnResumed != null) OnResumed();
                }
            }
        }
    }
    public event Action OnPaused;
    public event Action OnResumed;
    #endregion

    #region observables

    /// <summary>
    /// Master dictionaries hold every known object of each kind by RealmKey. The user dictionaries
    /// below are subsets that receive an object when it is OwnedByMe at the moment it is added.
    /// </summary>
    public readonly ObservableDictionary<RealmKey, March> marches;
    public readonly ObservableDictionary<RealmKey, Site> sites;
    public readonly ObservableDictionary<RealmKey, Activity> activities;
    public readonly ObservableDictionary<RealmKey, March> userMarches;
    public readonly ObservableDictionary<RealmKey, Activity> userActivities;
    public readonly ObservableDictionary<RealmKey, Site> userSites;
    /// <summary>
    /// Keyed by the city's siteObjectId. OnUserCityUpdate reads the previous entry under the same
    /// id to decide which shield toast is new.
    /// </summary>
    public readonly ObservableDictionary<int, UserCity> userCities;
    public readonly ObservableDictionary<int, Bookmark> bookmarks;

    /// <summary>
    /// Each transaction groups a master dictionary with its user subset and site indexes, so
    /// observers get one batched change per commit rather than one per entry.
    /// </summary>
    private ITransactional marchTrx;
    private ITransactional siteTrx;
    private ITransactional activityTrx;

	/// <summary>
	/// Wraps the march, site and activity transactions and is itself registered in storeTrx, so a
	/// world-state update commits all three kinds together.
	/// </summary>
	private ITransactional worldStateTrx;

    /// <summary>
    /// Extra time, in server-timestamp units, that a teleporting city snapshot stays in lastSites
    /// after its state expiry. OnReceiveSites drops entries once expiry plus this value is no
    /// longer ahead of the current server time.
    /// </summary>
    private const int TELEPORT_SITE_KEEP_TIME = 5;

    /// <summary>
    /// Site-keyed indexes: the outer key is a site, the inner dictionary maps object keys to the
    /// objects at or moving from or to that site. Changes to a site's bucket are announced through
    /// NotifyKeyObservers with before and after copies.
    /// </summary>
    public readonly ObservableDictionary<RealmKey, Dictionary<RealmKey, Activity>> activitiesBySite;
    public readonly ObservableDictionary<RealmKey, Dictionary<RealmKey, March>> marchesBySource;
    public readonly ObservableDictionary<RealmKey, Dictionary<RealmKey, March>> marchesByDestination;
    /// <summary>
    /// Maps a stationing model type to activity keys and the march stationed there. It is a plain
    /// Dictionary, so it raises no notifications, and a second march for the same activity key and
    /// type overwrites the first.
    /// </summary>
    public readonly Dictionary<WorldModelType, Dictionary<RealmKey, March>> marchesByWorldModelType;

    #endregion

    #region caching server states

    /// <summary>
    /// Segment id to prune when a later packet covers it; -1 means no prune is pending. Only
    /// positive ids arm the prune in OnWorldStateUpdate.
    /// </summary>
    private int clearLocalStateSegmentId;
    /// <summary>
    /// Snapshots taken from a packet's "last" sections, kept apart from the live dictionaries so
    /// views can still show objects the server has just dropped.
    /// </summary>
    public readonly Dictionary<RealmKey, March> lastMarches;
    public readonly Dictionary<RealmKey, Site> lastSites;
    public readonly Dictionary<RealmKey, int> lastSiteExpiryTimes;
    public readonly Dictionary<RealmKey, Activity> lastActivities;
    /// <summary>
    /// Last applied timestamp per key, shared by marches, sites and activities. Adds need a
    /// timestamp at least equal to the stored one, while timestamped removals need a strictly
    /// greater one.
    /// </summary>
    private readonly Dictionary<RealmKey, int> timestamps;
    /// <summary>
    /// Timestamps of the merged snapshots in the last* dictionaries. A missing entry counts as -1,
    /// so a first snapshot with timestamp 0 is still accepted.
    /// </summary>
    private readonly Dictionary<RealmKey, int> lastObjectTimestamps;

    #endregion

    #region sites

    private static int SITES_PER_NODE = 8;
    /// <summary>
    /// Spatial index used by GetSiteAt and the range queries. It starts with an empty rectangle and
    /// receives real bounds in OnGameStateUpdate before any game-state sites are inserted.
    /// </summary>
    private readonly QuadTree<Site> sitesByCoordinate;

    #endregion

    #region activities

    /// <summary>
    /// Bounds for the random offset of an activity's marker: x spans plus or minus 0.4 tile widths,
    /// and y spans -2.24 to -1.76.
    /// </summary>
    public static readonly Vector2 ACTIVITY_POSITION_MIN = new Vector2(-0.4f * RealmLayoutTileController.TILE_SIZE, -2.24f);
    public static readonly Vector2 ACTIVITY_POSITION_MAX = new Vector2(0.4f * RealmLayoutTileController.TILE_SIZE, -1.76f);
    /// <summary>
    /// One offset per activity key, chosen the first time the activity is seen and removed with the
    /// activity.
    /// </summary>
    public readonly Dictionary<RealmKey, Vector2> activityPositions;

    #endregion

    #region worlds

    private Dictionary<int, World> worlds;
    public Dictionary<int, RealmMap> realmMaps;
    public int currentWorldId;
    /// <summary>
    /// Both accessors use the Dictionary indexer, so they throw KeyNotFoundException until a world
    /// with currentWorldId is stored, and for the map until OnScreenStarted has loaded it.
    /// </summary>
    public World CurrentWorld { get { return worlds[currentWorldId]; } }
    public RealmMap currentWorldMap { get { return realmMaps[currentWorldId]; } }
    #endregion

    #region user city
    /// <summary>
    /// Returns whichever value the dictionary enumerates first, or null when none has arrived. It
    /// assumes the dictionary holds only the player's own city.
    /// </summary>
    public UserCity UserCity {
        get {
            foreach (UserCity userCity in userCities.Values) {
                return userCity;
            }
            return null;
        }
    }
    public Site UserCitySite {
        get {
            UserCity userCity = this.UserCity;
            if (userCity != null) {
                // Looks the city up in sites through a key built from the user-city site type and
                // the city's siteObjectId, so the result is null until that site has arrived in a
                // world-state packet.
                return sites.GetValueOrDefault(RealmObject.GetObjectKey((int)SiteType.USER_CITY, userCity.siteObjectId));
            }
            return null;
        }
    }
    #endregion

    public PveInstance tutorialPve;
    public March tutorialOffensiveMarch;

    /// <summary>
    /// Builds the caches, the observable dictionaries and their transactions, then registers the
    /// network hooks and the pause listener. The hooks are added last, so every dictionary exists
    /// before any response is handled.
    /// </summary>
    public RealmStore() {
        // reset caches for last state from the server
        this.clearLocalStateSegmentId = -1;
        this.lastMarches = new Dictionary<RealmKey, March>();
        this.lastSites = new Dictionary<RealmKey, Site>();
        this.lastSiteExpiryTimes = new Dictionary<RealmKey, int>();
        this.lastActivities = new Dictionary<RealmKey, Activity>();
        this.timestamps = new Dictionary<RealmKey, int>();
        this.lastObjectTimestamps = new Dictionary<RealmKey, int>();

        // sites by coordinate
        this.sitesByCoordinate = new QuadTree<Site>(
            SITES_PER_NODE,
            Rect.MinMaxRect(0, 0, 0, 0)
        );

        // worlds
        this.activityPositions = new Dictionary<RealmKey, Vector2>();
        this.worlds = new Dictionary<int, World>();
        this.realmMaps = new Dictionary<int, RealmMap>();

        // observables
        storeTrx.Add(userCities = new ObservableDictionary<int, UserCity>());
        storeTrx.Add(bookmarks = new ObservableDictionary<int, Bookmark>());

        marches = new ObservableDictionary<RealmKey, March>();
        sites = new ObservableDictionary<RealmKey, Site>();
        activities = new ObservableDictionary<RealmKey, Activity>();

        userMarches = new ObservableDictionary<RealmKey, March>();
        userActivities = new ObservableDictionary<RealmKey, Activity>();
        userSites = new ObservableDictionary<RealmKey, Site>();

        activitiesBySite = new ObservableDictionary<RealmKey, Dictionary<RealmKey, Activity>>();
        marchesBySource = new ObservableDictionary<RealmKey, Dictionary<RealmKey, March>>();
        marchesByDestination = new ObservableDictionary<RealmKey, Dictionary<RealmKey, March>>();
        marchesByWorldModelType = new Dictionary<WorldModelType, Dictionary<RealmKey, March>>();

        // The march transaction covers marchesBySource and marchesByDestination but not
        // marchesByWorldModelType, which is a plain dictionary.
        marchTrx = new AggregatedTransactional(
            marches,
            userMarches,
            marchesBySource,
            marchesByDestination
        );
        siteTrx = new AggregatedTransactional(
            sites,
            userSites
        );
        activityTrx = new AggregatedTransactional(
            activities,
            userActivities,
            activitiesBySite
        );

        // Nesting the three per-kind transactions lets OnWorldStateUpdate open them all at once.
        // The per-kind Begin calls inside then join that outer transaction.
        storeTrx.Add(
            worldStateTrx = new AggregatedTransactional(
                marchTrx,
                siteTrx,
                activityTrx
            )
        );

        // hooks
        RemoteClient remoteClient = KrakenApplication.Instance.remoteClient;

        // Each hook names a response key, the owning store and a handler. The world_state hook
        // goes to the single-argument overload, which decides on a local prune.
        remoteClient.AddResponseHook<UserCity>(
            "user_city",
            this,
            OnUserCityUpdate
        );
        remoteClient.AddResponseHook<WorldStatePacket>(
            "world_state",
            this,
            OnWorldStateUpdate
        );
        remoteClient.AddResponseHook<Dictionary<int, Bookmark>>(
            "bookmarks",
            this,
            OnReceiveBookmarks
        );

        // Application pause is routed to OnApplicationPaused, which sets Paused and clears world
        // objects.
        KrakenApplication.Instance.OnApplicationPaused += OnApplicationPaused;
    }

    #region toasts
    public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast) {
        // Toasts enqueued by this store pass this method as their click callback.
        Singleton<NoticeStore>.Instance.OnToastClick(toast); // just delegate to the NoticeStore
    }
    #endregion

    /// <summary>
    /// Only the snapshot dictionaries are emptied; lastObjectTimestamps is kept, so a later
    /// snapshot whose timestamp is not greater than the remembered one is still ignored.
    /// </summary>
    public void ClearLastObjects() {
        this.lastMarches.Clear();
        this.lastSites.Clear();
        this.lastSiteExpiryTimes.Clear();
        this.lastActivities.Clear();
    }

	#region observables
	/// <summary>
	/// Applies a march update if it is not older than the last one stored for its key. It removes
	/// the march from the indexes it sat in before, adds it to the indexes for its new source,
	/// destination and stationing, stores it, and may raise a toast.
	/// </summary>
	private void AddMarch(March march) {
        RealmKey key = march.key;
        // An unknown key counts as timestamp 0, so any first update passes.
        int timestamp = timestamps.GetValueOrDefault(key, 0);

        // Equal timestamps are accepted. A repeat of update 10 after update 10 is applied again,
        // while an update 9 after 10 is dropped.
        if (march.timestamp >= timestamp) {
            RealmKey sourceKey = march.SourceSiteKey;
            RealmKey destinationKey = march.DestinationSiteKey;
            RealmKey activityKey = march.ActivityObjectKey;

            March oldMarch = marches.GetValueOrDefault(key);

            if (oldMarch != null) {
                RealmKey oldSourceKey = oldMarch.SourceSiteKey;
                if (oldSourceKey != null) {
                    // Notification is skipped when the source key is unchanged, because the
                    // AddSiteIndexedObject call below notifies that same bucket. Observers
                    // therefore hear once about a march that stays on the same site.
                    RemoveSiteIndexedObject(key, oldSourceKey, marchesBySource, oldSourceKey != sourceKey);
                }

                RealmKey oldDestinationKey = oldMarch.DestinationSiteKey;
                if (oldDestinationKey != null) {
                    RemoveSiteIndexedObject(key, oldDestinationKey, marchesByDestination, oldDestinationKey != destinationKey);
                }

                RealmKey oldActivityKey = oldMarch.ActivityObjectKey;
                // The stationing index is keyed by activity key and model type, so the old entry
                // is removed with the old march's own type before the new one is added.
                if (oldMarch.stationingModelType.HasValue && oldActivityKey != null) {
                    RemoveWorldModelTypeIndexedMarch(oldActivityKey, oldMarch.stationingModelType.Value);
                }
            }

            if (sourceKey != null) {
                AddSiteIndexedObject(key, march, sourceKey, marchesBySource);
            }
            if (destinationKey != null) {
                AddSiteIndexedObject(key, march, destinationKey, marchesByDestination);
            }
            if (march.stationingModelType.HasValue && activityKey != null) {
                AddWorldModelTypeIndexedMarch(activityKey, march);
            }

            // The master dictionary is written after the indexes. userMarches only gains entries
            // here; it loses them in RemoveMarch.
            marches[key] = march;

            if (march.OwnedByMe) {
                userMarches[key] = march;
            }

            timestamps[key] = march.timestamp;

            // Toasts are raised only after the game has loaded and only for a march that is not
            // returning, so the initial state dump and marches heading home produce none.
            if (gameLoaded && !march.returning) {
                // Only marches owned by other players count, and only defensive, scouting,
                // rally-join and gathering marches.
                if (!march.OwnedByMe && (march.marchType == MarchType.USER_DEFENSIVE || march.marchType == MarchType.USER_SCOUTING || march.marchType == MarchType.USER_RALLY_JOIN || march.marchType == MarchType.USER_GATHERING)) {
                    ToastType toast = ToastType.Generic;
                    object[] arguments = null;
                    // The player's activities are scanned first, then the player's sites. Once
                    // both a toast type and its arguments are chosen, the remaining entries are
                    // skipped.
                    foreach (Activity activity in userActivities.Values) {
                        if (toast != ToastType.Generic && arguments != null) {
                            break;
                        }

                        // A newly seen scout, not from the player's clan, that targets the tile of
                        // one of the player's gathering activities.
                        if (march.marchType == MarchType.USER_SCOUTING && !march.OwnedByMyClan
                            && oldMarch == null && activity.activityType == ActivityType.RESOURCE_GATHERING
                            && march.destinationX == activity.x && march.destinationY == activity.y) {
                            if (activity.IsStarted && !activity.IsActivityObjectEnded) {
                                toast = ToastType.IncomingScoutOnRewardNode;
                            }
                            // The arguments are set even when the activity has not started or has
                            // ended. In that case the toast stays Generic, the loop keeps
                            // searching, and no toast is shown unless a later match sets a type.
                            arguments = new object[] { march.ownerUsername };
                        }
                        else if (march.marchType == MarchType.USER_RALLY_JOIN
                            && oldMarch == null && activity.activityType == ActivityType.OFFENSIVE_REINFORCE
                            && march.targetActivityId != null && march.targetActivityId == activity.objectId) {
                            toast = ToastType.IncomingOffensiveReinforcements;
                            arguments = new object[] { Convert.ToInt32(march.size.GetValueOrDefault()), march.ownerUsername };
                        }
                        else if (march.marchType == MarchType.USER_GATHERING && !march.OwnedByMyClan 
                            && (oldMarch == null || oldMarch.isArriving)
                            && march.inActivity && activity.activityType == ActivityType.RESOURCE_GATHERING && march.destinationX == activity.x && march.destinationY == activity.y && !activity.IsStarted) {
                            toast = ToastType.RewardNodeIntercepted;
                            arguments = new object[] { march.ownerUsername, activity.x, activity.y };
                        }
                    }

                    foreach (Site site in userSites.Values) {
                        if (toast != ToastType.Generic && arguments != null) {
                            break;
                        }

                        // Defensive reinforcement aimed at one of the player's sites: the march's
                        // target id is compared with the site's objectId.
                        if (march.marchType == MarchType.USER_DEFENSIVE && oldMarch == null && march.targetActivityId != null && march.targetActivityId == site.objectId) {
                            toast = ToastType.IncomingDefensiveReinforcements;
                            arguments = new object[] { Convert.ToInt32(march.size.GetValueOrDefault()), march.ownerUsername };
                        }
                        else if (march.marchType == MarchType.USER_SCOUTING && !march.OwnedByMyClan
                            && oldMarch == null
                            && march.destinationX == site.x && march.destinationY == site.y) {
                            // A scout from outside the clan heading for the coordinates of one of
                            // the player's sites.
                            toast = ToastType.IncomingScout;
                            arguments = new object[] { march.ownerUsername };
                        }
                    }

                    if (toast != ToastType.Generic && arguments != null) {
                        // The march travels with the toast as data, so the click handler receives
                        // the march that triggered it.
                        ToastOverlayController<ToastType>.ToastNotification notification = new ToastOverlayController<ToastType>.ToastNotification(toast, OnToastClick);
                        notification.arguments = arguments;
                        notification.data = march;
                        EnqueueToast(notification);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Removes a march and its index entries. With a timestamp, the removal applies only if it is
    /// strictly newer than the stored one. Passing null forces the removal and leaves the stored
    /// timestamp untouched.
    /// </summary>
    private void RemoveMarch(RealmKey key, int? timestamp) {
        int oldTimestamp = timestamps.GetValueOrDefault(key, 0);

        // With stored timestamp 10, a removal stamped 10 is ignored and one stamped 11 is applied.
        // Null always applies.
        if (timestamp == null || (timestamp != null && timestamp > oldTimestamp)) {
            March oldMarch = marches.GetValueOrDefault(key);
            if (oldMarch != null) {
                RealmKey oldSourceKey = oldMarch.SourceSiteKey;
                if (oldSourceKey != null) {
                    // Removals always notify, because no add follows for the same bucket. Empty
                    // buckets remain in the index.
                    RemoveSiteIndexedObject(key, oldSourceKey, marchesBySource, true);
                }

                RealmKey oldDestinationKey = oldMarch.DestinationSiteKey;
                if (oldDestinationKey != null) {
                    RemoveSiteIndexedObject(key, oldDestinationKey, marchesByDestination, true);
                }

                RealmKey oldActivityKey = oldMarch.ActivityObjectKey;
                if (oldMarch.stationingModelType.HasValue && oldActivityKey != null) {
                    RemoveWorldModelTypeIndexedMarch(oldActivityKey, oldMarch.stationingModelType.Value);
                }

                marches.Remove(key);
                userMarches.Remove(key);
            }
            // A forced removal records no timestamp. The clear passes delete the key's timestamps
            // themselves, so a later re-add of the key is treated as new.
            if (timestamp != null) {
                timestamps[key] = timestamp.Value;
            }
        }
    }

    /// <summary>
    /// Chooses the timer that drives a march's countdown. The order of checks sets the priority:
    /// static offensive marches in an activity use the combat timer, gathering marches in an
    /// activity use the gathering timer, delayed marches use the delay timer, and other types use
    /// the march-type table. Returns null when none applies.
    /// </summary>
    public AbstractTimerTracker GetMarchTracker(March march, bool forceGetDelayed, out bool marchDelayed) {
        System.DateTime now = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
        // The && terms group before ||, so forceGetDelayed alone sets marchDelayed. Otherwise the
        // march must be a delayed rally initiator that is neither returning nor already marching.
        marchDelayed = march.isRallyInitiator && march.delayed && !march.returning && !march.startedMarching || forceGetDelayed;

        AbstractTimerTracker tracker = null;
        // These two branches key the tracker by stationingObjectId and read its Value, so they
        // expect that id to be set whenever inActivity is true.
        if (march.marchType == MarchType.USER_OFFENSIVE_STATIC && march.inActivity) {
            tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.REALM_ACTIVITY_COMBAT, march.stationingObjectId.Value);
        }
        else if (march.marchType == MarchType.USER_GATHERING && march.inActivity) {
            tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.REALM_ACTIVITY_RESOURCE_GATHERING, march.stationingObjectId.Value);
        }
        else if (marchDelayed) {
            tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.REALM_MARCH_DELAY, march.objectId);
        }
        else if (TimerTrackingController.marchToTimer.ContainsKey(march.marchType)) {
            tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerTrackingController.marchToTimer[march.marchType], march.objectId);
        }

        return tracker;
    }

    /// <summary>
    /// Applies a site update if it is not older than the stored one, keeps the coordinate index in
    /// step, and caches teleporting player cities in lastSites.
    /// </summary>
    private void AddSite(Site site) {
        RealmKey key = site.key;
        int timestamp = timestamps.GetValueOrDefault(key, 0);

        if (site.timestamp >= timestamp) {
            Site oldSite = sites.GetValueOrDefault(key);
            if (oldSite != null) {
                // The old instance is removed from the quad tree before the new one is inserted,
                // so a site that has moved is not found at its previous tile.
                sitesByCoordinate.Remove(oldSite);
            }

            if (site.OwnedByMe) {
                userSites[key] = site;
            }
            sitesByCoordinate.Insert(site);

            sites[key] = site;

            // add to last site
            if (site.siteType == SiteType.USER_CITY  
                && site.state == (int)SiteState.TELEPORT && site.stateExpiryTime != null && site.stateExpiryTime >= Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp) {
                lastSites[key] = site;
                lastSiteExpiryTimes[key] = site.stateExpiryTime.Value;
            }

            timestamps[key] = site.timestamp;
        }
    }
    /// <summary>
    /// Removes a site from sites, userSites and the quad tree under the same timestamp rule as
    /// RemoveMarch.
    /// </summary>
    private void RemoveSite(RealmKey key, int? timestamp) {

        if (key.First == 100 && key.Second == UserStore.Instance.gameUser.userId) {
            Debug.LogError("Removing user city");
        }

        int oldTimestamp = timestamps.GetValueOrDefault(key, 0);

        if (timestamp == null || (timestamp != null && timestamp > oldTimestamp)) {
            Site oldSite = sites.GetValueOrDefault(key);
            // The key is removed from sites even when no site was stored. The other structures are
            // touched only when a previous instance exists.
            sites.Remove(key);

            if (oldSite != null) {
                if (oldSite.OwnedByMe) {
                    userSites.Remove(key);
                }
                sitesByCoordinate.Remove(oldSite);
            }

            if (timestamp != null) {
                timestamps[key] = timestamp.Value;
            }
        }
    }

    /// <summary>
    /// Applies an activity update if it is not older than the stored one. It derives a progress
    /// value, assigns a map offset the first time the key is seen, files the activity under its
    /// site, and stores it.
    /// </summary>
    private void AddActivity(Activity activity) {
        RealmKey key = activity.key;
        int timestamp = timestamps.GetValueOrDefault(key, 0);

        if (activity.timestamp >= timestamp) {
            // Progress is written onto the incoming object. When it is neither scheduled nor
            // ongoing, the value it arrived with is kept.
            if (activity.IsScheduled) {
                activity.activityProgress = ActivityProgression.SCHEDULED;
            }
            else if (activity.IsOngoing) {
                activity.activityProgress = ActivityProgression.IN_PROGRESS;
            }

            Activity oldActivity = activities.GetValueOrDefault(key);

            // The offset is seeded from the ids so every client places the same activity at the
            // same spot. For objectId 7 and objectType 3 the seed is 7 % 3 + 7 = 8.
            if (oldActivity == null) {
                // position (needs to be deterministic given an activity)
                UnityEngine.Random.InitState(activity.objectId % activity.objectType + activity.objectId);
                activityPositions[key] = new Vector2(
                    UnityEngine.Random.Range(ACTIVITY_POSITION_MIN.x, ACTIVITY_POSITION_MAX.x),
                    UnityEngine.Random.Range(ACTIVITY_POSITION_MIN.y, ACTIVITY_POSITION_MAX.y)
                );
                // Reseeding from the clock afterwards keeps later UnityEngine.Random callers from
                // receiving the fixed sequence.
                UnityEngine.Random.InitState((int)DateTime.Now.Ticks);
            }
            RealmKey siteKey = activity.siteKey;
            // The activity is added to the bucket of its current siteKey without being taken out
            // of a previous site's bucket first.
            AddSiteIndexedObject(key, activity, siteKey, activitiesBySite);

            if (activity.OwnedByMe) {
                userActivities[key] = activity;
            }
            activities[key] = activity;

            timestamps[key] = activity.timestamp;
        }
    }
    /// <summary>
    /// Removes an activity, its site-index entry, its user entry and its map offset, under the same
    /// timestamp rule as RemoveMarch.
    /// </summary>
    private void RemoveActivity(RealmKey key, int? timestamp) {
        int oldTimestamp = timestamps.GetValueOrDefault(key, 0);

        if (timestamp == null || (timestamp != null && timestamp > oldTimestamp)) {
            Activity oldActivity = activities.GetValueOrDefault(key);
            if (oldActivity != null) {
                RealmKey siteKey = oldActivity.siteKey;
                RemoveSiteIndexedObject(key, siteKey, activitiesBySite, true);

                if (oldActivity.OwnedByMe) {
                    userActivities.Remove(key);
                }
                activities.Remove(key);
                activityPositions.Remove(key);
            }

            if (timestamp != null) {
                timestamps[key] = timestamp.Value;
            }
        }
    }
    #endregion

    #region external actions
    /// <summary>
    /// When the application is paused, the store marks itself paused and clears objects. In realm
    /// view only the player's and the kept rally objects are cleared, and the camera's segment is
    /// remembered. Elsewhere everything is cleared.
    /// </summary>
    private void OnApplicationPaused() {
        Paused = true;

        if (SingletonBehaviour<NavigationController>.Instance != null && SingletonBehaviour<NavigationController>.Instance.inRealmView) {
            ClearWorldObjects(ClearObjectParam.UserAndClanRally, false);

            RealmCoordinate center = SingletonBehaviour<NavigationController>.Instance.realmCameraController.currentCenter;
            // The remembered segment arms the Local prune that OnWorldStateUpdate performs once a
            // packet containing that segment arrives.
            clearLocalStateSegmentId = this.CurrentWorld.GetSegmentId(center.x, center.y, false);
        }
        else {
            ClearWorldObjects(ClearObjectParam.All, false);
        }
    }
    #endregion

    #region network responses
    /// <summary>
    /// Applies a full game state in dependency order. Quad tree bounds come first, then the world,
    /// which CurrentWorld needs for the segment lookup, then the user city, the world state and
    /// finally the bookmarks.
    /// </summary>
    public void OnGameStateUpdate(GameState gameState) {
        if (gameState.world != null) {
            // Bounds are inclusive tile indices: a 1000 by 800 world gives a rectangle from 0,0 to
            // 999,799.
            sitesByCoordinate.SetBounds(Rect.MinMaxRect(0, 0, gameState.world.width - 1, gameState.world.height - 1));
        }
        OnWorldUpdate(gameState.world);
        OnUserCityUpdate(gameState.userCity);
        if (SingletonBehaviour<NavigationController>.Instance != null && SingletonBehaviour<NavigationController>.Instance.inRealmView) {
            // In realm view the full state replaces only the player's and rally objects, and a
            // Local prune is armed for the visible segment, as on pause. Elsewhere the full state
            // replaces every object.
            OnWorldStateUpdate(gameState.worldState, ClearObjectParam.UserAndClanRally, false);

            RealmCoordinate center = SingletonBehaviour<NavigationController>.Instance.realmCameraController.currentCenter;
            clearLocalStateSegmentId = this.CurrentWorld.GetSegmentId(center.x, center.y, false);
        }
        else {
            OnWorldStateUpdate(gameState.worldState, ClearObjectParam.All, false);
        }
        OnReceiveBookmarks(gameState.bookmarks);
    }

    /// <summary>
    /// A world update adds or replaces that world by id and makes it current.
    /// </summary>
    private void OnWorldUpdate(World world) {
        if(world == null) {
            return;
        }

        worlds[world.worldId] = world;
        currentWorldId = world.worldId;
    }

    /// <summary>
    /// Loads a map layout asset for every known world when the realm screen starts, which is what
    /// makes currentWorldMap usable afterwards.
    /// </summary>
    public override void OnScreenStarted(BaseScreenController screen) {
        base.OnScreenStarted(screen);

        if(screen is KrakenScreenController) {
            foreach (KeyValuePair<int, World> pair in worlds) {
                realmMaps[pair.Key] = AssetStore.Instance.GetAsset<RealmMap>(this, AssetChannel.MapLayout, pair.Value.meta.filename);
            }
        }
    }

    /// <summary>
    /// Handler for pushed world_state packets. It picks the Local clear mode once, for the first
    /// packet containing the remembered segment, and disarms it so later packets merge without
    /// pruning.
    /// </summary>
    private void OnWorldStateUpdate(WorldStatePacket packet) {
        ClearObjectParam clearLocal = ClearObjectParam.None;
        if (clearLocalStateSegmentId > 0 && packet.segments != null && packet.segments.ContainsKey(clearLocalStateSegmentId)) {
            clearLocal = ClearObjectParam.Local;
            clearLocalStateSegmentId = -1;
        }
        OnWorldStateUpdate(packet, clearLocal, false);
    }

    /// <summary>
    /// Applies marches, then activities, then sites inside worldStateTrx, then clears Paused.
    /// Paused = false fires OnResumed only when the store was paused, so the first packet after a
    /// pause signals the resume.
    /// </summary>
    private void OnWorldStateUpdate(WorldStatePacket packet, ClearObjectParam clearObjects, bool fake) {
        if (packet == null) {
            return;
        }
        // BeginTransaction reports whether this call opened the transaction. Only the opener
        // commits, so nested calls inside an already open transaction leave the commit to their
        // caller.
        bool trx = worldStateTrx.BeginTransaction();

        OnReceiveMarches(packet.marches, packet.lastMarches, clearObjects);
        OnReceiveActivities(packet.activities, packet.lastActivities, clearObjects);
        OnReceiveSites(packet.sites, packet.lastSites, clearObjects);

        if (trx) {
            worldStateTrx.CommitTransaction(fake);
        }

        Paused = false;
    }

    /// <summary>
    /// Runs the three clear passes with no received keys, so every key chosen by the clear mode is
    /// removed. The player's own city is the exception: ClearSites always keeps it.
    /// </summary>
    private void ClearWorldObjects(ClearObjectParam clearObjects, bool fake) {
        bool trx = worldStateTrx.BeginTransaction();

        ClearMarches(null, clearObjects);
        ClearSites(null, clearObjects);
        ClearActivities(null, clearObjects);

        if (trx) {
            worldStateTrx.CommitTransaction(fake);
        }
    }

    /// <summary>
    /// Raises a toast when the city enters a shield state that the previous update did not flag,
    /// then stores the new city. Only the first matching state in the chain counts, from prevention
    /// running down to expiry warning.
    /// </summary>
    public void OnUserCityUpdate(UserCity newUserCity) {
        if (newUserCity == null) {
            return;
        }

        if (gameLoaded) {
            // handle shield prevention notices
            UserCity oldUserCity = userCities[newUserCity.siteObjectId];
            // The remaining shield time is formatted into the expiring-soon and expiry-warning
            // toasts.
            TimeSpan timeRemaining = newUserCity.timeToShieldExpiry();
            if (newUserCity.shieldPreventionGoingOn) {
                if (!oldUserCity.wasShieldPreventionGoingOnOnLastUpdate) {
                    ToastOverlayController<ToastType>.ToastNotification notification = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ShieldPreventionStarted, OnToastClick);
                    notification.data = newUserCity;
                    EnqueueToast(notification);
                }
            }
            else if (newUserCity.shieldPreventionExpired) {
                if (!oldUserCity.wasShieldPreventionExpiredOnLastUpdate) {
                    ToastOverlayController<ToastType>.ToastNotification notification = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ShieldPreventionExpired, OnToastClick);
                    notification.data = newUserCity;
                    EnqueueToast(notification);
                }
            }
            else if (newUserCity.shieldExpired) {
                if (!oldUserCity.wasShieldExpiredOnLastUpdate) {
                    ToastOverlayController<ToastType>.ToastNotification notification = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ShieldExpired, OnToastClick);
                    notification.data = newUserCity;
                    EnqueueToast(notification);
                }
            }
            else if (newUserCity.shieldExpiringSoon) {
                if (!oldUserCity.wasShieldExpiringSoonOnLastUpdate) {
                    ToastOverlayController<ToastType>.ToastNotification notification = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ShieldExpiring, OnToastClick);
                    notification.arguments = new object[] { KrakenUtility.FormatAbbreviatedTimeSpan(timeRemaining, true, 0) };
                    notification.data = newUserCity;
                    EnqueueToast(notification);
                }
            }
            else if (newUserCity.shieldExpiryWarning) {
                if (!oldUserCity.wasShieldExpiryWarningOnLastUpdate) {
                    ToastOverlayController<ToastType>.ToastNotification notification = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ShieldExpiryWarning, OnToastClick);
                    notification.arguments = new object[] { KrakenUtility.FormatAbbreviatedTimeSpan(timeRemaining, true, 0) };
                    notification.data = newUserCity;
                    EnqueueToast(notification);
                }
            }
        }
        
        // Stored last, so the comparisons above see the previous update's flags.
        userCities[newUserCity.siteObjectId] = newUserCity;
    }

    /// <summary>
    /// Turns the packet's string keys into RealmKeys for membership tests. Duplicate strings
    /// collapse into one key.
    /// </summary>
    private HashSet<RealmKey> GetRemoteObjectKeys(ICollection<string> remoteObjectKeys) {
        HashSet<RealmKey> remoteKeys = new HashSet<RealmKey>();
        foreach (string objectKey in remoteObjectKeys) {
            remoteKeys.Add(RealmObject.GetObjectKey(objectKey));
        }
        return remoteKeys;
    }
    /// <summary>
    /// Builds the list of existing keys that a clear pass may remove, according to the clear mode.
    /// Copies are returned, so callers can remove from the dictionaries while iterating.
    /// </summary>
    private List<RealmKey> GetLocalObjectKeys(ICollection<RealmKey> allObjectKeys, ICollection<RealmKey> userAndClanRallyObjectKeys, ClearObjectParam clearObjectParam) {
        List<RealmKey> localKeys = null;
        if (clearObjectParam == ClearObjectParam.UserAndClanRally) {
            localKeys = new List<RealmKey>(userAndClanRallyObjectKeys);
        }
        else if (clearObjectParam == ClearObjectParam.All) {
            localKeys = new List<RealmKey>(allObjectKeys);
        }
        else {
            // Local mode keeps everything outside the kept set. With all keys A, B, C and kept B,
            // the result is A, C. The capacity is clamped at zero because the kept set may hold
            // keys that are absent from the full set.
            localKeys = new List<RealmKey>(Math.Max(0, allObjectKeys.Count - userAndClanRallyObjectKeys.Count));
            foreach (RealmKey objectKey in allObjectKeys) {
                if (userAndClanRallyObjectKeys.Contains(objectKey)) {
                    continue;
                }
                localKeys.Add(objectKey);
            }
        }
        return localKeys;
    }

    /// <summary>
    /// Removes marches chosen by the clear mode that are not in the received packet. The kept set
    /// starts with the player's marches and grows with marches tied to rally combat activities.
    /// </summary>
    private void ClearMarches(Dictionary<string, March> marches, ClearObjectParam clearObjects) {
        bool trx = marchTrx.BeginTransaction();

        if (clearObjects != ClearObjectParam.None) {
            // generate the received objects key set
            HashSet<RealmKey> receivedKeys = null;
            if (marches != null) {
                receivedKeys = GetRemoteObjectKeys(marches.Keys);
            }

            // Built before any removal, while marchesByDestination still reflects the current
            // state.
            HashSet<RealmKey> userAndClanRallyMarchKeys = new HashSet<RealmKey>(userMarches.Keys);
            foreach (KeyValuePair<RealmKey, Activity> kvp in activities) {
                RealmKey activityKey = kvp.Key;
                Activity activity = kvp.Value;
                
                if(activity.IsRallyCombatActivity) {
                    Dictionary<RealmKey, March> marchesToSite = null;
                    // keep all joining marches to newly received activities
                    if (marchesByDestination.TryGetValue(activity.siteKey, out marchesToSite)) {
                        foreach (March march in marchesToSite.Values) {
                            if (march.marchType == MarchType.USER_OFFENSIVE_STATIC && march.targetActivityId == activity.objectId && march.ownerUserId == activity.ownerUserId) {
                                userAndClanRallyMarchKeys.Add(march.key);
                                break;
                            }
                        }
                    }

                    // For a clan rally, rally-join marches heading to the owner's city with this
                    // activity as their target are also kept.
                    if (activity.OwnedByMyClan) {
                        // keep all reinforcing marches targeting this activity
                        RealmKey userSiteKey = RealmObject.GetObjectKey((int)SiteType.USER_CITY, activity.ownerUserId.Value);
                        marchesToSite = null;
                        if (marchesByDestination.TryGetValue(userSiteKey, out marchesToSite)) {
                            foreach (March march in marchesToSite.Values) {
                                if (march.marchType == MarchType.USER_RALLY_JOIN && march.targetActivityId == activity.objectId) {
                                    userAndClanRallyMarchKeys.Add(march.key);
                                }
                            }
                        }
                    }
                    else if (Singleton<GroupStore>.Instance.groupId != null) {
                        // keep all defensive marches targeting this activity
                        marchesToSite = null;
                        // When the rally is not the clan's but the player belongs to a group,
                        // every defensive march to the activity's site is kept.
                        if (marchesByDestination.TryGetValue(activity.siteKey, out marchesToSite)) {
                            foreach (March march in marchesToSite.Values) {
                                if (march.marchType == MarchType.USER_DEFENSIVE) {
                                    userAndClanRallyMarchKeys.Add(march.key);
                                }
                            }
                        }
                    }
                }
            }

            List<RealmKey> localKeys = GetLocalObjectKeys(this.marches.Keys, userAndClanRallyMarchKeys, clearObjects);

            // determine what to remove
            foreach (RealmKey key in localKeys) {
                // A null packet removes every listed key. Dropping both timestamp entries lets a
                // re-sent march or snapshot be accepted whatever its timestamp.
                if (receivedKeys == null || !receivedKeys.Contains(key)) {
                    RemoveMarch(key, null);
                    timestamps.Remove(key);
                    lastObjectTimestamps.Remove(key);
                }
            }
        }

        if(trx) {
            marchTrx.CommitTransaction();
        }
    }
    private void OnReceiveMarch(March march) {
        if (march == null) {
            return;
        }
        AddMarch(march);
    }
    /// <summary>
    /// Prunes by clear mode, drops snapshots for marches that are live again, merges newer
    /// snapshots, then applies the deltas. A null value in the packet means removal.
    /// </summary>
    private void OnReceiveMarches(Dictionary<string, March> marches, Dictionary<string, March> lastMarches, ClearObjectParam clearObjects) {
        bool trx = marchTrx.BeginTransaction();

        ClearMarches(marches, clearObjects);

        // add to existing lists
        foreach(KeyValuePair<string, March> pair in marches) {
            // A march present in the live section no longer needs its last-known snapshot.
            RealmKey objKey = RealmObject.GetObjectKey(pair.Key, pair.Value);
            // remove corresponding last object
            this.lastMarches.Remove(objKey);
        }
        // Snapshots replace the stored copy only when strictly newer than the remembered snapshot
        // timestamp.
        if(lastMarches != null) {
            bool updated = false;
            foreach (KeyValuePair<string, March> pair in lastMarches) {
                RealmKey objKey = RealmObject.GetObjectKey(pair.Key, pair.Value);

                int oldTimestamp = lastObjectTimestamps.GetValueOrDefault(objKey, -1);
                if (pair.Value.timestamp > oldTimestamp) {
                    this.lastMarches[objKey] = pair.Value;
                    lastObjectTimestamps[objKey] = pair.Value.timestamp;
                    updated = true;
                }
            }
            if (updated) {
                // The snapshot dictionary is not observable, so observers of marches are notified
                // by hand when any snapshot changed.
                this.marches.NotifyObservers();
            }
        }

        // add the rest, but remove nulls
        foreach (KeyValuePair<string, March> pair in marches) {
            RealmKey objKey = RealmObject.GetObjectKey(pair.Key, pair.Value);

            // it's a state delta
            if (pair.Value != null) {
                // Non-null entries go through the timestamped add. Null entries are removed
                // without a timestamp, so they apply regardless of order.
                OnReceiveMarch(pair.Value);
            }
            // it's a removal
            else {
                RemoveMarch(objKey, null);
            }
        }

        if(trx) {
            marchTrx.CommitTransaction();
        }
    }

    /// <summary>
    /// Same pruning as ClearMarches, with a kept set of the player's sites plus, when the player is
    /// in a group, user cities owned by the clan.
    /// </summary>
    private void ClearSites(Dictionary<string, Site> sites, ClearObjectParam clearObjects) {
        bool trx = siteTrx.BeginTransaction();

        if (clearObjects != ClearObjectParam.None) {
            // generate the received objects key set
            HashSet<RealmKey> receivedKeys = null;
            if (sites != null) {
                receivedKeys = GetRemoteObjectKeys(sites.Keys);
            }

            HashSet<RealmKey> userAndClanSiteKeys = new HashSet<RealmKey>(userSites.Keys);

            if (Singleton<GroupStore>.Instance.groupId != null) {
                foreach (KeyValuePair<RealmKey, Site> kvp in this.sites) {
                    RealmKey siteKey = kvp.Key;
                    Site site = kvp.Value;

                    if (siteKey.First == (int)SiteType.USER_CITY && site.OwnedByMyClan) {
                        userAndClanSiteKeys.Add(siteKey);
                    }
                }
            }

            List<RealmKey> localKeys = GetLocalObjectKeys(this.sites.Keys, userAndClanSiteKeys, clearObjects);
            // The player's own city key is always removed from the candidates, so no clear mode,
            // not even All, removes it.
            if (UserStore.Instance.gameUser != null) {
                localKeys.Remove(RealmObject.GetObjectKey((int)SiteType.USER_CITY, UserStore.Instance.gameUser.userId));
            }

            // determine what to remove
            foreach (RealmKey key in localKeys) {
                if (receivedKeys == null || !receivedKeys.Contains(key)) {
                    RemoveSite(key, null);
                    timestamps.Remove(key);
                    lastObjectTimestamps.Remove(key);
                }
            }
        }

        if(trx) {
            siteTrx.CommitTransaction();
        }
    }
    private void OnReceiveSite(Site site) {
        if (site == null) {
            return;
        }
        AddSite(site);
    }
    /// <summary>
    /// Prunes by clear mode, merges newer site snapshots, applies deltas, then expires teleport
    /// snapshots. Unlike marches and activities, live sites do not remove their own snapshots here.
    /// </summary>
    private void OnReceiveSites(Dictionary<string, Site> sites, Dictionary<string, Site> lastSites, ClearObjectParam clearObjects) {
        bool trx = siteTrx.BeginTransaction();

        ClearSites(sites, clearObjects);

        // add to existing lists
        if(lastSites != null) {
            // The timestamp rule matches the march snapshot merge.
            bool updated = false;
            foreach (KeyValuePair<string, Site> pair in lastSites) {
                RealmKey objKey = RealmObject.GetObjectKey(pair.Key, pair.Value);

                int oldTimestamp = lastObjectTimestamps.GetValueOrDefault(objKey, -1);
                if (pair.Value.timestamp > oldTimestamp) {
                    this.lastSites[objKey] = pair.Value;
                    lastObjectTimestamps[objKey] = pair.Value.timestamp;
                    updated = true;
                }
            }
            if (updated) {
                this.sites.NotifyObservers();
            }
        }

        // add the rest, but remove nulls
        foreach (KeyValuePair<string, Site> pair in sites) {
            RealmKey objKey = RealmObject.GetObjectKey(pair.Key, pair.Value);

            // it's a state delta
            if (pair.Value != null) {
                OnReceiveSite(pair.Value);
            }
            // it's a removal
            else {
                RemoveSite(objKey, null);
            }
        }

        double now = Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp;

        // The filter is materialised with ToList before the loop, because both dictionaries are
        // modified inside it. With expiry 1000 and now 1005 the entry goes; at 1004 it stays.
        foreach (KeyValuePair<RealmKey, int> kvp in lastSiteExpiryTimes.Where(kvp => kvp.Value + TELEPORT_SITE_KEEP_TIME <= now).ToList()) {
            this.lastSites.Remove(kvp.Key);
            this.lastSiteExpiryTimes.Remove(kvp.Key);
        }

        if(trx) {
            siteTrx.CommitTransaction();
        }
    }

    /// <summary>
    /// Same pruning for activities. The kept set is the player's activities plus each clan-owned
    /// rally combat activity and the offensive-reinforce key that shares its objectId.
    /// </summary>
    private void ClearActivities(Dictionary<string, Activity> activities, ClearObjectParam clearObjects) {
        bool trx = activityTrx.BeginTransaction();

        if (clearObjects != ClearObjectParam.None) {
            // generate the received objects key set
            HashSet<RealmKey> receivedKeys = null;
            if (activities != null) {
                receivedKeys = GetRemoteObjectKeys(activities.Keys);
            }

            // keep all activity objects in case they're needed later in the timestamp search
            HashSet<RealmKey> userAndClanActivityKeys = new HashSet<RealmKey>(userActivities.Keys);
            foreach (KeyValuePair<RealmKey, Activity> kvp in this.activities) {
                RealmKey activityKey = kvp.Key;
                Activity activity = kvp.Value;

                // Adding the offensive-reinforce key keeps the rally's paired object even when it
                // is not among the player's own activities.
                if (activity.IsRallyCombatActivity && activity.OwnedByMyClan) {
                    userAndClanActivityKeys.Add(activityKey);
                    RealmKey rallyObjectKey = RealmObject.GetObjectKey((int)ActivityType.OFFENSIVE_REINFORCE, activity.objectId);
                    userAndClanActivityKeys.Add(rallyObjectKey);
                }
            }

            List<RealmKey> localKeys = GetLocalObjectKeys(this.activities.Keys, userAndClanActivityKeys, clearObjects);

            // determine what to remove
            foreach (RealmKey key in localKeys) {
                if (receivedKeys == null || !receivedKeys.Contains(key)) {
                    RemoveActivity(key, null);
                    timestamps.Remove(key);
                    lastObjectTimestamps.Remove(key);
                }
            }
        }

        if (trx) {
            activityTrx.CommitTransaction();
        }
    }
    private void OnReceiveActivity(Activity activity) {
        if (activity == null) {
            return;
        }
        AddActivity(activity);
    }
    /// <summary>
    /// Same sequence as OnReceiveMarches: prune, drop snapshots for live keys, merge newer
    /// snapshots, then apply deltas with null meaning removal.
    /// </summary>
    private void OnReceiveActivities(Dictionary<string, Activity> activities, Dictionary<string, Activity> lastActivities, ClearObjectParam clearObjects) {
        bool trx = activityTrx.BeginTransaction();

        ClearActivities(activities, clearObjects);

        // add to existing lists
        foreach (KeyValuePair<string, Activity> pair in activities) {
            // A live activity replaces its last-known snapshot.
            RealmKey objKey = RealmObject.GetObjectKey(pair.Key, pair.Value);
            // remove corresponding last object
            this.lastActivities.Remove(objKey);
        }
        if(lastActivities != null) {
            bool updated = false;
            foreach (KeyValuePair<string, Activity> pair in lastActivities) {
                RealmKey objKey = RealmObject.GetObjectKey(pair.Key, pair.Value);

                int oldTimestamp = lastObjectTimestamps.GetValueOrDefault(objKey, -1);
                if (pair.Value.timestamp > oldTimestamp) {
                    this.lastActivities[objKey] = pair.Value;
                    lastObjectTimestamps[objKey] = pair.Value.timestamp;
                    updated = true;
                }
            }
            if (updated) {
                this.activities.NotifyObservers();
            }
        }

        // add the rest, but remove nulls
        foreach (KeyValuePair<string, Activity> pair in activities) {
            RealmKey objKey = RealmObject.GetObjectKey(pair.Key, pair.Value);

            // it's a state delta
            if (pair.Value != null) {
                OnReceiveActivity(pair.Value);
            }
            // it's a removal
            else {
                RemoveActivity(objKey, null);
            }
        }

        if(trx) {
            activityTrx.CommitTransaction();
        }
    }

    /// <summary>
    /// A bookmark update is a delta: a null value deletes that id, others add or replace. A null
    /// dictionary is ignored.
    /// </summary>
    public void OnReceiveBookmarks(Dictionary<int, Bookmark> bookmarks) {
        if(bookmarks == null) {
            return;
        }

        foreach(KeyValuePair<int,Bookmark> kvp in bookmarks) {
            if (kvp.Value == null) {
                this.bookmarks.Remove(kvp.Key);
            }
            else {
                this.bookmarks[kvp.Key] = kvp.Value;
            }
        }
    }
    #endregion

    #region getters
    /// <summary>
    /// Queries a one-tile square centred on the coordinate and returns the first site found, or
    /// null.
    /// </summary>
    public Site GetSiteAt(int x, int y) {
        List<Site> result = sitesByCoordinate.RetrieveObjectsInArea(Rect.MinMaxRect(x - 0.5f, y - 0.5f, x + 0.5f, y + 0.5f));
        return result.Count > 0 ? result[0] : null;
    }

    /// <summary>
    /// Fills the caller's list with the sites inside the range only. Parent sites of tiles on the
    /// range edge are not added here.
    /// </summary>
    public void GetSitesInRange(RealmRange range, List<Site> sites) {
        Rect area = Rect.MinMaxRect(range.Left, range.Bottom, range.Right, range.Top);
        sitesByCoordinate.RetrieveObjectsInArea(area, sites);
    }

    /// <summary>
    /// Returns the sites inside the range plus the parent sites of tiles on the range border whose
    /// parent tile lies outside the range, so objects covering several tiles are not lost at the
    /// edges.
    /// </summary>
    public List<Site> GetSitesInRange(RealmRange range) {
        Rect area = Rect.MinMaxRect(range.Left, range.Bottom, range.Right, range.Top);
        List<Site> result = sitesByCoordinate.RetrieveObjectsInArea(area);

        // Deduplicates parents, so a large site straddling the border is added once.
        HashSet<RealmCoordinate> processedParentCoords = new HashSet<RealmCoordinate>();
        for (int x = range.Left; x <= range.Right; x++) {
            // The step walks only the border. Edge columns visit every row, while inner columns
            // jump from Bottom to Top. For Left 0, Right 4, Bottom 0, Top 3, columns 0 and 4 visit
            // rows 0 to 3 and columns 1 to 3 visit rows 0 and 3.
            for (int y = range.Bottom; y <= range.Top; y = x > range.Left && x < range.Right ? y + Math.Max(1, range.Top - range.Bottom) : y + 1) {
                RealmMapTileData tileData = this.currentWorldMap.GetTileData(x, y);
                RealmCoordinate parentCoord = new RealmCoordinate(tileData.parentTileX, tileData.parentTileY);
                // A parent coordinate of -1 means the tile has no parent.
                if (parentCoord.x != -1 && parentCoord.y != -1 && !range.Contains(parentCoord.x, parentCoord.y) && !processedParentCoords.Contains(parentCoord)) {
                    processedParentCoords.Add(parentCoord);
                    Site parentSite = GetSiteAt(parentCoord.x, parentCoord.y);
                    if (parentSite != null) {
                        result.Add(parentSite);
                    }
                }
            }
        }
        
        return result;
    }

    /// <summary>
    /// Returns the first of the player's marches to the given site whose type passes the optional
    /// filter, in enumeration order, or null.
    /// </summary>
    public March GetUserMarchToSite(SiteType siteObjectType, int siteObjectId, HashSet<MarchType> filter = null) {
        March march = null;
        foreach (March userMarch in userMarches.Values) {
            if (userMarch.destinationSiteObjectType == (int)siteObjectType && userMarch.destinationSiteObjectId == siteObjectId && (filter == null || filter.Contains(userMarch.marchType))) {
                march = userMarch;
                break;
            }
        }
        return march;
    }

    /// <summary>
    /// Like GetUserMarchToSite, but returns every matching march; the list is empty when none
    /// match.
    /// </summary>
    public List<March> GetUserMarchesToSite(SiteType siteObjectType, int siteObjectId, HashSet<MarchType> filter = null) {
        List<March> result = new List<March>();
        foreach (March userMarch in userMarches.Values) {
            if(userMarch.destinationSiteObjectType == (int)siteObjectType && userMarch.destinationSiteObjectId == siteObjectId && (filter == null || filter.Contains(userMarch.marchType))) {
                result.Add(userMarch);
            }
        }
        return result;
    }

    /// <summary>
    /// First of the player's marches with this type and target activity id, or null.
    /// </summary>
    public March GetUserMarchWithTargetActivity(MarchType marchType, int activityId) {
        March march = null;
        foreach (March userMarch in userMarches.Values) {
            if(userMarch.marchType == marchType && userMarch.targetActivityId == activityId) {
                march = userMarch;
                break;
            }
        }
        return march;
    }

    public List<March> GetMarchesFromSite(int siteObjectType, int siteObjectId, HashSet<MarchType> filter = null) {
        return GetMarchesFromSite(RealmObject.GetObjectKey(siteObjectType, siteObjectId), filter);
    }
    /// <summary>
    /// Reads the source index, so the cost depends on the marches from that site rather than on all
    /// marches. A missing site gives an empty list.
    /// </summary>
    public List<March> GetMarchesFromSite(RealmKey siteKey, HashSet<MarchType> filter = null) {
        List<March> result = new List<March>();

        Dictionary<RealmKey, March> marchesFromSite = marchesBySource.GetValueOrDefault(siteKey);
        if (marchesFromSite != null) {
            foreach (March to in marchesFromSite.Values) {
                if (filter == null || filter.Contains(to.marchType)) {
                    result.Add(to);
                }
            }
        }

        return result;
    }

    public List<March> GetMarchesToSite(int siteObjectType, int siteObjectId, HashSet<MarchType> filter = null) {
        return GetMarchesToSite(RealmObject.GetObjectKey(siteObjectType, siteObjectId), filter);
    }
    /// <summary>
    /// The destination-index counterpart of GetMarchesFromSite.
    /// </summary>
    public List<March> GetMarchesToSite(RealmKey siteKey, HashSet<MarchType> filter = null) {
        List<March> result = new List<March>();

        Dictionary<RealmKey, March> marchesToSite = marchesByDestination.GetValueOrDefault(siteKey);
        if (marchesToSite != null) {
            foreach (March to in marchesToSite.Values) {
                if (filter == null || filter.Contains(to.marchType)) {
                    result.Add(to);
                }
            }
        }

        return result;
    }

    public List<March> GetMarchesWithTargetActivity(int activityObjectType, int activityObjectId) {
        return GetMarchesWithTargetActivity(RealmObject.GetObjectKey(activityObjectType, activityObjectId));
    }
    /// <summary>
    /// Finds marches heading to the activity's site whose object type matches the activity's march
    /// type and whose target is this activity. An unknown activity gives an empty list.
    /// </summary>
    public List<March> GetMarchesWithTargetActivity(RealmKey activityKey) {
        Activity activity = activities.GetValueOrDefault(activityKey);
        List<March> results = new List<March>();

        if (activity != null) {
            // ACTIVITY_MARCH_TYPES maps an activity's object type to the object type of the
            // marches that serve it.
            int marchObjectType = Activity.ACTIVITY_MARCH_TYPES[activity.objectType];
            foreach (March march in Singleton<RealmStore>.Instance.GetMarchesToSite(activity.siteObjectType, activity.siteObjectId)) {
                if (march.objectType != marchObjectType || march.targetActivityId.Value != activity.objectId) {
                    continue;
                }

                results.Add(march);
            }
        }

        return results;
    }

    public March GetFirstArrivedMarch(int activityObjectType, int activityObjectId) {
        return GetFirstArrivedMarch(RealmObject.GetObjectKey(activityObjectType, activityObjectId));
    }
    /// <summary>
    /// Among marches to the activity's site that serve this activity, takes the one with the
    /// earliest arrivalTime, and returns it only if that arrival is already past in server time.
    /// </summary>
    public March GetFirstArrivedMarch(RealmKey activityKey) {
        Activity activity = activities.GetValueOrDefault(activityKey);
        March firstArrivedMarch = null;

        if (activity != null) {
            int marchObjectType = Activity.ACTIVITY_MARCH_TYPES[activity.objectType];
            foreach (March march in Singleton<RealmStore>.Instance.GetMarchesToSite(activity.siteObjectType, activity.siteObjectId)) {
                if (march.objectType != marchObjectType || march.targetActivityId.Value != activity.objectId) {
                    continue;
                }

                if (firstArrivedMarch == null || firstArrivedMarch.arrivalTime > march.arrivalTime) {
                    firstArrivedMarch = march;
                }
            }
            // With arrivals at 40 and 50 the earlier one is chosen. It is returned only once
            // server time has reached it, otherwise the result is null.
            if (firstArrivedMarch != null && firstArrivedMarch.ArrivalDateTime > Singleton<TimeSyncStore>.Instance.CurrentServerTime) {
                firstArrivedMarch = null;
            }
        }

        return firstArrivedMarch;
    }

    public March GetInitiatorMarch(int activityObjectType, int activityObjectId) {
        return GetInitiatorMarch(RealmObject.GetObjectKey(activityObjectType, activityObjectId));
    }
    /// <summary>
    /// Returns the first march, in enumeration order, to the activity's site with the activity's
    /// march object type and the activity's owner. Activities without an owner give null.
    /// </summary>
    public March GetInitiatorMarch(RealmKey activityKey) {
        Activity activity = activities.GetValueOrDefault(activityKey);
        March initiatorMarch = null;

        if (activity != null && activity.ownerUserId != null) {
            int marchObjectType = Activity.ACTIVITY_MARCH_TYPES[activity.objectType];
            foreach (March march in Singleton<RealmStore>.Instance.GetMarchesToSite(activity.siteObjectType, activity.siteObjectId)) {
                if (march.objectType != marchObjectType || march.ownerUserId != activity.ownerUserId) {
                    continue;
                }

                initiatorMarch = march;
                break;
            }
        }

        return initiatorMarch;
    }

    /// <summary>
    /// Returns the first ongoing activity at the site that passes the type filter. With
    /// checkActivityObject set, activities whose activity object has ended are skipped. Returns
    /// null when none match.
    /// </summary>
    public Activity GetOngoingActivity(RealmKey siteKey, bool checkActivityObject, HashSet<ActivityType> filter = null) {
        Activity result = null;
        Dictionary<RealmKey, Activity> activitiesAtSite = this.activitiesBySite.GetValueOrDefault(siteKey);
        if (activitiesAtSite != null) {
            foreach (Activity activity in activitiesAtSite.Values) {
                if (filter != null && !filter.Contains(activity.activityType)) {
                    continue;
                }

                if (activity.IsOngoing) {
                    if (checkActivityObject && !activity.IsActivityObjectEnded) {
                        result = activity;
                        break;
                    }
                    else if (!checkActivityObject) {
                        result = activity;
                        break;
                    }
                }
            }
        }

        return result;
    }

    public Activity GetOngoingCombatActivity(RealmKey siteKey, bool checkActivityObject) {
        return GetOngoingActivity(siteKey, checkActivityObject, new HashSet<ActivityType> { ActivityType.COMBAT });
    }

    public Activity GetOngoingGatheringActivity(RealmKey siteKey, bool checkActivityObject) {
        return GetOngoingActivity(siteKey, checkActivityObject, new HashSet<ActivityType> { ActivityType.RESOURCE_GATHERING });
    }

    /// <summary>
    /// Collects ongoing activities that pass the type filter. mine restricts to the player's
    /// activities and siteKey restricts to one site's bucket, and with checkActivityObject set,
    /// ended activity objects are excluded.
    /// </summary>
    public List<Activity> GetOngoingActivities(bool checkActivityObject, bool mine, HashSet<ActivityType> filter = null, RealmKey siteKey = null) {
        List<Activity> result = new List<Activity>();

        IDictionary<RealmKey, Activity> activitiesDict = Singleton<RealmStore>.Instance.activities;
        if (mine) {
            activitiesDict = Singleton<RealmStore>.Instance.userActivities;
        }

        // restricted to a site, search only the activities at that site
        if (siteKey != null) {
            // A site key replaces the user dictionary chosen above, so the OwnedByMe test in the
            // loop is what still enforces mine. A site with no bucket gives an empty list.
            activitiesDict = this.activitiesBySite.GetValueOrDefault(siteKey);
        }

        if (activitiesDict != null) {
            foreach (Activity activity in activitiesDict.Values) {
                if (filter != null && !filter.Contains(activity.activityType)) {
                    continue;
                }

                if (activity.IsOngoing && (!mine || activity.OwnedByMe) && checkActivityObject && !activity.IsActivityObjectEnded) {
                    result.Add(activity);
                }
                else if (activity.IsOngoing && (!mine || activity.OwnedByMe) && !checkActivityObject) {
                    result.Add(activity);
                }
            }
        }

        return result;
    }

    public List<Activity> GetOngoingCombatActivities(bool checkActivityObject, RealmKey siteKey) {
        return GetOngoingActivities(checkActivityObject, false, new HashSet<ActivityType> { ActivityType.COMBAT }, siteKey);
    }

    public List<Activity> GetOngoingUserCombatActivities(bool checkActivityObject) {
        return GetOngoingActivities(checkActivityObject, true, new HashSet<ActivityType> { ActivityType.COMBAT }, null);
    }

    public List<Activity> GetOngoingUserGatheringActivities(bool checkActivityObject) {
        return GetOngoingActivities(checkActivityObject, true, new HashSet<ActivityType> { ActivityType.RESOURCE_GATHERING }, null);
    }
    #endregion

    #region index maintenance
    /// <summary>
    /// Adds or replaces an object in its site's bucket, creating the bucket on first use.
    /// Observable indexes are then notified with a before copy and the updated bucket.
    /// </summary>
    private void AddSiteIndexedObject<T>(RealmKey objKey, T obj, RealmKey siteKey, IDictionary<RealmKey, Dictionary<RealmKey, T>> index) where T : RealmObject {
        Dictionary<RealmKey, T> objsAtSite = null;
        if (!index.TryGetValue(siteKey, out objsAtSite)) {
            objsAtSite = new Dictionary<RealmKey, T>();
            index[siteKey] = objsAtSite;
        }
        // The copy is taken before the write, so observers can compare old and new contents of
        // that one site.
        Dictionary<RealmKey, T> oldObjsAtSite = new Dictionary<RealmKey, T>(objsAtSite);
        objsAtSite[objKey] = obj;

        // Only observable indexes can notify. A plain IDictionary passed in is updated silently.
        ObservableDictionary<RealmKey, Dictionary<RealmKey, T>> observableCasted = index as ObservableDictionary<RealmKey, Dictionary<RealmKey, T>>;
        if (observableCasted != null) {
            observableCasted.NotifyKeyObservers(siteKey, oldObjsAtSite, objsAtSite);
        }
    }
    /// <summary>
    /// Removes an object from a site's bucket and optionally notifies. Missing buckets are ignored,
    /// and emptied buckets stay in the index.
    /// </summary>
    private void RemoveSiteIndexedObject<T>(RealmKey objKey, RealmKey siteKey, IDictionary<RealmKey, Dictionary<RealmKey, T>> index, bool notify) {
        Dictionary<RealmKey, T> objsAtSite = index.GetValueOrDefault(siteKey);
        if (objsAtSite != null) {
            Dictionary<RealmKey, T> oldObjsAtSite = new Dictionary<RealmKey, T>(objsAtSite);
            objsAtSite.Remove(objKey);

            ObservableDictionary<RealmKey, Dictionary<RealmKey, T>> observableCasted = index as ObservableDictionary<RealmKey, Dictionary<RealmKey, T>>;
            if (observableCasted != null && notify) {
                observableCasted.NotifyKeyObservers(siteKey, oldObjsAtSite, objsAtSite);
            }
        }
    }
    /// <summary>
    /// Files the march under its stationing model type and activity key, creating the per-type
    /// dictionary on first use. It reads stationingModelType.Value, so callers check HasValue
    /// first.
    /// </summary>
    private void AddWorldModelTypeIndexedMarch(RealmKey activityObjectKey, March march) {
        WorldModelType stationingModelType = march.stationingModelType.Value;

        Dictionary<RealmKey, March> indexedMarchesForType = null;
        if (marchesByWorldModelType.TryGetValue(stationingModelType, out indexedMarchesForType)) {
            indexedMarchesForType[activityObjectKey] = march;
        }
        else {
            marchesByWorldModelType[stationingModelType] = new Dictionary<RealmKey, March> {
                { activityObjectKey, march }
            };
        }
    }
    /// <summary>
    /// Removes the activity key from that type's dictionary. Unknown types or keys are ignored.
    /// </summary>
    private void RemoveWorldModelTypeIndexedMarch(RealmKey activityObjectKey, WorldModelType stationingModelType) {
        Dictionary<RealmKey, March> indexedMarchesForType = null;
        if (marchesByWorldModelType.TryGetValue(stationingModelType, out indexedMarchesForType)) {
            indexedMarchesForType.Remove(activityObjectKey);
        }
    }
    #endregion

    #region information retrieval
    /// <summary>
    /// Looks up the base tile type name at the coordinate in the current map and asks the current
    /// world for the matching biome id.
    /// </summary>
    public int GetBiomeIdAt(int x, int y) {
        string baseTileType = this.currentWorldMap.GetTileData(x, y).baseTileType.name;
        return this.CurrentWorld.GetBiomeId(baseTileType);
    }
    /// <summary>
    /// Scans every bookmark without stopping early, so when two share a tile the one enumerated
    /// last is returned, and null when none match.
    /// </summary>
    public Bookmark GetBookmarkAt(int x, int y) {
        Bookmark bookmark = null;

        foreach(Bookmark committedBookmark in bookmarks.Values) {
            if(committedBookmark.x == x && committedBookmark.y == y) {
                bookmark = committedBookmark;
            }
        }

        return bookmark;
    }
    #endregion
}
