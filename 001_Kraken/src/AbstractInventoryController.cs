/*
 * Base for inventory screens that list items in a TableView. Subclasses supply the rows, the cells
 * and the Setup, OnShow and OnHide hooks. Awake makes this object the table's data source and
 * caches the item prefab's preferred height, which every row then uses. Buy starts an activity
 * indicator and sends a points purchase. On success it stops the indicator, plays the buy sound
 * and runs the caller's callback. By default Use does nothing, TargetValue is -1 and PermitOveruse
 * is false.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Tacticsoft;
using UnityEngine.UI;
public abstract class AbstractInventoryController : MonoBehaviour, ITableViewDataSource, IInventoryItemActionDelegate
{
    public TableView tableView;
    public InventoryItemController itemPrefab;
    public Transform itemParent;
    private float prefabPreferredHeight;

    // Common

    public abstract void Setup(params object[] args);

    public abstract void OnShow();

    public abstract void OnHide();

    // TableView Overrides

    public abstract int GetNumberOfRowsForTableView(TableView tableView);

    public abstract TableViewCell GetCellForRowInTableView(TableView tableView, int row);

    #region MonoBehaviour
    protected virtual void Awake()
    {
        OnAwake();
    }

    protected virtual void OnAwake()
    {
        // The table asks this object for row counts, heights and cells, so this must be set before
        // the table first loads.
        tableView.dataSource = this;
        // The prefab needs a LayoutElement component. Its preferred height is read once here and
        // returned for every row by GetHeightForRowInTableView.
        prefabPreferredHeight = itemPrefab.GetComponent<LayoutElement>().preferredHeight;
    }
    #endregion

    public virtual void Clean()
    {

    }

    public virtual float TargetValue
    {
        get { return -1f; }
    }

    public virtual bool PermitOveruse
    {
        get { return false; }
    }

    // IInventoryItemDelegate

    public virtual void Use(InventoryCounterUnit inventoryCounterUnit, int amount)
    {
    }

    public virtual void Buy(InventoryCounterUnit inventoryCounterUnit, int amount, Action successCallback)
    {
        ActivityIndicatorController.StartActivityIndicator(gameObject);

        // The success lambda captures successCallback so the response handler can run it. Failures
        // go to the shared default failure handler for this object.
        ItemManager.PurchaseItemsWithPoints(inventoryCounterUnit.id, amount, data => OnPurchaseItemsWithPointsSuccess(data, successCallback), KrakenUtility.GetDefaultFailureCallback(gameObject));
    }

    private void OnPurchaseItemsWithPointsSuccess(Newtonsoft.Json.Linq.JObject data, Action callback)
    {
        ActivityIndicatorController.StopActivityIndicator(gameObject);

        AudioController.Instance.PlayInterfaceInventoryGenericBuyCompleted();

        // The callback is optional, so a null callback is skipped.
        if (callback != null)
        {
            callback();
        }
    }

    public virtual void NoneOwned(InventoryCounterUnit inventoryCounterUnit)
    {
        KrakenScreenController.Instance.ShowAlertModal((LocalizedString)"Whoops!", string.Format((LocalizedString)"You don't have any {0}", inventoryCounterUnit.name), AssetContainerController.Instance.uiAsset.misc.errorIcon, null, (LocalizedString)"OK");
    }

    public virtual float GetHeightForRowInTableView(TableView tableView, int row)
	{
		return prefabPreferredHeight;
	}

	/// <summary>
	/// Yields once so that ReloadData runs on the next frame instead of during the current call.
	/// </summary>
	protected IEnumerator DelayedTableRefresh()
	{
		yield return null;
		tableView.ReloadData();
	}
}
