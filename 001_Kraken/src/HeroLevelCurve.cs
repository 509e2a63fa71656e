/*
 * Hero experience curve with levels keyed by number, each holding the total experience needed to
 * reach it.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class HeroLevelCurve {
    public int levelCurveId;
    public Dictionary<int, HeroLevelCurveItem> levels;

    /// <summary>
    /// Walks keys 1..levels.Count and returns the first level whose experienceRequired exceeds
    /// experience, plus the level before it. With 1→100 and 2→250, 120 gives (2, level 2, 1, level
    /// 1), 50 gives (1, level 1, 0, null), and 300 gives Empty. Missing keys are skipped.
    /// </summary>
    public HeroLevelRange GetLevelRangeForExperience(long experience) {
        HeroLevelCurveItem lastLevel = null;
        for (int i = 1; i <= levels.Count; i++) {
            HeroLevelCurveItem level = null;
            if (levels.TryGetValue(i, out level) && level != null && experience < level.experienceRequired) {        // make extra sure that we have at least 1 level for the upper
                return new HeroLevelRange(i, level, i - 1, lastLevel);
            } else if (level != null) {
                lastLevel = level;
            }
        }
        return HeroLevelRange.Empty();
    }
}

[Serializable]
public class HeroLevelCurveItem {
    public int level;
    public long experienceRequired;
}
