/*
 * Inventory counter unit whose int resourceType is exposed as the ResourceType enum.
 */
using System;

[Serializable]
public class ResourceTokenCounterUnit : InventoryCounterUnit {
    public int resourceType;

    public ResourceType ResourceType {
        // The cast does not check range, so unknown ints come through as unnamed enum values.
        get { return (ResourceType)resourceType; }
    }
}
