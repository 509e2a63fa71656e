/// <summary>
/// Inventory tab kinds, with None at 0 as the default.
/// </summary>
public enum InventoryTabType
{
    None = 0,
    Speedup = 1,
    Resource = 2,
    PveEnergy = 3,
    FeedDragon = 4,
    Shield = 5,
    Teleport = 6,
}

[System.Serializable]
public enum CounterUnitType
{
    Consumable = 1,

    Avatar = 2,
    
    Relic = 3,
    
    Rename = 4,

    /// <summary>
    /// From 101 on, values start a second range after the base kinds 1 to 4.
    /// </summary>
    DragonFood = 101,
    
    PveEnergy = 102,
    
    SpeedupToken = 103,

    ResourceToken = 104,
    
    PointsToken = 105,

    Shield = 106,
    
    Teleport = 107
}
