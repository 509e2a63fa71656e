/*
 * Inventory item actions: use or buy an amount, or react when none are owned.
 */
using System;

/// <summary>
/// Buy's successCallback defaults to null, so callers may omit it.
/// </summary>
public interface IInventoryItemActionDelegate
{
    float TargetValue { get; }

    bool PermitOveruse { get; }

    void Use(InventoryCounterUnit inventoryCounterUnit, int amount);

    void Buy(InventoryCounterUnit inventoryCounterUnit, int amount, Action successCallback = null);

    void NoneOwned(InventoryCounterUnit inventoryCounterUnit);
}
