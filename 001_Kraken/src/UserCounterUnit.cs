/*
 * Counted item owned by the player.
 */
using UnityEngine;

public class UserCounterUnit {
    public int count;
    public int counterUnitId;
    public int lastModified;

    public CounterUnit Unit {
        get {
            CounterUnit item = null;
            // TryGetValue leaves item null when counterUnitId is absent, so Unit returns null.
            Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(counterUnitId, out item);
            return item;
        }
        private set {
            
        }
    }
}
