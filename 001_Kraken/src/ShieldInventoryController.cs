using System.Collections.Generic;
using JALMELIO;
using Tacticsoft;

/// <summary>
/// Controller for shield presented on the inventory dialog tabs.
/// NB: uses the View-Controller-Model (or something like it)
/// </summary>
public class ShieldInventoryController : AbstractInventoryController {

	/// <summary>
	/// Menu header
	/// </summary>
	public ShieldInventoryHeaderController headerController;

	/// <summary>
	/// Read once in Setup. Rows and header keep that value until Setup runs again.
	/// </summary>
	private bool canShield;
	
	// cached data
	private readonly List<InventoryCounterUnit> shields = new List<InventoryCounterUnit>(4);

	protected override void OnAwake() {
		base.OnAwake();
	}

	// Implementation

	/// <summary>
	/// Setup the shield inventory view.
	/// </summary>
	/// <param name="args"></param>
	public override void Setup(params object[] args) {
		// check whether the user can shield
		canShield = WorldService.CanUserShield;
		
		// setup the view parameters
		headerController.Setup(canShield);
	}

	/// <summary>
	/// IInventoryController Implementation
	/// </summary>
	public override void OnShow() {
		// update shield
		Singleton<ItemStore>.Instance.userItems.Observe(OnUserItemsUpdate);
		OnUserItemsUpdate();
		
		StartCoroutine(DelayedTableRefresh());
	}
	
	/// <summary>
	/// IInventoryController Implementation
	/// </summary>
	public override void OnHide() {
		Singleton<ItemStore>.Instance.userItems.RemoveObservation(OnUserItemsUpdate);
	}

	public override void Clean() {
		headerController.Clean();
		
		base.Clean();
	}
	
	/// <summary>
	/// IInventoryItemActionDelegate implementation
	/// </summary>
	public override void Use(InventoryCounterUnit inventoryCounterUnit, int amount) {
		// Shields can only be applied one at a time; a larger amount shows an alert and does
		// nothing.
		if(amount > 1){
			KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Whoops"), (string)new LocalizedString("Cannot use more than 1 shield item."));
			return;
		}

		WorldService.ApplyShieldCall(gameObject, inventoryCounterUnit.id);
	}

	/// <summary>
	/// Delegate/DataSource implementation
	/// </summary>
	/// <param name="tableView"></param>
	/// <returns></returns>
	public override int GetNumberOfRowsForTableView(TableView tableView) {
		return shields.Count;
	}
 
	/// <summary>
	/// Delegate/DataSource implementation
	/// </summary>
	/// <param name="tableView"></param>
	/// <param name="row"></param>
	/// <returns></returns>
	public override float GetHeightForRowInTableView(TableView tableView, int row) {
		return base.GetHeightForRowInTableView(tableView, row);
	}
 
	/// <summary>
	/// Delegate/DataSource implementation
	/// </summary>
	public override TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
		InventoryItemController cell;
		TableViewCell tvCell = tableView.GetOrCreateCell(itemPrefab, itemParent, itemPrefab.reuseIdentifier, out cell);
		// The modal formatter is null and bulkUse is false, so Use never opens the stack modal.
		// canShield disables the use button.
		cell.Setup(this, shields[row], FormatShieldValue, null, true, false, canShield);
		return tvCell;
	}

	private void OnUserItemsUpdate() {
		shields.Clear();
		shields.AddRange(Singleton<ItemStore>.Instance.GetItemsOfType<InventoryCounterUnit>(CounterUnitType.Shield));
		shields.Sort(new InventoryCounterUnitComparer());
		tableView.ReloadData();
	}

	/// <summary>
	/// Counter values are taken as seconds, e.g. 3600 becomes a one-hour span.
	/// </summary>
	private string FormatShieldValue(float value) {
		System.TimeSpan duration = System.TimeSpan.FromSeconds(value);
		return KrakenUtility.FormatAbbreviatedTimeSpan(duration, true, 0);
	}
}
