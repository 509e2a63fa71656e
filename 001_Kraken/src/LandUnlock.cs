/*
 * Unlock rule for a land, based on other lands' ids. The rule reads their current state from
 * Singleton<LandStore>.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class LandUnlock {
    public int landID;
    public List<int> requireAny;
    public List<int> requireAll;

    public LandUnlock(int landID) {
        this.landID = landID;
        requireAny = new List<int>();
        requireAll = new List<int>();
    }

    /// <summary>
    /// A land counts as cleared when it is known, has no landPve, is explored and has no
    /// exploration. Every requireAll land must be cleared and at least one requireAny land must be.
    /// An empty requireAny therefore always gives false.
    /// </summary>
    public bool IsMet() {
        Land land = null;

        // if any requireAll are unclaimed or still in progress, the unlock is not met
        for(int i = 0; i < requireAll.Count; i++) {
            // An id that LandStore does not hold fails the rule at once.
            if (!Singleton<LandStore>.Instance.lands.TryGetValue(requireAll[i], out land) ||
                land.landPve != null ||
                land.unexplored ||
                land.exploration != null) {
                return false;
            }
        }

        // if any requireAny are claimed
        bool anyRequireAnyMet = false;
        for (int i = 0; i < requireAny.Count; i++) {
            if (Singleton<LandStore>.Instance.lands.TryGetValue(requireAny[i], out land) &&
                land.landPve == null &&
                !land.unexplored &&
                land.exploration == null) {
                anyRequireAnyMet = true;
                break;
            }
        }

        return anyRequireAnyMet;
    }

    public override string ToString() {
        return string.Format("[LandUnlock] landID: {0}", landID);
    }
}
