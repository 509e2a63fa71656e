/*
 * Keeps the realm view's on-screen objects (march, site, site-canvas and activity controllers) in
 * step with RealmStore data and the camera's position. Entering the realm, triggered through the
 * camera observation set up in Awake, subscribes to store, range and connectivity events; the
 * UpdateX methods then despawn controllers that have left range and queue keys of newly visible
 * objects into pending sets. Spawn coroutines drain those sets a few keys per frame and activate
 * controllers from object pools. Leaving the realm reverses every subscription, stops the
 * coroutines and deactivates everything. Camera moves also trigger world polls and segment
 * subscriptions, and a repeating call feeds biome mix and march/combat state to ambient audio.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using JALMELIO.Extension;
using JALMELIO.Utility;

public class RealmController : SingletonBehaviour<RealmController>
{
    /// <summary>
    /// Each spawn coroutine activates at most this many controllers per frame; the other
    /// *_PER_FRAME caps do the same for sites, site canvases and activities.
    /// </summary>
    readonly int MARCH_PER_FRAME = 3;
    /// <summary>
    /// Keys queued for spawning. Being sets, queuing a key that is already pending is a no-op, so
    /// repeated UpdateX calls don't spawn duplicates.
    /// </summary>
    readonly HashSet<RealmKey> pendingMarches = new HashSet<RealmKey>();
    private readonly int SITE_PER_FRAME = 5;
    readonly HashSet<RealmKey> pendingSites = new HashSet<RealmKey>();
    private readonly int SITE_CANVAS_PER_FRAME = 5;
    readonly HashSet<RealmKey> pendingSiteCanvases = new HashSet<RealmKey>();
    readonly int ACTIVITY_PER_FRAME = 1;
    readonly HashSet<RealmKey> pendingActivities = new HashSet<RealmKey>();

    public static readonly int AMBIENCE_RADIUS = 3;
    private float lastAmbienceUpdateTime = -1;
    /// <summary>
    /// Pooled instances keyed by prefab name; GetRealmComponent creates each queue on first use.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, Queue<GameObject>> realmComponentPool = new System.Collections.Generic.Dictionary<string, Queue<GameObject>>();
    private Dictionary<string, int> realmTileCounts = new Dictionary<string, int>();
    /// <summary>
    /// Cap per queue: with 10 already pooled for a prefab, the 11th returned instance is destroyed
    /// instead of queued.
    /// </summary>
    private static int COMPONENT_POOL_SIZE = 10;

    /// <summary>
    /// Tile type names read from the map are translated through this table before being counted in
    /// UpdateRealmAmbienceParams.
    /// </summary>
    private Dictionary<string, string> legacyRealmTileNameMapping = new Dictionary<string, string>() { { "badlands", "desert" } };

    /// <summary>
    /// True while any of the four pending sets still holds keys; each spawn coroutine writes this
    /// into the loading indicator when it finishes, so the indicator stays on until the last of
    /// them empties its set.
    /// </summary>
    bool isLoading
    {
        get
        {
            return (pendingMarches.Count +
                    pendingSites.Count +
                    pendingSiteCanvases.Count +
                    pendingActivities.Count) > 0;
        }
    }

    /// <summary>
    /// Hands out a pooled or new instance of the prefab, active, with no parent change. The
    /// instance is named after the prefab so that ReturnRealmComponent can later find the same
    /// queue from obj.name.
    /// </summary>
    public GameObject GetRealmComponent(GameObject prefab)
    {
        Queue<GameObject> RealmComponentPool = null;
        if (!realmComponentPool.TryGetValue(prefab.name, out RealmComponentPool))
        {
            RealmComponentPool = new Queue<GameObject>();
            realmComponentPool[prefab.name] = RealmComponentPool;
        }

        GameObject obj = null;
        if (RealmComponentPool.Count > 0)
        {
            obj = RealmComponentPool.Dequeue() as GameObject;
        }

        // Covers both an empty queue and a pooled entry that reads as null because its object was
        // destroyed while pooled.
        if (obj == null)
        {
            obj = GameObject.Instantiate(prefab) as GameObject;
            obj.name = prefab.name;
        }
        obj.SetActive(true);

        return obj;
    }


    /// <summary>
    /// Parks the object under poolContainer, inactive and with rotation reset. The key, defaulting
    /// to the object's name, must already have a queue (created by GetRealmComponent), since the
    /// indexer below throws on an unknown key.
    /// </summary>
    public void ReturnRealmComponent(GameObject obj, string key = null)
    {
        if (key == null)
        {
            key = obj.name;
        }

        obj.transform.SetParent(poolContainer.transform);
        obj.transform.localRotation = Quaternion.identity;
        obj.SetActive(false);

        var pool = realmComponentPool[key];
        if (pool.Count >= COMPONENT_POOL_SIZE)
            Destroy(obj);
        else
            pool.Enqueue(obj);
    }


    /// <summary>
    /// Singleton guard: a second instance destroys its own GameObject and skips registration. The
    /// camera observation is what later calls OnEnterRealm and OnLeaveRealm.
    /// </summary>
    void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        
        NavigationController.Instance.ObserveCamera(OnCameraUpdate);
    }


    /// <summary>
    /// The null checks let teardown proceed when those singletons no longer exist, and remove the
    /// handlers added in Awake and Start.
    /// </summary>
    protected override void OnDestroy()
    {
        if (NavigationController.Instance != null)
        {
            NavigationController.Instance.RemoveCameraObservation(OnCameraUpdate);
        }

        if (KrakenApplication.Instance != null)
        {
            KrakenApplication.Instance.OnApplicationPaused -= OnKrakenApplicationPaused;
            KrakenApplication.Instance.OnApplicationResumed -= OnKrakenApplicationResumed;
        }

        base.OnDestroy();
    }


    void Start()
    {
        // The objects container sits at the camera offset so spawned controllers, parented under
        // it, line up with the camera's frame.
        objectsContainer.transform.position = cameraController.offset;
        KrakenApplication.Instance.OnApplicationPaused += OnKrakenApplicationPaused;
        KrakenApplication.Instance.OnApplicationResumed += OnKrakenApplicationResumed;
    }


    public CombatActivityController combatActivityPrefab = null;
    public GatheringActivityController gatheringActivityPrefab = null;
    public RealmCameraController cameraController = null;
    public RealmRangeController rangeController = null;
    public RealmLayoutController layoutController = null;
    public RealmLayoutPropController propLayoutController = null;
    public RealmIndicatorsController indicatorsController = null;
    public GameObject objectsContainer = null;
    public GameObject poolContainer = null;

    public Transform imageCanvas = null;
    public Transform labelCanvas = null;

    public ObjectPool marchPool = null;
    public ObjectPool sitePool = null;
    public AssetPool siteCanvasPool = null;
    public ObjectPool combatPool = null;
    public ObjectPool gatheringPool = null;

    public ObjectPool goldGatheringAnimationPool = null;
    public ObjectPool foodGatheringAnimationPool = null;
    public ObjectPool oreGatheringAnimationPool = null;
    public ObjectPool jewelGatheringAnimationPool = null;

    public ObjectPool troopPool;
    public ObjectPool dragonPool;
    public ObjectPool characterPool;

    /// <summary>
    /// Live controllers by object key. An entry exists only after a spawn coroutine activated it,
    /// and the Deactivate methods remove it.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<RealmKey, MarchController> marchControllers = new System.Collections.Generic.Dictionary<RealmKey, MarchController>();
    public readonly System.Collections.Generic.Dictionary<RealmKey, SiteController> siteControllers = new System.Collections.Generic.Dictionary<RealmKey, SiteController>();
    public readonly System.Collections.Generic.Dictionary<RealmKey, SiteCanvasController> siteCanvasControllers = new System.Collections.Generic.Dictionary<RealmKey, SiteCanvasController>();
    public readonly System.Collections.Generic.Dictionary<RealmKey, ActivityController> activityControllers = new System.Collections.Generic.Dictionary<RealmKey, ActivityController>();
    /// <summary>
    /// Activity controllers grouped by the key of the site the activity belongs to, then by
    /// activity key; kept alongside activityControllers by ActivateActivityController and
    /// RemoveActivityController.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<RealmKey, System.Collections.Generic.Dictionary<RealmKey, ActivityController>> activityControllersBySite = new System.Collections.Generic.Dictionary<RealmKey, System.Collections.Generic.Dictionary<RealmKey, ActivityController>>();

    /// <summary>
    /// Fixed window of tile offsets around the camera center; RefreshRenderRange shifts it onto the
    /// center, so a center of (50, 60) gives Left 46, Right 54, Bottom 57, Top 68.
    /// </summary>
    private static readonly RealmRange RENDER_RANGE = new RealmRange() {
        Left = -4,
        Right = 4,
        Bottom = -3,
        Top = 8,
    };
    /// <summary>
    /// Margins added to the camera's visible range before it is combined with the fixed window: one
    /// tile on each side, none below, two above.
    /// </summary>
    private static readonly int RENDER_RANGE_BUFFER_SIDE = 1;
    private static readonly int RENDER_RANGE_BUFFER_BOTTOM = 0;
    private static readonly int RENDER_RANGE_BUFFER_TOP = 2;

    /// <summary>
    /// High-water mark of lastMarches timestamps already considered for spawning. It is set to
    /// server time on entering the realm, so only marches that finished afterwards get spawned from
    /// lastMarches.
    /// </summary>
    private double lastLastObjectTimestamp = 0;
    private RealmRange renderRange = default(RealmRange);

    /// <summary>
    /// Distance thresholds for a stopping camera, two and four tiles: polling starts when it is
    /// within the first, spawning within the second.
    /// </summary>
    static readonly float POLL_CAMERA_STOPPING_DISTANCE = RealmLayoutTileController.TILE_SIZE * 2.0f;
    static readonly float SPAWN_CAMERA_STOPPING_DISTANCE = RealmLayoutTileController.TILE_SIZE * 4.0f;

    /// <summary>
    /// Coordinate of the last poll. UpdateRealm polls only when its chosen coordinate differs from
    /// this one, and resetting it to Empty forces the next call to poll.
    /// </summary>
    RealmCoordinate lastRealmCameraUpdatePollCoordinate = RealmCoordinate.Empty;

    /// <summary>
    /// Guards OnEnterRealm and OnLeaveRealm so repeated camera notifications subscribe and tear
    /// down exactly once per visit.
    /// </summary>
    bool initialized = false;


    /// <summary>
    /// On pause the indicator stops polling, and the poll coordinate is cleared so the first
    /// UpdateRealm after resuming polls even if the camera has not moved.
    /// </summary>
    void OnKrakenApplicationPaused()
    {
        if (KrakenScreenController.Instance != null)
        {
            var realmLoadingIndicator = KrakenScreenController.Instance.realmLoadingIndicator;
            realmLoadingIndicator.isPolling = false;
            lastRealmCameraUpdatePollCoordinate = RealmCoordinate.Empty;
        }
    }


    /// <summary>
    /// Replays a camera-coordinate update on resume, but only while the realm view is showing,
    /// since the realm state is torn down otherwise.
    /// </summary>
    void OnKrakenApplicationResumed()
    {
        if (NavigationController.Instance != null && NavigationController.Instance.inRealmView)
        {
            OnCameraCoordinateUpdate();
        }
    }


    /// <summary>
    /// Recomputes renderRange: the camera's current range plus the buffers, clamped to map tiles
    /// 0..width-1 and 0..height-1, is combined through RealmRange.Min with the fixed window shifted
    /// onto the camera center. Every UpdateX and spawn pass reads the resulting field.
    /// </summary>
    void RefreshRenderRange()
    {
        var map = RealmStore.Instance.currentWorldMap;
        var center = cameraController.currentCenter;
        var range = cameraController.currentRange;
        var buffer = RealmRange.Extend(range, RENDER_RANGE_BUFFER_SIDE, RENDER_RANGE_BUFFER_SIDE, RENDER_RANGE_BUFFER_BOTTOM, RENDER_RANGE_BUFFER_TOP);
        buffer.Bound(0, map.width-1, 0, map.height-1);
        var rangeShifted = RealmRange.Shift(RENDER_RANGE, center.x, center.y);
        renderRange = RealmRange.Min(buffer, rangeShifted);
    }


    /// <summary>
    /// Single entry point from the navigation camera observation; both branches are idempotent
    /// because of the initialized flag.
    /// </summary>
    public void OnCameraUpdate()
    {
        if (NavigationController.Instance.inRealmView)
        {
            OnEnterRealm();
        }
        else
        {
            OnLeaveRealm();
        }
    }


    void OnEnterRealm()
    {
        if (initialized)
        {
            return;
        }

        gameObject.SetActive(true);
        cameraController.gameObject.SetActive(true);

        // Must precede the UpdateX calls below, which read renderRange.
        RefreshRenderRange();

        rangeController.OnRealmRangeChanged += OnCameraCoordinateUpdate;
        rangeController.OnRealmFrustumChanged += OnCameraCoordinateUpdate;
        cameraController.OnZoomCompleted += OnCameraZoomComplete;
        // Set before UpdateMarches so that marches already in lastMarches at entry are not spawned
        // as arrivals.
        lastLastObjectTimestamp = TimeSyncStore.Instance.CurrentServerTimestamp;

        // Despawns nothing yet (no controllers exist) and queues every visible object into the
        // pending sets.
        UpdateMarches(spawn:true);
        UpdateSites(spawn:true);
        UpdateSiteCanvases(spawn:true);
        UpdateActivities(spawn:true);

        var connectivity = ConnectivityStore.Instance;
        connectivity.Internet.Observe(OnInternetConnectivityUpdate);
        connectivity.Subscription.Observe(OnSubscriptionConnectivityUpdate);

        var store = RealmStore.Instance;
        store.OnResumed += OnRealmStoreResumed;
        store.marches.Observe(OnMarchesUpdate);
        store.sites.Observe(OnSitesUpdate);
        store.activities.Observe(OnActivityUpdate);

        // The indicator is cleared again by whichever coroutine finishes last, once isLoading
        // turns false.
        KrakenScreenController.Instance.realmLoadingIndicator.IsSpawning = true;
        CoroutineRunner.Instance.StartCoroutine(SpawnMarches, this);
        CoroutineRunner.Instance.StartCoroutine(SpawnSites, this);
        CoroutineRunner.Instance.StartCoroutine(SpawnSiteCanvases, this);
        CoroutineRunner.Instance.StartCoroutine(SpawnActivities, this);

        // Refreshes ambience once per second, starting one second after entry; OnLeaveRealm
        // cancels it by the same method name.
        InvokeRepeating("UpdateRealmAmbienceParams", 1.0f, 1.0f);

        // Issues the first world poll and segment subscription for the entry position.
        UpdateRealm();
        initialized = true;
    }

    void OnLeaveRealm()
    {
        if (!initialized)
        {
            return;
        }

        // Teardown mirrors OnEnterRealm: unsubscribe everything first so no callback re-queues
        // work while the collections below are emptied.
        CancelInvoke("UpdateRealmAmbienceParams");

        rangeController.OnRealmRangeChanged -= OnCameraCoordinateUpdate;
        rangeController.OnRealmFrustumChanged -= OnCameraCoordinateUpdate;
        cameraController.OnZoomCompleted -= OnCameraZoomComplete;

        var connectivity = ConnectivityStore.Instance;
        connectivity.Internet.RemoveObservation(OnInternetConnectivityUpdate);
        connectivity.Subscription.RemoveObservation(OnSubscriptionConnectivityUpdate);

        var store = RealmStore.Instance;
        store.OnResumed -= OnRealmStoreResumed;
        store.marches.RemoveObservation(OnMarchesUpdate);
        store.sites.RemoveObservation(OnSitesUpdate);
        store.activities.RemoveObservation(OnActivityUpdate);

        CoroutineRunner.Instance.StopCoroutine(SpawnMarches, this);
        CoroutineRunner.Instance.StopCoroutine(SpawnSites, this);
        CoroutineRunner.Instance.StopCoroutine(SpawnSiteCanvases, this);
        CoroutineRunner.Instance.StopCoroutine(SpawnActivities, this);
        KrakenScreenController.Instance.realmLoadingIndicator.IsSpawning = false;
        // Pending keys are dropped after the coroutines stop, so no pass can activate a controller
        // after this point.
        pendingMarches.Clear();
        pendingSites.Clear();
        pendingSiteCanvases.Clear();
        pendingActivities.Clear();

        // The Remove(predicate) extension empties each dictionary and yields the removed entries;
        // they are deactivated with doNotRemove because their entries are already gone, and with
        // force set.
        var marchControllers = this.marchControllers.Remove(entry => true);
        foreach (var entry in marchControllers) DeactivateMarchController(entry.Key, entry.Value, force : true, doNotRemove : true);
        var siteControllers = this.siteControllers.Remove(entry => true);
        foreach (var entry in siteControllers) DeactivateSiteController(entry.Key, entry.Value, force : true, doNotRemove : true);
        var siteCanvasControllers = this.siteCanvasControllers.Remove(entry => true);
        foreach (var entry in siteCanvasControllers) DeactivateSiteCanvasController(entry.Key, entry.Value, force : true, doNotRemove : true);
        var activityControllers = this.activityControllers.Remove(entry => true);
        foreach (var entry in activityControllers) DeactivateActivityController(entry.Key, entry.Value, force : true, doNotRemove : true);
        activityControllersBySite.Clear();
        // Clears the store's finished objects so a later visit does not spawn stale arrivals.
        store.ClearLastObjects();

        sitePool.Reset();
        siteCanvasPool.Reset();
        troopPool.Reset();

        cameraController.gameObject.SetActive(false);
        gameObject.SetActive(false);
        initialized = false;
    }


    /// <summary>
    /// After the store resumes, objects may have vanished from it; forceRemoveNull also despawns
    /// controllers whose object is no longer in the store.
    /// </summary>
    void OnRealmStoreResumed()
    {
        if (NavigationController.Instance != null && NavigationController.Instance.inRealmView)
        {
            UpdateMarches(forceRemoveNull: true);
            UpdateSites(forceRemoveNull: true);
            UpdateSiteCanvases(forceRemoveNull: true);
            UpdateActivities(forceRemoveNull: true);
        }
    }


    /// <summary>
    /// Runs on realm range or frustum changes. The render range is refreshed even during a
    /// translation animation, but spawning and despawning wait until the animation ends.
    /// </summary>
    void OnCameraCoordinateUpdate()
    {
        RefreshRenderRange();

        if (cameraController.IsTranslationAnimating)
        {
            return;
        }
        
        // Spawning only happens while the camera is active and either following or about to stop
        // within four tiles; otherwise the UpdateX calls below only despawn.
        var spawn = cameraController.gameObject.activeSelf && (cameraController.IsFollowing || cameraController.IsStoppingWithin(SPAWN_CAMERA_STOPPING_DISTANCE));
        UpdateMarches(spawn);
        UpdateSites(spawn);
        UpdateSiteCanvases(spawn);
        UpdateActivities(spawn);
        if (spawn)
        {
            // Polling is tied to spawning so a camera sweeping past does not poll every area it
            // crosses.
            UpdateRealm();
        }

        UpdateRealmAmbienceParams();
    }


    /// <summary>
    /// Same as OnCameraCoordinateUpdate but spawns whenever the camera is active, with no animation
    /// or stopping checks.
    /// </summary>
    void OnCameraFieldOfViewUpdate()
    {
        RefreshRenderRange();
        var spawn = cameraController.gameObject.activeSelf;
        UpdateMarches(spawn);
        UpdateSites(spawn);
        UpdateSiteCanvases(spawn);
        UpdateActivities(spawn);

        UpdateRealmAmbienceParams();
    }


    /// <summary>
    /// After a zoom the visible range changes size, so the whole current range is polled and
    /// subscribed without the coordinate check in UpdateRealm.
    /// </summary>
    void OnCameraZoomComplete()
    {
        var range = cameraController.currentRange;
        PollController.Instance.PerformWorldPoll(range, forceUpdate : true);
        SubscriptionController.Instance.SubscribeSegments(range);
    }

    /// <summary>
    /// Polls the world and subscribes segments for the area the camera shows or is about to show,
    /// but only when the chosen coordinate changed since the last poll.
    /// </summary>
    void UpdateRealm(bool bypassPolledSegments = true)
    {
        // Falls back to the last polled coordinate, which makes the comparison below equal and
        // skips the poll when the camera is neither following nor about to stop within two tiles.
        var cameraCoordinate = lastRealmCameraUpdatePollCoordinate;
        if (cameraController.IsFollowing)
        {
            cameraCoordinate = cameraController.currentCenter;
        }
        else if (cameraController.IsStoppingWithin(POLL_CAMERA_STOPPING_DISTANCE))
        {
            cameraCoordinate = cameraController.StoppingCoordinate;
        }

        var realmLoadingIndicator = KrakenScreenController.Instance.realmLoadingIndicator;
        if (realmLoadingIndicator != null && cameraController.gameObject.activeSelf && cameraCoordinate != lastRealmCameraUpdatePollCoordinate)
        {
            lastRealmCameraUpdatePollCoordinate = cameraCoordinate;
            var range = cameraController.currentRange;
            // A stopping camera is polled at its destination: with center (10, 10) and stopping
            // coordinate (12, 11), the current range is shifted by (2, 1).
            if (cameraController.IsStoppingWithin(POLL_CAMERA_STOPPING_DISTANCE))
            {
                var cameraCenter = cameraController.currentCenter;
                range = RealmRange.Shift(range, cameraCoordinate.x - cameraCenter.x, cameraCoordinate.y - cameraCenter.y);
            }
            PollController.Instance.PerformWorldPoll(range, forceUpdate: true);
            SubscriptionController.Instance.SubscribeSegments(range);
        }
    }


    void OnInternetConnectivityUpdate()
    {
        if (ConnectivityStore.Instance.InternetConnected)
        {
            UpdateRealm(bypassPolledSegments : false);
        }
    }

    void OnSubscriptionConnectivityUpdate()
    {
        if (ConnectivityStore.Instance.SubscriptionConnected)
        {
            UpdateRealm(bypassPolledSegments : false);
        }
    }

    void OnMarchesUpdate()
    {
        UpdateMarches();
        UpdateRealmAmbienceParams();
    }

    void OnSitesUpdate()
    {
        UpdateSites();
        UpdateSiteCanvases();
        UpdateRealmAmbienceParams();
    }

    void OnActivityUpdate()
    {
        UpdateActivities();
        UpdateRealmAmbienceParams();
    }

    /// <summary>
    /// Drains pendingMarches at most MARCH_PER_FRAME activations per frame. The first wait lets
    /// keys queued within the same frame be handled in one pass, and each pass takes a fresh
    /// snapshot of renderRange.
    /// </summary>
    IEnumerator SpawnMarches()
    {
        yield return new UnityEngine.WaitForEndOfFrame();
        while (pendingMarches.Count > 0)
        {
            var count = 0;
            List<RealmKey> invalidKeys = new List<RealmKey>();
            var range = renderRange;
            foreach (var marchKey in pendingMarches)
            {
                var valid = false;
                var arrived = false;
                // A key missing from the live marches is looked up in lastMarches and, if found
                // there, activated as arrived.
                var march = RealmStore.Instance.marches.GetValueOrDefault(marchKey);
                if (march == null)
                { // Try last marches
                    march = RealmStore.Instance.lastMarches.GetValueOrDefault(marchKey);
                    arrived = true;
                }
                if (march != null)
                {
                    // A march already in range is activated and, since valid stays false, dropped
                    // from the pending set. One outside range that will pass through it stays
                    // pending and is retried on later passes, which keeps this loop running until
                    // it enters range or stops being valid.
                    if (march.IsInRange(range))
                    {
                        ActivateMarchController(march, arrived);
                        ++count;
                    }
                    else if (march.WillPassRange(range))
                    {
                        valid = true;
                    }
                }
                if (!valid)
                {
                    invalidKeys.Add(marchKey);
                }

                // With seven marches in range, this spreads activation over three frames: 3, 3,
                // then 1. Keys not reached before the break stay pending untouched.
                if (count >= MARCH_PER_FRAME)
                {
                    break;
                }
            }

            // Removal happens after iteration because a HashSet cannot be modified while it is
            // enumerated.
            foreach (var toRemove in invalidKeys) pendingMarches.Remove(toRemove);

            yield return new UnityEngine.WaitForEndOfFrame();
        }
        // Other sets may still be pending, so the indicator takes the combined isLoading rather
        // than false.
        KrakenScreenController.Instance.realmLoadingIndicator.IsSpawning = isLoading;
    }

    /// <summary>
    /// Like SpawnMarches, with up to SITE_PER_FRAME activations per frame, but every key visited is
    /// dropped whether or not it was activated; a site that is missing or out of range is not
    /// retried unless UpdateSites queues it again.
    /// </summary>
    IEnumerator SpawnSites()
    {
        var sites = RealmStore.Instance.sites;
        yield return new UnityEngine.WaitForEndOfFrame();
        while (pendingSites.Count > 0)
        {
            var count = 0;
            List<RealmKey> invalidKeys = new List<RealmKey>();
            var range = renderRange;
            foreach (var siteKey in pendingSites)
            {
                invalidKeys.Add(siteKey); // always remove
                Site site = null;
                if (sites.TryGetValue(siteKey, out site) && site.IsInRange(range))
                {
                    ActivateSiteController(site);
                    ++count;
                }
                if (count >= SITE_PER_FRAME)
                {
                    break;
                }
            }

            foreach (var toRemove in invalidKeys) pendingSites.Remove(toRemove);

            yield return new UnityEngine.WaitForEndOfFrame();
        }
        KrakenScreenController.Instance.realmLoadingIndicator.IsSpawning = isLoading;
    }

    /// <summary>
    /// Spawns site canvases up to SITE_CANVAS_PER_FRAME per frame. A canvas is placed relative to
    /// its site's controller, so a site in range whose controller has not been spawned yet stays
    /// pending and is retried next frame. Missing or out-of-range sites are dropped.
    /// </summary>
    IEnumerator SpawnSiteCanvases()
    {
        var sites = RealmStore.Instance.sites;
        yield return new UnityEngine.WaitForEndOfFrame();
        while (pendingSiteCanvases.Count > 0)
        {
            var count = 0;
            List<RealmKey> invalidKeys = new List<RealmKey>();
            var range = renderRange;
            foreach (var siteKey in pendingSiteCanvases)
            {
                var valid = false;
                Site site = null;
                if (sites.TryGetValue(siteKey, out site) && site.IsInRange(range))
                {
                    // Only spawn site canvas if site controller is available
                    if(siteControllers.GetValueOrNull(siteKey) != null)
                    {
                        ActivateSiteCanvasController(site);
                        ++count;
                    }
                    else
                    {
                        valid = true;
                    }
                }
                if (!valid)
                {
                    invalidKeys.Add(siteKey);
                }

                if (count >= SITE_CANVAS_PER_FRAME)
                {
                    break;
                }
            }

            foreach (var toRemove in invalidKeys) pendingSiteCanvases.Remove(toRemove);

            yield return new UnityEngine.WaitForEndOfFrame();
        }
        KrakenScreenController.Instance.realmLoadingIndicator.IsSpawning = isLoading;
    }
    
    /// <summary>
    /// Same scheme as SpawnSites with a cap of one activation per frame; every visited key is
    /// dropped.
    /// </summary>
    IEnumerator SpawnActivities()
    {
        var activities = RealmStore.Instance.activities;
        yield return new UnityEngine.WaitForEndOfFrame();
        while (pendingActivities.Count > 0)
        {
            var count = 0;
            List<RealmKey> invalidKeys = new List<RealmKey>();
            var range = renderRange;
            foreach (var activityKey in pendingActivities)
            {
                invalidKeys.Add(activityKey); // always remove
                Activity activity = null;
                if (activities.TryGetValue(activityKey, out activity) && activity.IsInRange(range))
                {
                    ActivateActivityController(activity);
                    ++count;
                }
                if (count >= this.ACTIVITY_PER_FRAME)
                {
                    break;
                }
            }

            foreach (var toRemove in invalidKeys) pendingActivities.Remove(toRemove);

            yield return new UnityEngine.WaitForEndOfFrame();
        }
        KrakenScreenController.Instance.realmLoadingIndicator.IsSpawning = isLoading;
    }

    /// <summary>
    /// Reconciles march controllers with the store. A controller is despawned when its march is
    /// known, will not pass through the render range, and belongs to another user, so the player's
    /// own marches are never despawned here. Controllers whose march is absent from the store, such
    /// as arrivals spawned from lastMarches, are kept unless forceRemoveNull is set.
    /// </summary>
    void UpdateMarches(bool spawn=true, bool forceRemoveNull=false)
    {
        var me = UserStore.Instance.gameUser.userId;
        var marches = RealmStore.Instance.marches;
        var range = renderRange;
        
        // Despawns are collected first because DeactivateMarchController removes entries from
        // marchControllers, which is being enumerated.
        System.Collections.Generic.Dictionary<RealmKey, MarchController> marchDespawns = new Dictionary<RealmKey, MarchController>();
        foreach(var entry in this.marchControllers)
        {
            var march = marches.GetValueOrDefault(entry.Key);
            var despawn = march != null && !march.WillPassRange(range) && march.ownerUserId != me;
            if (forceRemoveNull)
            {
                despawn |= march == null;
            }
            if (despawn)
            {
                marchDespawns[entry.Key] = entry.Value;
            }
        }
        foreach(var entry in marchDespawns)
        {
            DeactivateMarchController(entry.Key, entry.Value, force:forceRemoveNull);
            pendingMarches.Remove(entry.Key);
        }

        // Without spawn, nothing new is queued, but the march lines are still refreshed below.
        if (spawn)
        {
            foreach(var entry in marches)
            {
                if (entry.Value.WillPassRange(range) && !marchControllers.ContainsKey(entry.Key))
                {
                    pendingMarches.Add(entry.Key);
                }
            }
            // Only lastMarches newer than the high-water mark are considered, and the mark
            // advances to the newest of them. With a mark of 100 and entries at 90, 120 and 150,
            // only the last two are checked and the mark becomes 150, so each finished march is
            // offered for spawning once.
            var lastMarchesTimestamp = lastLastObjectTimestamp;
            foreach(var entry in RealmStore.Instance.lastMarches)
            {
                if (entry.Value.timestamp > lastLastObjectTimestamp)
                {
                    if (entry.Value.timestamp > lastMarchesTimestamp)
                    {
                        lastMarchesTimestamp = entry.Value.timestamp;
                    }
                    if (entry.Value.IsInRange(range) && !marchControllers.ContainsKey(entry.Key))
                    {
                        pendingMarches.Add(entry.Key);
                    }
                }
            }
            lastLastObjectTimestamp = lastMarchesTimestamp;
            if (pendingMarches.Count > 0)
            {
                CoroutineRunner.Instance.StartCoroutine(SpawnMarches, this);
            }
        }
        if (indicatorsController != null && indicatorsController.isActiveAndEnabled)
        {
            indicatorsController.UpdateMarchLines(range, objectsContainer.transform, spawn);
        }
    }


    /// <summary>
    /// Reuses the existing controller for the key or takes one from the pool, parenting it under
    /// the objects container while keeping its world position. Setup runs in both cases, so calling
    /// this again refreshes an already active controller.
    /// </summary>
    void ActivateMarchController(March march, bool arrived)
    {
        var key = march.key;
        MarchController controller = null;
        if (!this.marchControllers.TryGetValue(key, out controller))
        {
            controller = this.marchPool.GetObject<MarchController>();
            controller.transform.SetParent(objectsContainer.transform, true);
            this.marchControllers[key] = controller;
        }
        controller.Setup(march, arrived);
    }


    /// <summary>
    /// doNotRemove is for callers that already removed the dictionary entry, as OnLeaveRealm does.
    /// The entry is removed before the null check, so even a null controller leaves no stale key.
    /// </summary>
    void DeactivateMarchController(RealmKey marchKey, MarchController marchController, bool force=false, bool doNotRemove = false)
    {
        if (!doNotRemove)
        {
            RemoveMarchController(marchKey);
        }
        if (marchController == null)
        {
            return;
        }
        marchController.Deactivate(force);
    }


    public void RemoveMarchController(RealmKey marchKey)
    {
        this.marchControllers.Remove(marchKey);
    }


    /// <summary>
    /// Same despawn rule as UpdateMarches, but visibility is judged by the frustum range. New sites
    /// are queued only if they lie within the render range (from the store's range query) and also
    /// inside the frustum.
    /// </summary>
    void UpdateSites(bool spawn=true, bool forceRemoveNull = false)
    {
        var me = UserStore.Instance.gameUser.userId;
        var sites = RealmStore.Instance.sites;
        var renderRange = this.renderRange;
        var frustumRange = rangeController.frustumRange;

        System.Collections.Generic.Dictionary<RealmKey, SiteController> siteDespawns = new Dictionary<RealmKey, SiteController>();
        foreach (var entry in this.siteControllers)
        {
            var site = sites.GetValueOrDefault(entry.Key);
            var despawn = site != null && !site.IsInFrustumRange(frustumRange) && site.ownerUserId != me;
            if (forceRemoveNull)
            {
                despawn |= site == null;
            }
            if (despawn)
            {
                siteDespawns[entry.Key] = entry.Value;
            }
        }
        foreach (var entry in siteDespawns)
        {
            DeactivateSiteController(entry.Key, entry.Value, force : forceRemoveNull);
            pendingSites.Remove(entry.Key);
        }

        if (spawn)
        {
            var nearbySites = RealmStore.Instance.GetSitesInRange(renderRange);
            foreach(var site in nearbySites)
            {
                var key = site.key;
                if (site.IsInFrustumRange(frustumRange) && !siteControllers.ContainsKey(key))
                {
                    pendingSites.Add(key);
                }
            }
            if (pendingSites.Count > 0)
            {
                CoroutineRunner.Instance.StartCoroutine(SpawnSites, this);
            }
        }
    }


    /// <summary>
    /// Besides reusing or pooling a controller, this marks the site's tile as occupied in the prop
    /// layout; DeactivateSiteController clears the same tile.
    /// </summary>
    void ActivateSiteController(Site site)
    {
        var key = site.key;
        SiteController controller = null;
        if (!this.siteControllers.TryGetValue(key, out controller))
        {
            controller = this.sitePool.GetObject<SiteController>();
            controller.transform.SetParent(objectsContainer.transform, true);
            this.siteControllers[key] = controller;
        }
        this.propLayoutController.SetTileOccupied(site.x, site.y, true);
        controller.Setup(site);
    }

    void DeactivateSiteController(RealmKey siteKey, SiteController siteController, bool force=false, bool doNotRemove = false)
    {
        if (!doNotRemove)
        {
            RemoveSiteController(siteKey);
        }
        if (siteController == null)
        {
            return;
        }

        // The tile coordinates are read from the controller's site before Deactivate runs, and the
        // tile is marked free only afterwards.
        var x = siteController.site.x;
        var y = siteController.site.y;
        siteController.Deactivate(force);
        this.propLayoutController.SetTileOccupied(x, y, false);
    }


    public void RemoveSiteController(RealmKey siteKey)
    {
        this.siteControllers.Remove(siteKey);
    }

    /// <summary>
    /// Mirrors UpdateSites for site canvases, with the same frustum-based despawn and
    /// render-plus-frustum spawn rules, keyed by the site key.
    /// </summary>
    void UpdateSiteCanvases(bool spawn=true, bool forceRemoveNull = false)
    {
        var me = UserStore.Instance.gameUser.userId;
        var sites = RealmStore.Instance.sites;
        var renderRange = this.renderRange;
        var frustumRange = rangeController.frustumRange;

        System.Collections.Generic.Dictionary<RealmKey, SiteCanvasController> siteCanvasDespawns = new Dictionary<RealmKey, SiteCanvasController>();
        foreach (var entry in this.siteCanvasControllers)
        {
            var siteKey = entry.Key;
            var site = sites.GetValueOrDefault(siteKey);
            var despawn = site != null && !site.IsInFrustumRange(frustumRange) && site.ownerUserId != me;
            if (forceRemoveNull)
            {
                despawn |= site == null;
            }
            if (despawn)
            {
                siteCanvasDespawns[siteKey] = entry.Value;
            }
        }
        foreach (var entry in siteCanvasDespawns)
        {
            DeactivateSiteCanvasController(entry.Key, entry.Value, force : forceRemoveNull);
            pendingSiteCanvases.Remove(entry.Key);
        }

        if (spawn)
        {
            var nearbySites = RealmStore.Instance.GetSitesInRange(renderRange);
            foreach(var site in nearbySites)
            {
                var siteKey = site.key;
                if (site.IsInFrustumRange(frustumRange) && !siteCanvasControllers.ContainsKey(siteKey))
                {
                    pendingSiteCanvases.Add(siteKey);
                }
            }
            if (pendingSiteCanvases.Count > 0)
            {
                CoroutineRunner.Instance.StartCoroutine(SpawnSiteCanvases, this);
            }
        }
    }


    /// <summary>
    /// Re-places both canvas layers over the site; does nothing unless the site has both a site
    /// controller and a site canvas controller.
    /// </summary>
    public void UpdateSiteCanvas(Site site)
    {
        if (site == null)
        {
            return;
        }
        var key = site.key;
        SiteCanvasController siteCanvasController = null;
        SiteController siteController;
        if (siteControllers.TryGetValue(key, out siteController) && siteController != null &&
            siteCanvasControllers.TryGetValue(key, out siteCanvasController) && siteCanvasController != null)
        {
            var siteTransform = siteController.transform;
            AddSiteCanvasLayer(siteTransform, siteCanvasController.imageLayer.transform, imageCanvas);
            AddSiteCanvasLayer(siteTransform, siteCanvasController.textLayer.transform, labelCanvas);
        }
    }


    /// <summary>
    /// A canvas cannot exist without its site controller: in that case this logs, destroys any
    /// canvas already registered for the key and returns. Otherwise it reuses or pools the canvas,
    /// places its layers over the site, then assigns the site.
    /// </summary>
    void ActivateSiteCanvasController(Site site)
    {
        var key = site.key;
        SiteCanvasController siteCanvasController = null;
        SiteController siteController;
        if (!this.siteControllers.TryGetValue(key, out siteController))
        {
            Logging.LogError("Tried to active site canvas without corresponding site controller.");
            if(siteCanvasControllers.TryGetValue(key, out siteCanvasController) && siteCanvasController != null)
            {
                siteCanvasController.Destroy();
            }
            return;
        }
        if (!this.siteCanvasControllers.TryGetValue(key, out siteCanvasController))
        {
            siteCanvasController = siteCanvasPool.GetObject<SiteCanvasController>();
            this.siteCanvasControllers[key] = siteCanvasController;
        }
        var siteTransform = siteController.transform;
        AddSiteCanvasLayer(siteTransform, siteCanvasController.imageLayer.transform, imageCanvas);
        AddSiteCanvasLayer(siteTransform, siteCanvasController.textLayer.transform, labelCanvas);
        siteCanvasController.Site = site;
    }


    /// <summary>
    /// Moves one canvas layer onto the given canvas at the site's local position, facing the same
    /// way as the camera and uniformly scaled. It then picks a sibling index so the layer draws in
    /// order of its y position among the canvas's children.
    /// </summary>
    void AddSiteCanvasLayer(Transform siteTransform, Transform layerTransform, Transform canvasTransform)
    {
        var cameraTransform = cameraController.transform;
        // false keeps local values instead of world position, so the local position, rotation and
        // scale set next are what apply on the canvas.
        layerTransform.SetParent(canvasTransform, false);
        layerTransform.localPosition = siteTransform.localPosition;
        layerTransform.localEulerAngles = cameraTransform.localEulerAngles;
        layerTransform.localScale = Vector3.one * 0.012f;
        layerTransform.SetSiblingIndex(Mathf.FloorToInt(-layerTransform.localPosition.y));
        var y = layerTransform.localPosition.y;
        // The layer goes to the index of the first child, in current sibling order, whose y is
        // below its own, or to the last index if none is. Since later siblings draw over earlier
        // ones on a canvas, lower layers end up drawn over higher ones when the other children are
        // already ordered.
        var siblingIndex = canvasTransform.childCount-1;
        foreach (Transform child in canvasTransform)
        {
            if (child.localPosition.y < y)
            {
                siblingIndex = child.GetSiblingIndex();
                break;
            }
        }
        layerTransform.SetSiblingIndex(siblingIndex);
    }


    /// <summary>
    /// Canvases are destroyed through their controller rather than deactivated like the other
    /// controller kinds.
    /// </summary>
    void DeactivateSiteCanvasController(RealmKey siteKey, SiteCanvasController siteCanvasController, bool force=false, bool doNotRemove = false)
    {
        if (!doNotRemove)
        {
            RemoveSiteCanvasController(siteKey);
        }
        if (siteCanvasController == null)
        {
            return;
        }
        siteCanvasController.Destroy();
    }


    public void RemoveSiteCanvasController(RealmKey siteKey)
    {
        this.siteCanvasControllers.Remove(siteKey);
    }

    /// <summary>
    /// Mirrors UpdateSites for activities, except that candidates for spawning come from all store
    /// activities inside the frustum; SpawnActivities then checks the render range.
    /// </summary>
    void UpdateActivities(bool spawn=true, bool forceRemoveNull = false)
    {
        var me = UserStore.Instance.gameUser.userId;
        var activities = RealmStore.Instance.activities;
        var renderRange = this.renderRange;
        var frustumRange = rangeController.frustumRange;

        System.Collections.Generic.Dictionary<RealmKey, ActivityController> activityDespawns = new Dictionary<RealmKey, ActivityController>();
        foreach (var entry in this.activityControllers)
        {
            var activityKey = entry.Key;
            var activity = activities.GetValueOrDefault(activityKey);
            var dispawn = activity != null && !activity.IsInFrustumRange(frustumRange) && activity.ownerUserId != me;
            if (forceRemoveNull)
            {
                dispawn |= activity == null;
            }
            if (dispawn)
            {
                activityDespawns[entry.Key] = entry.Value;
            }
        }
        foreach (var entry in activityDespawns)
        {
            DeactivateActivityController(entry.Key, entry.Value, force : forceRemoveNull);
            pendingActivities.Remove(entry.Key);
        }

        if (spawn)
        {
            foreach(var entry in activities)
            {
                if (entry.Value.IsInFrustumRange(frustumRange) && !activityControllers.ContainsKey(entry.Key))
                {
                    pendingActivities.Add(entry.Key);
                }
            }
            if (pendingActivities.Count > 0)
            {
                CoroutineRunner.Instance.StartCoroutine(SpawnActivities, this);
            }
        }
    }


    /// <summary>
    /// Only combat and resource-gathering activities get a controller; any other type is left
    /// without one, and nothing is registered or set up. A new controller is registered both by
    /// activity key and under its site key, creating the per-site dictionary on first use.
    /// </summary>
    void ActivateActivityController(Activity activity)
    {
        var key = activity.key;
        ActivityController controller = null;
        if (!this.activityControllers.TryGetValue(key, out controller))
        {
            if (activity.activityType == ActivityType.COMBAT)
            {
                controller = this.combatPool.GetObject<ActivityController>();
            }
            else if (activity.activityType == ActivityType.RESOURCE_GATHERING)
            {
                controller = this.gatheringPool.GetObject<ActivityController>();
            }
            if(controller != null)
            {
                controller.transform.SetParent(objectsContainer.transform, true);
                var siteKey = activity.siteKey;
                this.activityControllers[key] = controller;
                System.Collections.Generic.Dictionary<RealmKey, ActivityController> activityControllersBySite = null;
                if (!this.activityControllersBySite.TryGetValue(siteKey, out activityControllersBySite))
                {
                    activityControllersBySite = new Dictionary<RealmKey, ActivityController>();
                    this.activityControllersBySite[siteKey] = activityControllersBySite;
                }
                activityControllersBySite[key] = controller;
            }
        }
        if (controller != null)
        {
            controller.Setup(activity);
        }
    }
    

    /// <summary>
    /// The site key comes from the controller's activity; with a null controller it stays null and
    /// only the flat activityControllers entry is removed.
    /// </summary>
    void DeactivateActivityController(RealmKey activityKey, ActivityController activityController, bool force=false, bool doNotRemove = false)
    {
        if (!doNotRemove)
        {
            RealmKey activitySiteKey = null;
            if (activityController != null)
            {
                activitySiteKey = activityController.activity.siteKey;
            }
            RemoveActivityController(activityKey, activitySiteKey);
        }
        if (activityController == null)
        {
            return;
        }
        activityController.Deactivate(force);
    }


    /// <summary>
    /// Removes the activity from both maps. A per-site dictionary left empty stays in
    /// activityControllersBySite.
    /// </summary>
    public void RemoveActivityController(RealmKey activityKey, RealmKey activitySiteKey)
    {
        this.activityControllers.Remove(activityKey);
        Dictionary<RealmKey, ActivityController> activityControllersBySite = null;
        if (activitySiteKey != null && this.activityControllersBySite.TryGetValue(activitySiteKey, out activityControllersBySite))
        {
            activityControllersBySite.Remove(activityKey);
        }
    }

    public MarchController GetMarchController(int objectType, int objectId)
    {
        return GetMarchController(RealmObject.GetObjectKey(objectType, objectId));
    }
    /// <summary>
    /// Runs UpdateMarches first, which despawns and queues but does not activate, so a march queued
    /// by this call still returns null until SpawnMarches reaches it.
    /// </summary>
    public MarchController GetMarchController(RealmKey key)
    {
        UpdateMarches();
        return this.marchControllers.GetValueOrDefault(key);
    }
    public SiteController GetSiteController(int objectType, int objectId)
    {
        return GetSiteController(RealmObject.GetObjectKey(objectType, objectId));
    }
    public SiteController GetSiteController(RealmKey key)
    {
        return this.siteControllers.GetValueOrDefault(key);
    }
    public SiteCanvasController GetSiteCanvasController(int objectType, int objectId)
    {
        return GetSiteCanvasController(RealmObject.GetObjectKey(objectType, objectId));
    }
    public SiteCanvasController GetSiteCanvasController(RealmKey key)
    {
        return this.siteCanvasControllers.GetValueOrDefault(key);
    }
    public ActivityController GetActivityController(int objectType, int objectId)
    {
        return GetActivityController(RealmObject.GetObjectKey(objectType, objectId));
    }
    public ActivityController GetActivityController(RealmKey key)
    {
        return this.activityControllers.GetValueOrDefault(key);
    }
    public Dictionary<RealmKey, ActivityController> GetSiteActivityControllers(int objectType, int objectId)
    {
        return GetSiteActivityControllers(RealmObject.GetObjectKey(objectType, objectId));
    }
    /// <summary>
    /// Returns the dictionary held in activityControllersBySite itself, or null when no activity
    /// controller was ever registered for that site.
    /// </summary>
    public Dictionary<RealmKey, ActivityController> GetSiteActivityControllers(RealmKey key)
    {
        return this.activityControllersBySite.GetValueOrDefault(key);
    }

    /// <summary>
    /// Jewel rewards map to the jewel pool; resource rewards with id 1, 2 or 3 map to the gold,
    /// food and ore pools; any other combination returns null.
    /// </summary>
    public ObjectPool GetObjectPoolForReward(Reward.Type rewardType, int rewardId)
    {
        ObjectPool pool = null;
        switch (rewardType)
        {
            case Reward.Type.JEWEL:
                pool = this.jewelGatheringAnimationPool;
                break;
                
            case Reward.Type.RESOURCE:
                if (rewardId == 1) pool = this.goldGatheringAnimationPool;
                else if (rewardId == 2) pool = this.foodGatheringAnimationPool;
                else if (rewardId == 3) pool = this.oreGatheringAnimationPool;
                break;

            default:
                break;
        }
        return pool;
    }

    /// <summary>
    /// Samples the tiles around the camera and the player's own marches and combats in the render
    /// range, and passes biome fractions and three flags to the audio controllers. Skipped while
    /// the store menu is open or when called again within the audio controller's update interval.
    /// </summary>
    void UpdateRealmAmbienceParams()
    {
        if(KrakenScreenController.Instance.IsMenuActive<StoreMenuController>() || (UnityEngine.Time.time - lastAmbienceUpdateTime) < BackgroundAudioSequenceController.PARAMETER_UPDATE_INTERVAL)
        {
            return;
        }
        lastAmbienceUpdateTime = UnityEngine.Time.time;
        var map = RealmStore.Instance.currentWorldMap;
        var cameraComponent = cameraController.currentCenter;
        // A square of AMBIENCE_RADIUS tiles on each side of the center, clamped to the map: up to
        // 7 by 7 tiles, but a center at x = 1 covers only x 0 to 4, giving 5 columns.
        var leftTileX = Mathf.Max(cameraComponent.x - AMBIENCE_RADIUS, 0);
        var rightTileX = Mathf.Min(cameraComponent.x + AMBIENCE_RADIUS, map.width - 1);
        var topTileY = Mathf.Max(cameraComponent.y - AMBIENCE_RADIUS, 0);
        var bottomTileY = Mathf.Min(cameraComponent.y + AMBIENCE_RADIUS, map.height - 1);

        realmTileCounts.Clear();
        // Seeding every biome of the current world with zero makes absent biomes report 0. Each
        // tile name, after remapping, must already be a key here, because += on the indexer needs
        // an existing entry.
        foreach (var realmBiome in RealmStore.Instance.CurrentWorld.biomes.Keys)
        {
            realmTileCounts[realmBiome] = 0;
        }
        for (var i = topTileY; i <= bottomTileY; i++) 
        {
            for (var j = leftTileX; j <= rightTileX; j++) 
            {
                var tileType = map.GetTileData(j, i).tileType.name;
                // Temporary solution for changed tile names, while art checkin for new tiles is pending
                string newTileType;
                if (legacyRealmTileNameMapping.TryGetValue(tileType, out newTileType))
                {
                    tileType = newTileType;
                }
                realmTileCounts[tileType] += 1;
            }
        }

        // Summed as a float so the divisions below yield fractions: 12 water tiles out of 49 gives
        // about 0.245.
        float totalTiles = 0;

        foreach (var count in realmTileCounts.Values)
        {
            totalTiles += count;
        }

        var me = UserStore.Instance.gameUser.userId;
        var time = TimeSyncStore.Instance.CurrentServerTime;
        bool marchSending = false;
        bool marchReturning = false;
        bool inCombat = false;

        var marches = RealmStore.Instance.marches.Values as System.Collections.Generic.IEnumerable<March>;
        foreach(var march in marches)
        {
            // Only the player's own marches in the render range, and only the two march types
            // below, affect the flags.
            if (march.OwnedByMe && march.IsInRange(renderRange)) 
            {
                if(march.marchType == MarchType.USER_OFFENSIVE_STATIC || march.marchType == MarchType.USER_DEFENSIVE)
                {
                    // A march heading home that has not yet reached its destination counts as
                    // returning and is not also counted as sending.
                    if(time <= march.DestinationDateTime && march.destinationSiteObjectType == ObjectType.USER_REALM && march.destinationSiteObjectId == me) 
                    {
                        marchReturning = true;
                        continue;
                    }

                    if(march.SourceDateTime <= time)
                    {
                        marchSending = true;
                    }
                }
            }
        }

        var activities = RealmStore.Instance.activities.Values as System.Collections.Generic.IEnumerable<Activity>;
        foreach(var activity in activities)
        {
            // Combat counts only while the current time lies between the scheduled or start time
            // and the end time, both of which must be set; the first match ends the scan.
            if(activity.activityType == ActivityType.COMBAT && activity.OwnedByMe && activity.IsInRange(renderRange)) 
            {                
                if(activity.ScheduledOrStartDateTime != null && activity.ScheduledOrStartDateTime <= time)
                {
                    if(activity.EndDateTime != null && time <= activity.EndDateTime) 
                    {
                        inCombat = true;
                        break;
                    }
                }
            }
        }

        // The seven biome keys read here must exist in realmTileCounts, which is seeded from the
        // current world's biomes.
        BackgroundAudioStateController.Instance.SetAmbienceRealmParams(realmTileCounts["water"]/totalTiles,
                                                                        realmTileCounts["beach"]/totalTiles,
                                                                        realmTileCounts["lava"]/totalTiles,
                                                                        realmTileCounts["Badlands"]/totalTiles,
                                                                        realmTileCounts["Grasslands"]/totalTiles,
                                                                        realmTileCounts["Swamp"]/totalTiles,
                                                                        realmTileCounts["Ice"]/totalTiles,
                                                                        marchSending,
                                                                        marchReturning,
                                                                        inCombat);

        BackgroundAudioStateController.Instance.UpdateRealmState(inCombat, marchSending, marchReturning);
    }

    /// <summary>
    /// The three Instantiate helpers take instances from their pools; none of them goes through the
    /// prefab-name pool of GetRealmComponent.
    /// </summary>
    public RealmCharacterController InstantiateRealmCharacter()
    {
        return characterPool.GetObject<RealmCharacterController>();
    }

    public RealmDragonController InstantiateRealmDragon()
    {
        return dragonPool.GetObject<RealmDragonController>();
    }

    public RealmTroopController InstantiateRealmTroop()
    {
        return troopPool.GetObject<RealmTroopController>();
    }
}
