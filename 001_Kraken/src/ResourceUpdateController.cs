/*
 * Runs two resource flows on one instance. In passive production, a coroutine ticks at a rate
 * derived from land buildings and production attributes, advances server resource amounts by rate
 * times elapsed time, and notifies per-type listeners. In tap creation, CreateResource accumulates
 * per-type amounts and a count, then sends them in one server request after a configured delay or
 * on pause. Listener sets exist for every ResourceType from Awake onward. Syncs run one at a time:
 * requests made while one is in flight queue their callbacks and run in turn.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using JALMELIO;
using JALMELIO.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ResourceUpdateController : SingletonBehaviour<ResourceUpdateController>
{
    public delegate void ResourceCreationCallback(ResourceType resourceType);
    /// <summary>
    /// The coroutine passes the tick delay it waited on as timeDelta, not the measured elapsed
    /// time.
    /// </summary>
    public delegate void PassiveResourceCallback(ResourceType resourceType, float timeDelta);

    /// <summary>
    /// Holds one HashSet per ResourceType, filled in Awake; a callback added twice is stored once,
    /// and invocation order is unspecified.
    /// </summary>
    Dictionary<ResourceType, HashSet<ResourceCreationCallback>> resourceCreationListeners;
    /// <summary>
    /// True while a delayed ScheduledSyncCreatedResources call is pending, so only the first
    /// creation in a window starts the timer.
    /// </summary>
    bool pendingSync;
    /// <summary>
    /// Counts creations not yet confirmed by the server; a sync sends this value, and a successful
    /// request subtracts only the number it carried.
    /// </summary>
    int currentCreations;
    /// <summary>
    /// Holds the success and failure callbacks of sync requests made while another request was in
    /// flight, replayed in arrival order.
    /// </summary>
    Queue<JALMELIO.Tuple<RemoteSuccessCallback<JObject>,RemoteFailureCallback<JObject>>> syncCreatedResourcesQueue = new Queue<JALMELIO.Tuple<RemoteSuccessCallback<JObject>, RemoteFailureCallback<JObject>>>();
    /// <summary>
    /// Set while a creation request is outstanding; both its success and failure handlers clear it.
    /// </summary>
    bool isSyncingResources;

    Dictionary<ResourceType, HashSet<PassiveResourceCallback>> passiveResourceListeners;
    /// <summary>
    /// Prevents a second ResourceUpdateCoroutine from starting; every place that stops coroutines
    /// resets it.
    /// </summary>
    bool coroutineRunning;
    /// <summary>
    /// Holds the Time.time of the last applied tick; zero means no tick has run yet.
    /// </summary>
    float previousUpdateTime;

    /// <summary>
    /// Caps the passive tick frequency: with a cap of 2, ticks never come faster than every 0.5
    /// seconds, however high production is.
    /// </summary>
    [Header("Resource Creation Limitations")]
    public int passiveTicksPerSecondMax = 2;

    /// <summary>
    /// currentTickDelay is the delay the running wait used; nextTickDelay is the value OnLandUpdate
    /// last computed, applied at the next wait.
    /// </summary>
    float currentTickDelay = 1f;
    float nextTickDelay = 1f;


    void Awake()
    {
        // A second instance destroys its own GameObject and leaves the existing singleton
        // untouched.
        if (SingletonBehaviour<ResourceUpdateController>._instance != null && SingletonBehaviour<ResourceUpdateController>._instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            resourceCreationListeners = new Dictionary<ResourceType, HashSet<ResourceCreationCallback>>(new ResourceTypeEqualityComparer());
            passiveResourceListeners = new Dictionary<ResourceType, HashSet<PassiveResourceCallback>>(new ResourceTypeEqualityComparer());

            // Creating a set for every enum value lets the observe, remove and notify methods
            // index the dictionaries without key checks.
            foreach (ResourceType resource in Enum.GetValues(typeof (ResourceType)))
            {
                resourceCreationListeners[resource] = new HashSet<ResourceCreationCallback>();
                passiveResourceListeners[resource] = new HashSet<PassiveResourceCallback>();
            }

            // Recomputes the tick rate whenever lands change, and once now for lands already
            // loaded. This may start the coroutine before OnEnable, which then sees
            // coroutineRunning and does not start a second one.
            LandStore.Instance.lands.Observe(OnLandUpdate);
            OnLandUpdate();

            // Assigned last, so the instance is published only after its dictionaries exist.
            SingletonBehaviour<ResourceUpdateController>.Instance = this;
        }
    }

    void Start()
    {
        // Flushes unsynced creations when the application pauses.
        KrakenApplication.Instance.OnApplicationPaused += OnApplicationPaused;
    }

    void OnEnable()
    {
        if (!coroutineRunning)
        {
            StartCoroutine(ResourceUpdateCoroutine());
        }
    }

    void OnDisable()
    {
        // Also ends the passive tick loop. previousUpdateTime is kept, so the first tick after
        // re-enabling includes the disabled time in its amounts.
        StopAllCoroutines();
        coroutineRunning = false;
    }


    #region Passive Resource Creation
    /// <summary>
    /// Register to get notified when passive resources are being created
    /// </summary>
    /// <param name="resourceType">The type of resource to observe</param>
    /// <param name="callback">A callback method to invoke when the resource is created</param>
    public void ObservePassiveResources(ResourceType resourceType, PassiveResourceCallback callback)
    {
        // Only defined ResourceType values have entries, and only after Awake; any other key
        // throws.
        passiveResourceListeners[resourceType].Add(callback);
    }

    /// <summary>
    /// Stop getting notified when passive resources are being created
    /// </summary>
    /// <param name="resourceType">The type of resource to observe</param>
    /// <param name="callback">A callback method to invoke when the resource is created</param>
    public void RemovePassiveResourceObservation(ResourceType resourceType, PassiveResourceCallback callback)
    {
        passiveResourceListeners[resourceType].Remove(callback);
    }

    /// <summary>
    /// Notifies all callbacks that a resource has been created
    /// </summary>
    /// <param name="resourceType">The type of resource that was created</param>
    /// <param name="timeDelta">The tick delay of the passive update</param>
    public void NotifyPassiveResourceObservers(ResourceType resourceType, float timeDelta)
    {
        if (passiveResourceListeners[resourceType].Count > 0)
        {
            // Listeners are copied into an array first, so a callback may add or remove listeners
            // while dispatch is running without breaking it.
            PassiveResourceCallback[] callbacks = new PassiveResourceCallback[passiveResourceListeners[resourceType].Count];
            passiveResourceListeners[resourceType].CopyTo(callbacks, 0);
            
            for (int i = 0; i < callbacks.Length; i++)
            {
                callbacks[i].Invoke(resourceType, timeDelta);
            }
        }
    }

    /// <summary>
    /// Shortcut method for removing all passive resource callbacks
    /// </summary>
    public void ClearPassiveResourceObservation()
    {
        foreach (ResourceType resource in Enum.GetValues(typeof (ResourceType)))
        {
            passiveResourceListeners[resource].Clear();
        }
    }

    /// <summary>
    /// Update passive resources
    /// </summary>
    public void OnLandUpdate()
    {
        // maxDPS stays 0 unless some land has a building that is found in the tech tree with stats
        // for its level. Then it becomes the largest RES{n}_PRODUCTION attribute across all
        // resource types.
        float maxDPS = 0;

        foreach (Land land in LandStore.Instance.lands.Values)
        {
            if (land != null && land.userBuilding != null)
            {
                Building building = null;
                BuildingStats stats = null;

                // An unknown building or level is logged and that land is skipped; the scan
                // continues.
                if (!TechTreeStore.Instance.techTree.buildings.TryGetValue(land.userBuilding.levelRegenUnitId, out building))
                {
                    Logging.LogError("ResourceUpdateController: Building id {0} doesn't exist", land.userBuilding.levelRegenUnitId);
                    continue;
                }

                if (!building.stats.TryGetValue(land.userBuilding.level, out stats))
                {
                    Logging.LogError("ResourceUpdateController: Building id {0} doesn't have stats for level", land.userBuilding.levelRegenUnitId, land.userBuilding.level);
                    continue;
                }

                if (stats != null)
                {  
                    foreach (ResourceType resource in Enum.GetValues(typeof(ResourceType)))
                    {
                        var attrStore = AttributeStore.Instance;
                        float dps = attrStore.Query(attrStore.ParseAttributeType("RES{0}_PRODUCTION", (int) resource, 0), 0);
                        maxDPS = Mathf.Max(maxDPS, dps);
                    }
                }
            }
        }

        if (maxDPS > 0)
        {
            // Example: maxDPS 5 with a cap of 2 gives min 2, so a 0.5 s delay; maxDPS 0.5 gives a
            // 2 s delay.
            nextTickDelay = 1f/Mathf.Min(maxDPS, passiveTicksPerSecondMax);

            if (!coroutineRunning)
            {
                StartCoroutine(ResourceUpdateCoroutine());
            }
        }
        else
        {
            // With no production, the loop is stopped rather than left ticking at the old rate.
            StopAllCoroutines();
            coroutineRunning = false;
        }
    }

    /// <summary>
    /// Coroutine for periodic passive resource creation
    /// </summary>
    /// <returns>IEnumerator</returns>
    IEnumerator ResourceUpdateCoroutine()
    {
        coroutineRunning = true;

        var res = Singleton<ResourceStore>.Instance;
        
        // Seeded only on the first run, so a restarted coroutine measures time from the last tick.
        if (previousUpdateTime == 0)
        {
            previousUpdateTime = Time.time;
        }
        
        while (true)
        {
            // Captured before the wait, so observers receive the delay this tick actually used
            // even if OnLandUpdate changes nextTickDelay meanwhile.
            currentTickDelay = nextTickDelay;
            yield return new WaitForSeconds(nextTickDelay);

            if (!res.productionInterrupted)
            {
                // Elapsed time is measured rather than assumed, so late frames still add the right
                // amount.
                float timeDelta = Time.time - previousUpdateTime;
                previousUpdateTime = Time.time;

                // Updates for one tick sit between BeginTransaction and CommitTransaction on
                // displayedResources.
                res.displayedResources.BeginTransaction();

                // Keys are copied because the loop assigns entries in serverResources while
                // iterating.
                var keys = new List<int>(res.serverResources.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    int resource = keys[i];

                    var displayedRes = res.displayedResources[resource];
                    // Resources whose displayed amount has reached their production cap are
                    // skipped for this tick.
                    if (displayedRes.productionCap != null && displayedRes.amount >= displayedRes.productionCap)
                    {
                        continue;
                    }

                    var passiveRes = res.serverResources[resource];
                    // Example: amount 100, rate 2, timeDelta 0.5 gives 101. A productionCap of
                    // 100.5 clamps it to 100.5, and a smaller cap clamps it further.
                    float amount = passiveRes.amount + passiveRes.rate*timeDelta;

                    if (passiveRes.productionCap != null)
                    {
                        amount = Mathf.Min(amount, (float)passiveRes.productionCap);
                    }

                    if (passiveRes.cap != null)
                    {
                        amount = Mathf.Min(amount, (float)passiveRes.cap);
                    }

                    // Observers are notified only on a real change, so a resource held at its cap
                    // produces no notifications.
                    if(passiveRes.amount != amount)
                    {
                        // The stored resource is replaced with a modified copy instead of being
                        // edited in place.
                        var newRes = Resource.DeepCopy(passiveRes);
                        newRes.amount = amount;
                        
                        res.serverResources[resource] = newRes;
                        NotifyPassiveResourceObservers((ResourceType) resource, currentTickDelay);
                    }
                    
                }

                res.displayedResources.CommitTransaction(false);
            }
            else
            {
                // While production is interrupted, the clock is reset each tick, so the
                // interrupted time is never credited afterwards.
                previousUpdateTime = Time.time;
            }
        }
    }
    #endregion

    #region Created Resources
    /// <summary>
    /// Register to get notified when resources are being created
    /// </summary>
    /// <param name="resourceType">The type of resource to observe</param>
    /// <param name="callback">A callback method to invoke when the resource is created</param>
    public void ObserveResourceCreations(ResourceType resourceType, ResourceCreationCallback callback)
    {
        resourceCreationListeners[resourceType].Add(callback);
    }

    /// <summary>
    /// Stop getting notified when resources are being created
    /// </summary>
    /// <param name="resourceType">The type of resource to observe</param>
    /// <param name="callback">A callback method to invoke when the resource is created</param>
    public void RemoveResourceCreationObservation(ResourceType resourceType, ResourceCreationCallback callback)
    {
        resourceCreationListeners[resourceType].Remove(callback);
    }

    /// <summary>
    /// Notifies all callbacks that a resource has been created
    /// </summary>
    /// <param name="resourceType">The type of resource that was created</param>
    public void NotifyResourceCreationObservers(ResourceType resourceType)
    {
        // Uses the same copy-then-invoke pattern as passive notifications, so callbacks may change
        // the listener set safely.
        if (resourceCreationListeners[resourceType].Count > 0)
        {
            ResourceCreationCallback[] callbacks = new ResourceCreationCallback[resourceCreationListeners[resourceType].Count];
            resourceCreationListeners[resourceType].CopyTo(callbacks, 0);
            
            for (int i = 0; i < callbacks.Length; i++)
            {
                callbacks[i].Invoke(resourceType);
            }
        }
    }

    /// <summary>
    /// Shortcut method for removing all resource creation callbacks
    /// </summary>
    public void ClearResourceCreationObservation()
    {
        foreach (ResourceType resource in Enum.GetValues(typeof(ResourceType)))
        {
            resourceCreationListeners[resource].Clear();
        }
    }

    /// <summary>
    /// Create a resource!
    /// </summary>
    /// <param name="resourceType">The type of resource to create</param>
    public void CreateResource(ResourceType resourceType)
    {
        // Can't create resources if there are too many queued
        if(currentCreations > Singleton<ResourceStore>.Instance.maxCreationsPerSync)
        {
            // With maxCreationsPerSync of 10, the check passes for counts 0 through 10, so 11
            // creations are accepted. Later taps are then dropped until a successful sync lowers
            // the count.
            return;
        }

        var attrStore = AttributeStore.Instance;
        float amount = attrStore.Query(attrStore.ParseAttributeType("RES{0}_PER_TAP", (int) resourceType, 0), 0);
        // The attribute is scaled down by 100: a value of 250 yields 2.5 per creation. Zero or
        // negative values create nothing and leave the count unchanged.
        amount /= 100f;

        if(amount <= 0)
        {
            return;
        }

        if (Singleton<ResourceStore>.Instance.modifiedResourceAmounts.ContainsKey((int) resourceType)){
            amount += Singleton<ResourceStore>.Instance.modifiedResourceAmounts[(int) resourceType];
        }
        // Amounts accumulate per type in ResourceStore until a successful sync subtracts what was
        // sent.
        Singleton<ResourceStore>.Instance.modifiedResourceAmounts[(int) resourceType] = amount;

        // Notify observers and queue a sync
        currentCreations++;
        NotifyResourceCreationObservers(resourceType);

        // Only the first creation after a reset starts the delayed sync; later creations ride on
        // the same timer.
        if(!pendingSync)
        {
            pendingSync = true;
            Invoke("ScheduledSyncCreatedResources", KrakenConfig.Instance.maxCreationSyncPeriod);
        }
    }

    private void ScheduledSyncCreatedResources()
    {
        SyncCreatedResources();
    }

    public void SyncCreatedResources(RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null, bool resetScheduledSync = true, bool useIndicatorSmall = false)
    {
        // Reset the sync state
        if (resetScheduledSync)
        {
            // Clearing the flag and cancelling the timer lets the next creation start a fresh
            // delay; pass false to sync without disturbing a scheduled one.
            pendingSync = false;
            CancelInvoke("ScheduledSyncCreatedResources");
        }

        // Sync the resources
        if(currentCreations > 0)
        {
            // While a request is in flight, only the callbacks are queued. When replayed, they
            // sync whatever has accumulated by then.
            if (isSyncingResources)
            {
                syncCreatedResourcesQueue.Enqueue(new JALMELIO.Tuple<RemoteSuccessCallback<JObject>, RemoteFailureCallback<JObject>>(success, failure));
                return;
            }

            isSyncingResources = true;

            // Snapshots let creations made during the request survive it. Example: 5 sent and 3
            // more arrive, so the count becomes 8 minus 5, which is 3.
            Dictionary<int, float> modifiedResourceAmountsCopy = new Dictionary<int, float>(ResourceStore.Instance.modifiedResourceAmounts);
            int currentCreationsCopy = currentCreations;

            ResourceManager.CreateResource(currentCreations, ResourceStore.Instance.modifiedResourceAmounts.BackingDictionary(), new RemoteSuccessCallback<JObject>((JObject data) => { 
                isSyncingResources = false;
                currentCreations = currentCreations - currentCreationsCopy;
                foreach (var key in modifiedResourceAmountsCopy.Keys)
                {
                    // Only positive snapshot amounts are subtracted from the live totals.
                    if (modifiedResourceAmountsCopy[key] > 0)
                    {
                        ResourceStore.Instance.modifiedResourceAmounts[key] -= modifiedResourceAmountsCopy[key];

                        if (ResourceStore.Instance.modifiedResourceAmounts[key] < 0)
                        {
                            Logging.LogError("Modified resource amounts for resource type {0} is less than zero: {1}", key, ResourceStore.Instance.modifiedResourceAmounts[key]);
                        }
                    }
                }

                // The invoker of SyncCreatedResources can pass in a success callback and/or a failure callback here and/or attach another callback after this method returns. 
                if (success != null)
                {
                    success(data);
                }

                ProcessNextSyncCreatedResources();
                }), 
                KrakenUtility.GetDefaultFailureCallback(null, (JObject data, string message) =>
                {
                    // On failure, counts and amounts are left untouched, so the next sync sends
                    // them again.
                    isSyncingResources = false;
                    Logging.LogError("Error when syncing created resources: {0}", message);
                    if (failure != null)
                    {
                        failure(data, message);
                    }
                    ProcessNextSyncCreatedResources();
                }, null, true), true);
        }
        else
        {
            // With nothing to send, success runs at once with null data and the queue keeps
            // draining.
            if (success != null)
            {
                success(null);
            }
            ProcessNextSyncCreatedResources();
        }
    }

    private void ProcessNextSyncCreatedResources()
    {
        // Dequeues one entry; that call drains the next when it finishes, so the queue empties one
        // request at a time.
        if (syncCreatedResourcesQueue.Count > 0)
        {
            var tuple = syncCreatedResourcesQueue.Dequeue();
            SyncCreatedResources(tuple.First, tuple.Second);
        }
    }

    #endregion

    void OnApplicationPaused()
    {
        // Sends pending creations on pause, using the default reset of the scheduled sync.
        if (currentCreations > 0)
        {
            SyncCreatedResources();
        }
    }
}
