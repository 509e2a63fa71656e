/*
 * Offers a teleport to a chosen realm coordinate in a table with a header row showing the source
 * and destination, followed by one row per teleport item. Setup stores the coordinate from two
 * integer arguments, OnShow subscribes to item changes and reloads the table, and Use sends the
 * teleport request for that coordinate. The item list is built once from the tech tree and shared
 * by all instances through a static field.
 */
using JALMELIO;
using JALMELIO.Observation;
using System.Collections.Generic;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class TeleportInventoryController : AbstractInventoryController
{
	public TeleportInventoryHeaderController headerPrefab;

	/// <summary>
	/// Height of the header row, read once from the prefab's LayoutElement in OnAwake.
	/// </summary>
	private float headerPreferredHeight;

	/// <summary>
	/// Built on first access and then reused by every instance without being rebuilt.
	/// </summary>
	private static List<InventoryCounterUnit> _teleportUnits = null;

	private RealmCoordinate coordinate;

	private static List<InventoryCounterUnit> TeleportUnits
	{
		get
		{
			if (_teleportUnits == null)
			{
				_teleportUnits = new List<InventoryCounterUnit>
				{
					Singleton<TechTreeStore>.Instance.techTree.items[1901000001] as InventoryCounterUnit
				};
			}
			return _teleportUnits;
		}
	}

	protected override void OnAwake()
	{
		base.OnAwake();
		headerPreferredHeight = headerPrefab.GetComponent<LayoutElement>().preferredHeight;
	}

	/// <summary>
	/// Expects args[0] and args[1] to be boxed ints for x and y; other types make the casts throw.
	/// </summary>
	public override void Setup(params object[] args)
	{
		coordinate = new RealmCoordinate
		{
			x = (int)args[0],
			y = (int)args[1]
		};
	}

	public override void OnShow()
	{
		Singleton<ItemStore>.Instance.userItems.Observe(OnUserItemsUpdate);
		OnUserItemsUpdate();
		StartCoroutine(DelayedTableRefresh());
	}

	public override void OnHide()
	{
		Singleton<ItemStore>.Instance.userItems.RemoveObservation(OnUserItemsUpdate);
	}

	/// <summary>
	/// Resets the coordinate before the base cleanup.
	/// </summary>
	public override void Clean()
	{
		coordinate = RealmCoordinate.Empty;
		base.Clean();
	}

	public override void Use(InventoryCounterUnit inventoryCounterUnit, int amount)
	{
		// Only one item can be used at a time: a larger amount shows an alert and sends nothing,
		// and a single use sends only the coordinate, not the item.
		if (amount > 1)
		{
			KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Whoops"), (string)new LocalizedString("Cannot use more than 1 teleport item at one time."));
		}
		else
		{
			WorldService.TeleportCall(base.gameObject, coordinate);
		}
	}

	public override int GetNumberOfRowsForTableView(Tacticsoft.TableView tableView)
	{
		// One extra row for the header at index 0, so item rows are offset by one.
		return TeleportUnits.Count + 1;
	}

	public override float GetHeightForRowInTableView(Tacticsoft.TableView tableView, int row)
	{
		if (row == 0)
		{
			return headerPreferredHeight;
		}
		return base.GetHeightForRowInTableView(tableView, row);
	}

	public override Tacticsoft.TableViewCell GetCellForRowInTableView(Tacticsoft.TableView tableView, int row)
	{
		Tacticsoft.TableViewCell result = null;
		if (row == 0)
		{
			result = tableView.GetOrCreateCell<TeleportInventoryHeaderController>(headerPrefab, itemParent, headerPrefab.reuseIdentifier, out TeleportInventoryHeaderController headerController);
			headerController.Setup(coordinate.x, coordinate.y);
		}
		else
		{
			Tacticsoft.TableViewCell itemCell = tableView.GetOrCreateCell<InventoryItemController>(itemPrefab, itemParent, itemPrefab.reuseIdentifier, out InventoryItemController itemController);
			// Row 1 maps to item 0 because of the header row.
			itemController.Setup(this, TeleportUnits[row - 1], null, null, true, false, true);
			result = itemCell;
		}
		return result;
	}

	/// <summary>
	/// Because the item list is static, an item change only reloads the table; the list itself is
	/// not rebuilt.
	/// </summary>
	private void OnUserItemsUpdate()
	{
		tableView.ReloadData();
	}
}
