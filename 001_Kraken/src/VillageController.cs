/*
 * Singleton that spawns villagers at spawn points whose dependent land is explored, plus one
 * builder per construction slot, and assigns idle builders to lands under construction. Link must
 * run first: it filters the spawn points once and spawns everyone, and later enables respawn only
 * after Link. OnDisable destroys every spawned character and releases queried assets, so each
 * enable builds a fresh set from the spawn points filtered at Link time.
 */
using System.Collections.Generic;
using JALMELIO.Utility;
using TMPro;
using UnityEngine;
using DG.Tweening;

public class VillageController : SingletonBehaviour<VillageController>
{
    [Header("Villager Prefabs")]
    public string villagerPrefabName;
    public string builderPrefabName;

    [Header("Villager Spawn Locations")]
    public VillagerSpawnPoint[] spawnPoints;
    public Transform builderSpawnPoint;
    [Space]
    public int villagersToSpawn = 3;
    public float spawnPointOffsetX = 1.0f;
    public float spawnPointOffsetY = 1.0f;

    [Header("Villager Object Pools")]
    public ObjectPool chatBubblePool;

    // Validated spawn points
    private List<VillagerSpawnPoint> validSpawnPoints;

    // Created villagers and builders
    private List<VillagerController> villagerControllers;
    private List<BuilderController> builderControllers;

    private bool linked;

    private AssetStore assetStore { get { return AssetStore.Instance; } }

    [System.Serializable]
    public class VillagerSpawnPoint
    {
        public Transform point;
        public CityLayoutLandController dependentLand;

        public bool IsValid()
        {
            // A point with no dependent land is always valid; otherwise the land's state must have
            // none of the unexplored bits set.
            return dependentLand == null || ((dependentLand.State & CityLayoutLandController.UNEXPLORED_STATES_BITMASK) == 0);
        }
    }

    void Awake()
    {
        // A second copy destroys itself and skips building its lists, which OnDisable relies on.
        if (VillageController._instance != null && VillageController._instance != this)
        {
            Destroy(this.gameObject);
            return;
        }

        VillageController.Instance = this;

        this.villagerControllers = new List<VillagerController>();
        this.builderControllers = new List<BuilderController>();
    }

    public void OnEnable()
    {
        // Before Link the spawn point list is still null, so spawning here would fail.
        if (!linked)
        {
            return;
        }

        UpdateVillagers(villagersToSpawn);
        UpdateBuilders();
    }

    public void Link()
    {
        // Determine Valid Spawn Locations

        this.validSpawnPoints = new List<VillagerSpawnPoint>();

        foreach (VillagerSpawnPoint s in this.spawnPoints)
        {
            if (s.IsValid())
            {
                validSpawnPoints.Add(s);
            }
        }

        this.linked = true;

        UpdateVillagers(villagersToSpawn);
        UpdateBuilders();
    }

    public void OnDisable()
    {
        // A copy destroyed in Awake never built its lists and has nothing to clean.
        if (villagerControllers == null)
        {
            return;
        }

        Clean();
    }

    private void Clean()
    {
        assetStore.ClearQueriedAssets(this);

        foreach (VillagerController c in villagerControllers)
        {
            Destroy(c.gameObject);
        }

        villagerControllers.Clear();

        foreach (BuilderController c in builderControllers)
        {
            c.Clean();
            Destroy(c.gameObject);
        }

        builderControllers.Clear();
    }

    /// <summary>
    /// Spawns exactly one villager per valid spawn point, each randomly male or female and offset
    /// from the point by up to spawnPointOffsetX and spawnPointOffsetY; with both at 1 a villager
    /// lands within one unit on each axis.
    /// </summary>
    private void UpdateVillagers(int targetVillagers)
    {
        GameObject maleVillagerPrefab = assetStore.GetAsset<GameObject>(this, AssetChannel.CityCharacter, this.villagerPrefabName, "Male", null);
        GameObject femaleVillagerPrefab = assetStore.GetAsset<GameObject>(this, AssetChannel.CityCharacter, this.villagerPrefabName, "Female", null);

        for (int i = 0; i < validSpawnPoints.Count; ++i)
        {
            Vector3 position = validSpawnPoints[i].point.position;
            Vector3 randomOffset = position + new Vector3(Random.Range(-spawnPointOffsetX, spawnPointOffsetX), Random.Range(-spawnPointOffsetY, spawnPointOffsetY), 0.0f);

            // Random.value lies in 0..1, so each gender has an even chance.
            GameObject prefabToUse = (Random.value >= 0.5) ? maleVillagerPrefab : femaleVillagerPrefab;
            VillagerController villagerController = GameObject.Instantiate<GameObject>(prefabToUse, randomOffset, Quaternion.identity).GetComponent<VillagerController>();
            villagerController.transform.SetParent(this.transform);
            villagerController.FaceForward();

            villagerControllers.Add(villagerController);
        }
    }

    /// <summary>
    /// Tops the builder list up to the configured number of construction slots, all at the shared
    /// builder spawn point.
    /// </summary>
    private void UpdateBuilders()
    {
        if (builderControllers.Count >= KrakenConfig.Instance.constructionSlots)
        {
            return;
        }

        // After Clean the list is empty, so every fresh enable counts as a first creation and
        // assigns builders again.
        bool originalBuildersCreated = builderControllers.Count > 0;

        GameObject builderPrefab = assetStore.GetAsset<GameObject>(this, AssetChannel.CityCharacter, builderPrefabName, null, null);

        while (builderControllers.Count < KrakenConfig.Instance.constructionSlots)
        {
            Vector3 position = builderSpawnPoint.position;

            BuilderController builderController = GameObject.Instantiate<GameObject>(builderPrefab, position, Quaternion.identity).GetComponent<BuilderController>();
            builderController.gameObject.transform.SetParent(this.transform);
            builderController.FaceForward();

            builderControllers.Add(builderController);
        }


        // On first creation every land with a construction gets the nearest idle builder; the loop
        // stops at the first failure because no idle builder is left.
        if (!originalBuildersCreated)
        {
            foreach (KeyValuePair<int, Land> keyValuePair in LandStore.Instance.lands)
            {
                if (keyValuePair.Value.construction != null)
                {
                    bool success = AssignBuilder(keyValuePair.Key);
                    if (!success)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Idle builders are those with landId 0; the one nearest the land's building location wins,
    /// and on equal distance the earlier one in the list is kept. Returns false only when no idle
    /// builder exists, and true without assigning when the land is not displayed.
    /// </summary>
    public bool AssignBuilder(int landId)
    {
        CityLayoutLandController landController = CityLayoutController.Instance.GetLandController(landId);
        if (landController == null)
        {
            // The land controller isn't displayed at the moment, no need to create a builder
            return true;
        }

        Vector3 landLocation = landController.buildingLocation.transform.position;

        BuilderController closestBuilder = null;
        float closestDistance = 0.0f;
        foreach (BuilderController buildController in builderControllers)
        {
            float dist = (landLocation - buildController.transform.position).magnitude;
            if (buildController.landId == 0 && (closestBuilder == null || dist < closestDistance))
            {
                closestDistance = dist;
                closestBuilder = buildController;
            }
        }

        bool success = false;
        if (closestBuilder != null)
        {
            closestBuilder.SetAssignedToLand(landId);
            success = true;
        }

        return success;
    }

    /// <summary>
    /// Returns a point on a circle of radius unitDistance (spawnPointOffsetY by default) around the
    /// land's building location.
    /// </summary>
    public Vector3 GetRandomPositionAroundLand(int landId, bool onlyFront, float? unitDistance = null)
    {
        if (unitDistance == null)
        {
            unitDistance = spawnPointOffsetY;
        }

        CityLayoutLandController landController = CityLayoutController.Instance.GetLandController(landId);
        Vector3 landLocation = landController.buildingLocation.position;
        Vector3 landOffset = (Random.insideUnitCircle.normalized * unitDistance.Value);
        // With onlyFront, points above the center are mirrored below it: offset (0.6, 0.8) becomes
        // (0.6, -0.8).
        if (onlyFront && landOffset.y > 0.0f)
        {
            landOffset = new Vector3(landOffset.x, -landOffset.y, 0);
        }
        return landLocation + landOffset;
    }
}
