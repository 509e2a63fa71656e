/*
 * Holds one building model with per-level stats and answers build questions by reaching into
 * global stores. Constructability and destructability are delegated to their Get factories. The
 * location and count helpers read the level-1 stats and resolve its count requirement in the
 * TechTreeStore. For counts, they compare that requirement with the player's progress in the
 * RequirementStore: the player's level in it is the built count, and each further level whose
 * prerequisites hold raises the allowed maximum by one.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Utility;

[System.Serializable]
public class Building
{
    public int id;
    public string name;
    public string description;
    public int type;
    public int sortType;
    public bool active;
    public Dictionary<int, BuildingStats> stats;

    /// <summary>
    /// Passes ignoreCounts as false by default, unlike BuildingConstructability.Get whose own
    /// default is true, so upgrades queried here also fill the built counts.
    /// </summary>
    public BuildingConstructability GetConstructability(int landId, int level = 1, bool ignoreCounts = false)
    {
        return BuildingConstructability.Get(landId, id, level, ignoreCounts);
    }


    /// <summary>
    /// Only the land id matters; the result describes whatever building stands on that land, not
    /// necessarily this one.
    /// </summary>
    public BuildingDestructability GetDestructability(int landId)
    {
        return BuildingDestructability.Get(landId);
    }


    /// <summary>
    /// Returns true and sets landId only when the level-1 count requirement names a required land.
    /// Every failure path, including missing stats or a missing requirement, leaves landId at -1
    /// and returns false.
    /// </summary>
    public bool HasSpecificBuildLocation(out int landId)
    {
        landId = -1;

        int targetLevel = 1;
        BuildingStats stats;
        if(!this.stats.TryGetValue(targetLevel, out stats))
        {
            Logging.LogError("{0}: no stats for level: {1}", Logging.GetLogPrefix(this), targetLevel);
            return false;
        }

        Requirement requirement;
        if(!Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(stats.countRequirementId, out requirement))
        {
            Logging.LogError("{0}: no count requirement with id: {1}", Logging.GetLogPrefix(this), stats.countRequirementId);
            return false;
        }

        RequirementLevel countRequirementLevel = requirement.levels[targetLevel];

        // A requiredLandId of -1 passes this check but still makes the method return false, since
        // -1 doubles as the not-found marker.
        if(countRequirementLevel.requiredLandId != null) {
            landId = countRequirementLevel.requiredLandId ?? landId;
        }

        if (landId != -1) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// If the level-1 stats or the count requirement cannot be found, the failure is logged and the
    /// method reports 0 of 0.
    /// </summary>
    public void GetBuiltCount(out int currentCount, out int maxCount)
    {
        BuildingStats stats;
        if (!this.stats.TryGetValue(1, out stats))
        {
            Logging.LogError("{0}: no stats for level: {1}", Logging.GetLogPrefix(this), 1);
            currentCount = 0;
            maxCount = 0;
            return;
        }

        Requirement requirement;
        if (!Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(stats.countRequirementId, out requirement))
        {
            Logging.LogError("{0}: no count requirement with id: {1}", Logging.GetLogPrefix(this), stats.countRequirementId);
            currentCount = 0;
            maxCount = 0;
            return;
        }

        UserRequirement userRequirement;
        if (Singleton<RequirementStore>.Instance.userRequirements.TryGetValue(requirement.id, out userRequirement))
        {
            currentCount = userRequirement.level;
        }
        else
        {
            currentCount = 0;
        }

        maxCount = currentCount;
        RequirementLevel countRequirementLevel;
        // Walks upward from the current count. With 2 built, levels 3 and 4 defined, level 3 met
        // and level 4 unmet, maxCount ends at 3. A level with no prerequisites counts as met.
        while (requirement.levels.TryGetValue(maxCount + 1, out countRequirementLevel))
        {
            if (countRequirementLevel.prerequisites == null
                || countRequirementLevel.prerequisites.AreMet())
            {
                maxCount++;
            }
            else
            {
                break;
            }
        }
    }

    [System.Serializable]
    public enum BuildingType
    {
        /// <summary>
        /// Values run 0 to 5, then HERO is pinned to 7, so 6 is unused and CLAN, ALLY and DEFENCE
        /// take 8, 9 and 10.
        /// </summary>
        NONE = 0,
        TOWNHALL,
        RESOURCE,
        RESEARCH,
        TRAIN,
        HEAL,
        HERO = 7,
        CLAN,
        ALLY,
        DEFENCE
    }
}
