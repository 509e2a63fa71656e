/*
 * Tracks resource production for one city land tile and turns fractional amounts into whole units
 * shown by per-resource AccumulationController children. SetupTracking reads the building's stats
 * for its level and derives a passive (production) rate and an active (per-tap) rate for every
 * resource. It creates or destroys accumulation controllers to match, and subscribes to
 * ResourceUpdateController for each resource with a positive rate. The two callbacks apply
 * attribute bonuses, carry the fractional remainder between calls, and pass whole units to the
 * matching controller. OnEnable and OnDisable add and remove subscriptions from the lists
 * SetupTracking built, so before any setup they do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CityLandResourceTracker : MonoBehaviour
{
    /// <summary>
    /// Set by SetupTracking when any resource has a per-tap attribute; OnEnable and OnDisable use
    /// it to decide whether to touch active subscriptions.
    /// </summary>
    private bool trackingActive;
    private bool trackingPassive;

    private CityLayoutLandController landController;
    /// <summary>
    /// Remembered so controllers created later by SetupTracking start in the same darkened state as
    /// the existing ones.
    /// </summary>
    private bool accumulationDarkened;

    /// <summary>
    /// Fraction below one whole unit, per resource, carried from one passive callback to the next
    /// so small amounts are not lost.
    /// </summary>
    private Dictionary<ResourceType, float> undisplayedPassiveResources;
    private Dictionary<ResourceType, float> basePassiveResourceRate;
    /// <summary>
    /// Resources currently subscribed for passive generation; kept so the same set can be
    /// unsubscribed later.
    /// </summary>
    private List<ResourceType> validPassiveResources;

    private Dictionary<ResourceType, float> undisplayedActiveResources;
    private Dictionary<ResourceType, float> baseActiveResourceRate;
    private List<ResourceType> validResourceCreations;
    /// <summary>
    /// Round-robin cursor for CreateResource; it is not reset when the list is rebuilt, but the
    /// modulo there keeps it in range.
    /// </summary>
    private int resourceCreationIndex;

    private Dictionary<ResourceType, AccumulationController> accumulationControllers;

    void Awake()
    {
        landController = GetComponent<CityLayoutLandController>();

        accumulationDarkened = false;

        undisplayedPassiveResources = new Dictionary<ResourceType, float>(new ResourceTypeEqualityComparer());
        basePassiveResourceRate = new Dictionary<ResourceType, float>(new ResourceTypeEqualityComparer());
        validPassiveResources = new List<ResourceType>();

        undisplayedActiveResources = new Dictionary<ResourceType, float>(new ResourceTypeEqualityComparer());
        baseActiveResourceRate = new Dictionary<ResourceType, float>(new ResourceTypeEqualityComparer());
        validResourceCreations = new List<ResourceType>();

        // Every enum value is seeded with zero so the callbacks can index the remainder
        // dictionaries directly.
        foreach(ResourceType resType in Enum.GetValues(typeof(ResourceType)))
        {
            undisplayedPassiveResources[resType] = 0.0f;
            undisplayedActiveResources[resType] = 0.0f;
        }

        accumulationControllers = new Dictionary<ResourceType, AccumulationController>();
    }

    void OnEnable()
    {
        // Re-registers callbacks for the resources recorded by the last SetupTracking; both flags
        // start false, so before setup nothing is registered.
        if (trackingActive)
        {
            foreach (ResourceType resourceType in validResourceCreations)
            {
                ResourceUpdateController.Instance.ObserveResourceCreations(resourceType, OnResourcesCreated);
            }
        }

        if (trackingPassive)
        {
            foreach (ResourceType resourceType in validPassiveResources)
            {
                ResourceUpdateController.Instance.ObservePassiveResources(resourceType, OnPassiveResourcesGenerated);
            }
        }
    }
    /// <summary>
    /// Mirrors OnEnable so a disabled tile stops receiving resource events.
    /// </summary>
    void OnDisable()
    {
        if (trackingActive)
        {
            foreach (ResourceType resourceType in validResourceCreations)
            {
                ResourceUpdateController.Instance.RemoveResourceCreationObservation(resourceType, OnResourcesCreated);
            }
        }

        if (trackingPassive)
        {
            foreach (ResourceType resourceType in validPassiveResources)
            {
                ResourceUpdateController.Instance.RemovePassiveResourceObservation(resourceType, OnPassiveResourcesGenerated);
            }
        }
    }

    /// <summary>
    /// Rebuilds all tracking for the land's current building and may be called repeatedly. It first
    /// drops every existing subscription and rate. A null landState or one without a building
    /// leaves stats null, so every rate becomes zero, both flags stay false and every existing
    /// accumulation controller is destroyed.
    /// </summary>
    public void SetupTracking(UserLandState landState)
    {
        trackingActive = false;
        trackingPassive = false;

        foreach (ResourceType resourceType in validResourceCreations)
        {
            ResourceUpdateController.Instance.RemoveResourceCreationObservation(resourceType, OnResourcesCreated);
        }
        foreach (ResourceType resourceType in validPassiveResources)
        {
            ResourceUpdateController.Instance.RemovePassiveResourceObservation(resourceType, OnPassiveResourcesGenerated);
        }

        basePassiveResourceRate.Clear();
        baseActiveResourceRate.Clear();

        validResourceCreations.Clear();
        validPassiveResources.Clear();

        Building building = null;
        BuildingStats stats = null;

        if (landState != null && landState.buildingId != null)
        {
            // An unknown building id or level returns here after subscriptions and rates were
            // already cleared, leaving the tile untracked but its old controllers in place.
            if (!TechTreeStore.Instance.techTree.buildings.TryGetValue(landState.buildingId.Value, out building))
            {
                JALMELIO.Utility.Logging.LogError("CityLandResourceTracker: Building id {0} doesn't exist", landState.buildingId.Value);
                return;
            }

            if (!building.stats.TryGetValue(landState.buildingLevel.Value, out stats))
            {
                JALMELIO.Utility.Logging.LogError("CityLandResourceTracker: Building id {0} doesn't have stats for level", landState.buildingId.Value, landState.buildingLevel.Value);
                return;
            }
        }

        foreach (ResourceType resourceType in Enum.GetValues(typeof(ResourceType)))
        {
            bool canProduce = false;

            float productionAttribute = 0;
            // The key is built from the enum's integer value, so a resource whose value is 2 looks
            // up "res2_production_addition".
            if (stats != null && stats.attributes != null && stats.attributes.TryGetValue("res"+((int) resourceType)+"_production_addition", out productionAttribute))
            {
                canProduce = true;
                trackingPassive = true;
            }

            // Attributes are stored in hundredths: 250 gives a rate of 2.5. A missing attribute
            // leaves the value at 0, so the rate is 0.
            basePassiveResourceRate[resourceType] = productionAttribute/100.0f;

            productionAttribute = 0;
            if (stats != null && stats.attributes != null && stats.attributes.TryGetValue("res" + ((int)resourceType) + "_per_tap_addition", out productionAttribute))
            {
                canProduce = true;
                trackingActive = true;
            }

            baseActiveResourceRate[resourceType] = productionAttribute/100.0f;
            

            AccumulationController accController;
            // A controller is destroyed when its resource is no longer produced and created only
            // when none exists, so an existing one is reused across setups.
            if (accumulationControllers.TryGetValue(resourceType, out accController) && !canProduce)
            {
                GameObject.Destroy(accController.gameObject);
                accumulationControllers.Remove(resourceType);
            }
            else if (canProduce && !accumulationControllers.TryGetValue(resourceType, out accController))
            {
                AccumulationController accPrefab = CityLayoutController.Instance.GetResourceAccumulationPrefab(resourceType);
                // Without a prefab no controller is created, and the callbacks later skip showing
                // that resource.
                if (accPrefab != null)
                {
                    accController = GameObject.Instantiate<AccumulationController>(accPrefab, Vector3.zero, Quaternion.identity);
                    // worldPositionStays false makes the controller sit at the origin of the
                    // building location.
                    accController.transform.SetParent(landController.buildingLocation, false);
                    accController.SetDarkened(accumulationDarkened);

                    accumulationControllers[resourceType] = accController;
                }
            }
        }

        // Only positive rates are subscribed; an attribute present with value 0 still sets the
        // flag and creates a controller but never receives events.
        if (trackingActive)
        {
            foreach (KeyValuePair<ResourceType, float> keyValuePair in baseActiveResourceRate)
            {
                if (keyValuePair.Value > 0.0f)
                {
                    validResourceCreations.Add(keyValuePair.Key);
                    ResourceUpdateController.Instance.ObserveResourceCreations(keyValuePair.Key, OnResourcesCreated);
                }
            }
        }

        if (trackingPassive)
        {
            foreach (KeyValuePair<ResourceType, float> keyValuePair in basePassiveResourceRate)
            {
                if (keyValuePair.Value > 0.0f)
                {
                    validPassiveResources.Add(keyValuePair.Key);
                    ResourceUpdateController.Instance.ObservePassiveResources(keyValuePair.Key, OnPassiveResourcesGenerated);
                }
            }
        }

        // We call OnEnable explicitly because if this gameObject is off when we setup tracking,
        // we haven't read the changes until this gameObject gets turned on (which usually doesn't happen
        // since we only turn it on once, at the beginning) - but both Awake and OnEnable for the
        // ResourceUpdateController have already been processed.
        // Thus, we must force OnEnable to be called
        OnEnable();
    }

    /// <summary>
    /// The cursor advances before use: with three entries and the index at 0, calls pick entries 1,
    /// 2, 0 and so on. Returns false when the tile produces nothing per tap.
    /// </summary>
    public bool CreateResource()
    {
        if(validResourceCreations.Count > 0)
        {
            resourceCreationIndex = (resourceCreationIndex + 1) % validResourceCreations.Count;
            ResourceUpdateController.Instance.CreateResource(validResourceCreations[resourceCreationIndex]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Called by ResourceUpdateController for each tap. Bonuses are applied to the base rate and
    /// the stored remainder is added, e.g. rate 0.4 with remainder 0.8 gives 1.2: one unit is shown
    /// and 0.2 is kept.
    /// </summary>
    public void OnResourcesCreated(ResourceType resourceType)
    {
        AttributeStore attributeStore = Singleton<AttributeStore>.Instance;
        float value = attributeStore.Query(attributeStore.ParseAttributeType("RES{0}_PER_TAP", (int) resourceType), baseActiveResourceRate[resourceType], AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.BONUS);

        // Accumulate undisplayed abilities as well, as bonuses potentially change
        value += undisplayedActiveResources[resourceType];

        int fullResources = Mathf.FloorToInt(value);
        // The remainder is updated even when no controller exists, so whole units reach the
        // display only through a controller.
        undisplayedActiveResources[resourceType] = value - fullResources;

        AccumulationController accController;
        if (accumulationControllers.TryGetValue(resourceType, out accController))
        {
            // The second argument is true here and false in the passive path, telling the
            // controller which kind of production the units came from.
            accController.Accumulate(fullResources, true);
        }
    }

    /// <summary>
    /// The base rate is per unit of time, so it is scaled by deltaTime before bonuses: rate 0.5 and
    /// deltaTime 0.1 add 0.05 per call, and with no bonus about twenty calls yield one unit.
    /// </summary>
    public void OnPassiveResourcesGenerated(ResourceType resourceType, float deltaTime)
    {
        AttributeStore attributeStore = Singleton<AttributeStore>.Instance;
        float value = attributeStore.Query(attributeStore.ParseAttributeType("RES{0}_PRODUCTION", (int) resourceType), basePassiveResourceRate[resourceType]*deltaTime, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.BONUS);

        // Accumulate undisplayed abilities as well, as bonuses potentially change
        value += undisplayedPassiveResources[resourceType];

        int fullResources = Mathf.FloorToInt(value);
        undisplayedPassiveResources[resourceType] = value - fullResources;

        AccumulationController accController;
        if (accumulationControllers.TryGetValue(resourceType, out accController))
        {
            accController.Accumulate(fullResources, false);
        }
    }

    /// <summary>
    /// Controllers are only touched when the state changes; the stored value is applied to
    /// controllers created later.
    /// </summary>
    public void SetAccumulationDarkened(bool darkened)
    {
        if (accumulationDarkened != darkened)
        {
            foreach (AccumulationController accController in accumulationControllers.Values)
            {
                accController.SetDarkened(darkened);
            }

            accumulationDarkened = darkened;
        }
    }
}
