using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;

[System.Serializable]
public class CounterUnitConversionItem {
    public int counterUnitId;
    public int count;
}

[System.Serializable]
public class CounterUnitConversionOutput {
    public List<CounterUnitConversionItem> outputCounterUnits;
    public int weight;
}

[System.Serializable]
public class CounterUnitConversion {
    public int id;
    public int outputCount;
    public int costRes1;
    public int costRes2;
    public int costRes3;
    public int costRes4;
    public float successRate;
    public List<CounterUnitConversionItem> inputCounterUnits;
    public Dictionary<int, CounterUnitConversionOutput> alternativeOutput;

    /*
     * userItems - user owned items for this recipe
     * equippedCounts - what is currently on an equipment we wish to craft
     * recipeCount - how many of these items we wish to craft
     * checkIngredientCraftability - whether or not the ingredients should be checked for craftability or just an amount check
     * itemsInEvaluation - used to avoid circular recursion; a set of counter unit ids currently being evaluated
     */
    public bool IsSatisfied(Dictionary<int, UserCounterUnit> userItems, Dictionary<int, int> equippedCounts = null, int recipeCount = 1, bool checkIngredientCraftability = false, HashSet<int> itemsInEvaluation = null) {
        // Every input must be covered; the first shortfall that cannot be made up ends the check
        // with false.
        foreach (CounterUnitConversionItem item in inputCounterUnits) {
            // circular recursion check
            if (checkIngredientCraftability && itemsInEvaluation != null && itemsInEvaluation.Contains(item.counterUnitId)) {
                return false;
            }

            UserCounterUnit userCounterUnit = null;
            // Owned and equipped counts add up: 2 owned plus 1 equipped meets a need of 3.
            int userCount = userItems.TryGetValue(item.counterUnitId, out userCounterUnit) ? userCounterUnit.count : 0;
            userCount += equippedCounts != null ? equippedCounts.GetValueOrDefault(item.counterUnitId) : 0;
            // Per-item need scales with the batch: 4 per craft times 3 crafts needs 12.
            int requiredCount = item.count * recipeCount;
            if (userCount < requiredCount) {
                // if we're not checking for craftability short circuit right here
                if (!checkIngredientCraftability) {
                    return false;
                }

                // we will need 'requiredCount - userCount' more to fulfill the recipe
                // if that thing is also craftable we need to take those ingredients into account
                if (itemsInEvaluation != null && Singleton<ItemStore>.Instance.IsCraftable(item.counterUnitId, requiredCount - userCount, itemsInEvaluation)) {
                    continue;
                }

                return false;
            }
        }

        return true;
    }

    public CounterUnitConversionType Type {
        get {
            return successRate > 0 ? CounterUnitConversionType.EXCHANGE : CounterUnitConversionType.CRAFT;
        }
        // Empty setter; Type is always derived from successRate.
        private set {}
    }
}
