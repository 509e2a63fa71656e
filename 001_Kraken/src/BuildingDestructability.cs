/*
 * Computes demolition cost, time and permission for whatever building currently stands on a land.
 * It follows the land to its user building, then to that building's model in the TechTreeStore,
 * then to the stats for the building's current level.
 */
using JALMELIO.Utility;

public class BuildingDestructability
{
    public bool available;

    public float destructionTime;
    public float costRes1;
    public float costRes2;
    public float costRes3;
    public float costRes4;

    /// <summary>
    /// Every lookup failure is logged and returns the defaults: available false, costs and time 0.
    /// </summary>
    public static BuildingDestructability Get(int landId)
    {
        var destructability = new BuildingDestructability();

        Land land;
        if(!Singleton<LandStore>.Instance.lands.TryGetValue(landId, out land))
        {
            Logging.LogError("Building Destructability: no land at id: {0}", landId);
            return destructability;
        }

        if (land.userBuilding == null)
        {
            Logging.LogError("Building Destructability: no existing building when one is expected! Land: {0}", landId);
            return destructability;
        }


        Building building;
        if(!Singleton<TechTreeStore>.Instance.techTree.buildings.TryGetValue(land.userBuilding.levelRegenUnitId, out building))
        {
            Logging.LogError("Building Destructability: no model for building: {0}", land.userBuilding.levelRegenUnitId);
            return destructability;
        }

        BuildingStats stats;
        // Uses the building's current level, not the next level as construction does.
        if(!building.stats.TryGetValue(land.userBuilding.level, out stats))
        {
            Logging.LogError("Building Destructability: no stats for building: {0}, level: {1}", building.id, land.userBuilding.level);
            return destructability;
        }

        var attr = Singleton<AttributeStore>.Instance;
        // Destroy costs and time go through the same CONSTRUCTION_COST and CONSTRUCTION_TIMER
        // attribute types that construction uses.
        destructability.costRes1 = attr.Query(AttributeType.CONSTRUCTION_COST, stats.destroyCostRes1, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
        destructability.costRes2 = attr.Query(AttributeType.CONSTRUCTION_COST, stats.destroyCostRes2, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
        destructability.costRes3 = attr.Query(AttributeType.CONSTRUCTION_COST, stats.destroyCostRes3, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
        destructability.costRes4 = attr.Query(AttributeType.CONSTRUCTION_COST, stats.destroyCostRes4, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
        destructability.destructionTime = attr.Query(AttributeType.CONSTRUCTION_TIMER, stats.destroyTime, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
        // Availability comes from the stats flag alone; costs are not compared with held resources
        // here, unlike construction.
        destructability.available = stats.canDestroy;

        return destructability;
    }
}
