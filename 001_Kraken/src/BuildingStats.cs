/*
 * Per-level building data: display texts, asset, four build and four destroy costs with their
 * times, the ids of the level and count requirements, and named float attributes.
 */
using System;
using System.Collections.Generic;

[System.Serializable]
public class BuildingStats
{
    public string name;
    public string assetName;
    public string descriptionText;
    public string upgradeText;
    public string destroyText;
    public float costRes1;
    public float costRes2;
    public float costRes3;
    public float costRes4;
    public int buildTime;
    public bool canDestroy;
    public float destroyCostRes1;
    public float destroyCostRes2;
    public float destroyCostRes3;
    public float destroyCostRes4;
    public int destroyTime;
    public int levelRequirementId;
    public int countRequirementId;
    public Dictionary<string, float> attributes;

    /// <summary>
    /// Returns null when either the building id or the level is missing, so callers must check the
    /// result.
    /// </summary>
    public static BuildingStats Get(int buildingId, int level) {
        Building building;
        BuildingStats stats;
        if (Singleton<TechTreeStore>.Instance.techTree.buildings.TryGetValue(buildingId, out building)
            && building.stats.TryGetValue(level, out stats)
           ) {
            return stats;
        }

        return null;
    }
}
