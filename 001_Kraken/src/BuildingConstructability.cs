/*
 * Computes what a build or upgrade screen needs for one building at one target level on one land:
 * costs, time, affordability, construction-slot availability, built counts, prerequisite results
 * and visibility. Get first validates the land and its current building, finds the model's stats
 * for the level, and runs each base cost and time through the AttributeStore. It then compares the
 * costs with the ResourceStore's displayed amounts. Finally it checks the count requirement (first
 * builds only) and the level requirement in turn, folding both into available. Every early return
 * leaves available false.
 */
#region

using JALMELIO.Utility;

#endregion


public class BuildingConstructability {
    /// <summary>
    /// Starts true, so results returned before the cost checks, including the max-level case,
    /// report canAfford even though nothing was priced.
    /// </summary>
    public          bool               canAfford               = true;
    public          bool               visible;
    public          bool               available;
    public          bool               constructionSpotAvailable;
    /// <summary>
    /// Only meaningful when canAfford is false; otherwise the EVENT initial value is left
    /// untouched.
    /// </summary>
    public          ResourceType       failedResourceType = ResourceType.EVENT;
    public          bool               atMaxLevel;

    public          bool               countRequirementMet;
    public          string             countFailureMessage;
    public          int                currentBuiltCount;   //How many of this building do we have built?
    public          int                maxBuiltCount;       //How many of this building are we allowed to have built?

    public          bool               levelRequirementMet;
    public          string             levelFailureMessage;

    public          float              constructionTime;
    public          float              costRes1;
    public          float              costRes2;
    public          float              costRes3;
    public          float              costRes4;

    /// <summary>
    /// ignoreCounts only matters for levels above 1. showFailure is forwarded to each prerequisite
    /// AreMet call except those made inside GetBuiltCount.
    /// </summary>
    public static BuildingConstructability Get(int landId, int buildingId, int level = 1, bool ignoreCounts = true, bool showFailure = true) {

        var constructability = new BuildingConstructability();
        Land land;
        if (!Singleton<LandStore>.Instance.lands.TryGetValue(landId, out land)) {
            Logging.LogError("Building Constructability: no land at id: {0}", landId);
            return constructability;
        }

        // An empty land only accepts level 1. An occupied land must hold this same building at
        // exactly one level below the requested one, so upgrading a level-3 building means asking
        // for level 4.
        if (land.userBuilding == null) {
            if (level > 1) {
                Logging.LogError("Building Constructability: no existing building while one is expected! Land: {0} Building: {1}", landId, buildingId);
                return constructability;
            }
        } else {
            if (land.userBuilding.levelRegenUnitId != buildingId) {
                Logging.LogError("Building Constructability: existing building does not match! Land: {0} Building: {1} Existing {2}", landId, buildingId, land.userBuilding.levelRegenUnitId);
                return constructability;
            }

            if (land.userBuilding.level + 1 != level) {
                Logging.LogError("Building Constructability: existing building is not expected level! Land: {0} Level: {1} Expected {2}", landId, land.userBuilding.level, level - 1);
                return constructability;
            }
        }

        Building building;
        if (!Singleton<TechTreeStore>.Instance.techTree.buildings.TryGetValue(buildingId, out building)) {
            Logging.LogError("Building Constructability: no model for building: {0}", buildingId);
            return constructability;
        }

        // && binds tighter than ||. With stats keyed 1..5 (Count 5), level 6 is max. If a level-0
        // entry also exists (Count 6), level 6 is still caught by the second test, since 6 > 5.
        if (level > building.stats.Count || building.stats.ContainsKey(0) && level > building.stats.Count - 1) {
            constructability.atMaxLevel = true;
            // The max-level result still carries built counts, but costs, time and available stay
            // at their defaults.
            building.GetBuiltCount(out constructability.currentBuiltCount, out constructability.maxBuiltCount);
            return constructability;
        }

        BuildingStats stats;
        if (!building.stats.TryGetValue(level, out stats)) {
            Logging.Log("Building Constructability: Building {0} has no stats for level: {1} likely building is max level.", building.id, level);
            return constructability;
        }

        var attr = Singleton<AttributeStore>.Instance;

        // Each base cost from stats is passed through AttributeStore.Query with CONSTRUCTION_COST,
        // and build time with CONSTRUCTION_TIMER. The stored values are the queried results rather
        // than the raw stats.
        constructability.costRes1 = attr.Query(AttributeType.CONSTRUCTION_COST, stats.costRes1, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
        constructability.costRes2 = attr.Query(AttributeType.CONSTRUCTION_COST, stats.costRes2, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
        constructability.costRes3 = attr.Query(AttributeType.CONSTRUCTION_COST, stats.costRes3, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
        constructability.costRes4 = attr.Query(AttributeType.CONSTRUCTION_COST, stats.costRes4, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
        constructability.constructionTime = attr.Query(AttributeType.CONSTRUCTION_TIMER, stats.buildTime, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);

        var resources = Singleton<ResourceStore>.Instance;
        constructability.canAfford = true;
        // Checks run gold, food, stone, event, and each is guarded by canAfford, so only the first
        // shortfall is recorded. With 50 gold cost against 100 held and 200 food against 150,
        // failedResourceType becomes FOOD, and stone and event are not compared.
        if (constructability.canAfford && constructability.costRes1 > resources.displayedResources[(int)ResourceType.GOLD].amount) {
            constructability.failedResourceType = ResourceType.GOLD;
            constructability.canAfford = false;
        }

        if (constructability.canAfford && constructability.costRes2 > resources.displayedResources[(int)ResourceType.FOOD].amount) {
            constructability.failedResourceType = ResourceType.FOOD;
            constructability.canAfford = false;
        }

        if (constructability.canAfford && constructability.costRes3 > resources.displayedResources[(int)ResourceType.STONE].amount) {
            constructability.failedResourceType = ResourceType.STONE;
            constructability.canAfford = false;
        }

        if (constructability.canAfford && constructability.costRes4 > resources.displayedResources[(int)ResourceType.EVENT].amount) {
            constructability.failedResourceType = ResourceType.EVENT;
            constructability.canAfford = false;
        }

        // From here available starts true and can only be cleared by the count and level checks
        // below.
        constructability.available = true;

        // A free construction slot is reported separately and does not affect available.
        constructability.constructionSpotAvailable = Singleton<LandStore>.Instance.constructionCount < KrakenConfig.Instance.constructionSlots;

        // Only first builds evaluate the count requirement inline. The player's level in it is the
        // current count, left at 0 when the RequirementStore has no entry.
        if (level == 1) {
            Requirement countRequirement;
            if (!Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(stats.countRequirementId, out countRequirement)) {
                Logging.LogError("Building Constructability: no count requirement with id: {0}", stats.countRequirementId);
                constructability.available = false;
                return constructability;
            }

            UserRequirement userRequirement;
            if (Singleton<RequirementStore>.Instance.userRequirements.TryGetValue(countRequirement.id, out userRequirement))
                constructability.currentBuiltCount = userRequirement.level;

            constructability.maxBuiltCount = constructability.currentBuiltCount;


            RequirementLevel countRequirementLevel;
            // Same upward walk as Building.GetBuiltCount, except that the first step (the next
            // copy the player could build) also records its failure message and gates available.
            // Later steps only raise maxBuiltCount.
            while (countRequirement.levels.TryGetValue(constructability.maxBuiltCount + 1, out countRequirementLevel)) {
                bool preqsMet = true;

                // When the next level has no prerequisites, preqsMet stays true and
                // countFailureMessage is left unset.
                if (constructability.maxBuiltCount == constructability.currentBuiltCount) {
                    if (countRequirementLevel.prerequisites != null) {
                        preqsMet = countRequirementLevel.prerequisites.AreMet(showFailure);
                        constructability.countFailureMessage = countRequirementLevel.prerequisites.failureMessage;
                    }

                    constructability.available = constructability.available && preqsMet;
                }


                else {
                    preqsMet = countRequirementLevel.prerequisites == null || countRequirementLevel.prerequisites.AreMet(showFailure);
                }

                if (preqsMet)
                    constructability.maxBuiltCount++;
                else
                    break;
            }
        } else if (!ignoreCounts) {
            // Upgrades fill counts only when ignoreCounts is false; GetBuiltCount calls AreMet
            // without showFailure.
            building.GetBuiltCount(out constructability.currentBuiltCount, out constructability.maxBuiltCount);
        }
        

        Requirement levelRequirement;
        // The level requirement is checked for every level. A missing requirement, or a missing
        // entry for this level, marks the result unavailable and returns before visibility is set.
        if (!Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(stats.levelRequirementId, out levelRequirement)) {
            Logging.LogError("Building Constructability: no level requirement with id: {0}", stats.levelRequirementId);
            constructability.available = false;
            return constructability;
        }

        RequirementLevel requirementLevel;
        if (!levelRequirement.levels.TryGetValue(level, out requirementLevel)) {
            Logging.LogError("Building Constructability: no level requirement level with id: {0} for level {1}", stats.levelRequirementId, level);
            constructability.available = false;
            return constructability;
        }

        // No prerequisites means the level requirement counts as met.
        if (requirementLevel.prerequisites != null) {
            constructability.levelRequirementMet = requirementLevel.prerequisites.AreMet(showFailure);
            constructability.levelFailureMessage = requirementLevel.prerequisites.failureMessage;
        } else {
            constructability.levelRequirementMet = true;
        }

        constructability.available = constructability.available && constructability.levelRequirementMet;


        // Upgrades and buildings the player already owns stay visible; a first build with no
        // copies yet is shown only when its level requirement is met.
        if (level > 1 || constructability.currentBuiltCount > 0)
            constructability.visible = true;
        else
            constructability.visible = constructability.levelRequirementMet;

        return constructability;
    }
}
