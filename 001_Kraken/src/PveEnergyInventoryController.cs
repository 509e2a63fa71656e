using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using Tacticsoft;
using UnityEngine;

/// <summary>
/// Controller for PvE energy presented on the inventory dialog tabs.
/// NB: uses the View-Controller-Model (or something like it)
/// </summary>
public class PveEnergyInventoryController : AbstractInventoryController {
	
	// views
	public EnergyTrackingController energyTracker;
	
	// info
	private float requiredAmount;

	// cached data
	private readonly List<InventoryCounterUnit> energyUnits = new List<InventoryCounterUnit>(16);

	/// <summary>
	/// The required amount to tell clients of this that we have targeted enough for a task.
	/// </summary>
	public virtual float TargetValue {
		// This returns requiredAmount as it was last set, including 0 when no amount was given.
		get {
			return requiredAmount;
		}
	}

	/// <summary>
	/// IInventoryItemActionDelegate implementation
	/// </summary>
	public override bool PermitOveruse {
		get {
			return true;
		}
	}
	
	/// <summary>
	/// IInventoryItemActionDelegate implementation
	/// </summary>
	public override void Use(InventoryCounterUnit inventoryCounterUnit, int amount) {
		// No activity indicator is started here, unlike the resource tab.
		ResourceManager.UsePveEnergyItems(
			inventoryCounterUnit.id,
			amount,
			KrakenUtility.GetDefaultSuccessCallback<JObject>(gameObject, data => {
				AudioController.Instance.PlayInterfaceInventoryEnergyUsed();
			}),
			KrakenUtility.GetDefaultFailureCallback(gameObject));
	}

	/// <summary>
	/// Method to setup the controller from the owner side. Optional parameters are expected as follows:
	/// 1) Nothing - no required amount set
	/// 2) float - required amount set
	/// </summary>
	/// <param name="args">The optional args in the expected orders.</param>
	public override void Setup(params object[] args) {
		// Only a single argument sets the amount; any other count keeps the previous value, which
		// is 0 on a fresh instance. A non-float boxed value throws on the cast.
		if (args.Length == 1) {
			requiredAmount = (float)args[0];
		}

		// A negative amount is only logged; it is still stored and used.
		if (requiredAmount < 0.0f) {
			Logging.LogError("must pass in a valid amount of required energy");
		}
	}

	/// <summary>
	/// IInventoryController Implementation
	/// </summary>
	public override void OnShow() {
		// The requirement is pushed on each show, so a value changed by Setup takes effect on the
		// next show.
		energyTracker.SetRequiredAmount(requiredAmount);
		energyTracker.StartObservation(EnergyType.PVE);
		
		// Observe is paired with RemoveObservation in OnHide; showing twice without a hide in
		// between may register the observer twice.
		Singleton<ItemStore>.Instance.userItems.Observe(OnUserItemsUpdate);
		// Called once straight away so the table is filled before any store change arrives.
		OnUserItemsUpdate();
		
		StartCoroutine(DelayedTableRefresh());
	}

	/// <summary>
	/// IInventoryController Implementation
	/// </summary>
	public override void OnHide() {
		Singleton<ItemStore>.Instance.userItems.RemoveObservation(OnUserItemsUpdate);
		energyTracker.StopObservation();
	}

	private void OnUserItemsUpdate() {
		energyUnits.Clear();
		energyUnits.AddRange(Singleton<ItemStore>.Instance.GetItemsOfType<InventoryCounterUnit>(CounterUnitType.PveEnergy));
		// The list is rebuilt and re-sorted on every store change, then the table is reloaded.
		energyUnits.Sort(new InventoryCounterUnitComparer());
		tableView.ReloadData();
	}
	
	/// <summary>
	/// Delegate/DataSource implementation
	/// </summary>
	/// <param name="tableView"></param>
	/// <returns></returns>
	public override int GetNumberOfRowsForTableView(TableView tableView) {
		return energyUnits.Count;
	}
 
	/// <summary>
	/// Delegate/DataSource implementation
	/// </summary>
	public override TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
		InventoryItemController cell;
		TableViewCell tvCell = tableView.GetOrCreateCell(itemPrefab, itemParent, itemPrefab.reuseIdentifier, out cell);
		cell.Setup(this, energyUnits[row], (string)new LocalizedString("×{0:F0}"));
		return tvCell;
	}
}
