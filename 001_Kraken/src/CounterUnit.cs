/*
 * Item models: an equality comparer for CounterUnitType keys, the serializable item definition,
 * and an inventory subtype that adds a held value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

public class CounterUnitTypeEqualityComparer : IEqualityComparer<CounterUnitType>
{
    bool IEqualityComparer<CounterUnitType>.Equals(CounterUnitType x, CounterUnitType y)
    {
        return x == y;
    }

    /// <summary>
    /// Hashes by the enum's underlying value, so equal values hash alike.
    /// </summary>
    int IEqualityComparer<CounterUnitType>.GetHashCode(CounterUnitType obj)
    {
        return (int) obj;
    }
}


/// <summary>
/// Newtonsoft routes JSON conversion of CounterUnit through CounterUnitConverter.
/// </summary>
[JsonConverter(typeof(CounterUnitConverter))]
[System.Serializable]
public class CounterUnit
{
    public int id;
    public int? baseId;
    public CounterUnitType type;
    public int sortType;
    public string name;
    public string description;
    public string assetName;
    public int cost;
    public int pointsCost;
    public int? lifetime;
    public int rarity = 1;
    public int? maxCount;
    public int? activateCount;
}

[Serializable]
public class InventoryCounterUnit : CounterUnit
{
    public float value;

    public float DisplayValue
    {
        get
        {
            // Shield items display their lifetime instead of value. A Shield with a null lifetime
            // makes the explicit cast throw InvalidOperationException.
            if (type == CounterUnitType.Shield)
                return (float) lifetime;
            return value;
        }
    }
}
