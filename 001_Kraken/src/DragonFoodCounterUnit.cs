/*
 * Food item limited to listed hero types. A null list allows any hero, and the list is copied into
 * a set on the first check.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class DragonFoodCounterUnit : InventoryCounterUnit {
    public List<int> validHeroTypes;
    /// <summary>
    /// Built once from validHeroTypes and then reused, so later edits to the list are not seen.
    /// </summary>
    [NonSerialized]
    public HashSet<int> validHeroTypesSet;

    public bool ValidForHero(int heroType) {
        if (validHeroTypes == null) {
            return true;
        }
        if (validHeroTypesSet == null) {
            validHeroTypesSet = new HashSet<int>(validHeroTypes);
        }
        return validHeroTypesSet.Contains(heroType);
    }
}
