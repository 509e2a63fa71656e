/*
 * Player equipment entry with experience and level. ExperienceRequired, CanLevelUp and CanDispel
 * read its ExperienceUnit definition from the tech tree, and that definition is looked up again on
 * each access.
 */
using UnityEngine;

using Newtonsoft.Json;

public class UserExperienceUnit {
    public int id;
    public int experienceUnitId;
    public int experience;
    public int? experienceRequired;
    public int level;
    public ExperienceUnitLocation location;

    [JsonIgnore]
    public ExperienceUnit ExperienceUnit {
        get {
            ExperienceUnit experienceUnit;
            Singleton<TechTreeStore>.Instance.techTree.equipment.TryGetValue(experienceUnitId, out experienceUnit);
            return experienceUnit;
        }
    }

    /// <summary>
    /// Uses the stored experienceRequired if present, then the curve's cost for level + 1, then
    /// int.MaxValue. int.MaxValue makes CanLevelUp's experience test fail unless experience is
    /// exactly int.MaxValue.
    /// </summary>
    public int ExperienceRequired() {
        if (experienceRequired != null) {
            return experienceRequired.Value;
        } else if (ExperienceUnit != null && ExperienceUnit.LevelCurve != null && ExperienceUnit.LevelCurve.levels.ContainsKey(level + 1)) {
            return ExperienceUnit.LevelCurve.levels[level + 1].experienceCost;
        } else {
            return int.MaxValue;
        }
    }

    /// <summary>
    /// Level 3, experience 120, required 100, maxLevel 5 and a 10-entry curve give true. A null
    /// maxLevel means no cap, but level must still be below the curve's entry count.
    /// </summary>
    public bool CanLevelUp() {
        return (experience >= ExperienceRequired()
                && ExperienceUnit != null
                && (ExperienceUnit.maxLevel == null || level < ExperienceUnit.maxLevel.Value)
                && ExperienceUnit.LevelCurve != null
                && level < ExperienceUnit.LevelCurve.levels.Count);
    }

    public bool CanDispel() {
        var itemDefinition = ExperienceUnit;
        if (itemDefinition == null) {
            return false;
        }

        // can dispel if at least one of the ecost values are > 0
        var hasEcost = itemDefinition.valuePoints > 0 ||
                       itemDefinition.valueRes1 > 0 ||
                       itemDefinition.valueRes2 > 0 ||
                       itemDefinition.valueRes3 > 0 ||
                       itemDefinition.valueRes4 > 0;
        return hasEcost;
    }
}
