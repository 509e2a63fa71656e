/*
 * Shows a single march's details: a header naming the target, a countdown timer with a progress
 * bar, recall and speedup buttons, and a table of troop and resource rows. Setup turns the march's
 * components into flat troop and resource lists, with the hero appended after the troops, and the
 * table packs these three per troop row and two per resource row, each block led by a header row.
 * While the dialog is shown it observes the march in the realm store, and each change re-runs
 * Setup or closes the dialog if the march is gone. A repeating one-second invoke refreshes the
 * timer and buttons until OnHide cancels it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.UI;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class MarchDetailDialogController : KrakenDialogController, Tacticsoft.ITableViewDataSource
{	
	public Tacticsoft.TableView tableView;
	public TroopRowItemController troopItemPrefab;
	public TroopRowHeaderController troopHeaderPrefab;
	public ResourceRowItemController resourceItemPrefab;
    public ResourceRowHeaderController resourceHeaderPrefab;
	public Text header;
    public Text timer;
    public Slider progress;
    public ButtonStyleController recallButton;
    public ButtonStyleController speedupButton;
    public Text speedupPrice;
    
    float maxHeight;
	/// <summary>
	/// Troop entries followed by at most one hero entry, packed three per table row.
	/// </summary>
	readonly List<TroopRowItem> marchItems = new List<TroopRowItem>();
	readonly List<ResourceRowItem> resourceItems = new List<ResourceRowItem>();
	March march;
	/// <summary>
	/// Sum of troop component sizes, shown in the troop header; the hero's size is not included.
	/// </summary>
	ulong marchTroopTotal = 0;
	ulong resourceItemTotal = 0;

    #region UIDialogController Overrides
    protected override void Awake()
	{
		base.Awake();

        maxHeight = (transform as RectTransform).rect.height;

		tableView.dataSource = this;
	}

	public override void Setup(params object[] args)
	{
        // Setup is re-run on every march update, so the repeating timer is cancelled first to keep
        // only one running.
        CancelInvoke("UpdateMarchTimer");

		marchItems.Clear();
		resourceItems.Clear();

		if (args.Length != 1)
		{
			Logging.LogError("{0}: 1 parameter expected [(March) march], got {1}", Logging.GetLogPrefix(this), args.Length);
		}
		else
		{
			march = args[0] as March;
			marchTroopTotal = 0;
			resourceItemTotal = 0;

			RealmComponent heroItem = null;

			// A march with null components shows no troop or resource rows.
			if (march.components != null)
			{
				foreach (var item in march.components)
				{
					if (item.componentType == RealmComponentType.TROOP)
					{
						marchItems.Add(item.AsTroopItem());
						marchTroopTotal += item.size;
					}
					else if (item.componentType == RealmComponentType.DRAGON)
					{
						// If several DRAGON components exist, only the last one is kept.
						heroItem = item;
					}
					else if (item.componentType == RealmComponentType.RESOURCE)
					{
						resourceItems.Add(item.AsResourceItem());
						resourceItemTotal += item.size;
					}
				}

				// hero is always the last item in enumerable
				if (heroItem != null)
				{
					marchItems.Add(heroItem.AsHeroItem());
				}
			}

			// The speedup cost is formatted with abbreviation for the button label.
			speedupPrice.text = KrakenUtility.FormatDecimal(march.speedupCost, abbreviation: true);

			// Fires immediately and then every second, so the timer and buttons are correct from
			// the first frame.
			InvokeRepeating("UpdateMarchTimer", 0, 1);
		}

        // Header
        ColorAssetContainer colorAsset = AssetContainerController.Instance.colorAsset;
        // The target's name is built as rich-text color tags; the group tag is colored as clan
        // when it matches the player's group and as other otherwise.
        string name = string.Empty;
        if (march.targetGroupId != null)
        {
            Color groupColor = GroupStore.Instance.groupId == march.targetGroupId ? colorAsset.textClan : colorAsset.textOther;
            name = string.Format("<color=#{0}>[{1}]</color><color=#{2}>{3}</color>", groupColor.ToHex(), march.targetGroupTag, colorAsset.titleNormal.ToHex(), march.targetName);
        }
        else
        {
            name = string.Format("<color=#{0}>{1}</color>", colorAsset.titleNormal.ToHex(), march.targetName);
        }
        header.text = string.Format(new LocalizedString("{0} {1} @ {2}"), march.action, name, KrakenUtility.FormatCoordinate(march.actionX, march.actionY));

        // Reloading after both lists are rebuilt keeps row counts consistent with the data; then
        // the view is scrolled back to the top.
        tableView.ReloadData();
		tableView.scrollY = 0;
    }

    public override void OnShow()
    {
        base.OnShow();

        if (march != null)
        {
            // Subscribes to store changes for this march key; OnHide removes the same handler.
            Singleton<RealmStore>.Instance.marches.ObserveKey(march.key, OnMarchUpdate);
        }
    }

    public override void OnHide()
    {
        if (march != null)
        {
            Singleton<RealmStore>.Instance.marches.RemoveObservationOnKey(march.key, OnMarchUpdate);
            CancelInvoke("UpdateMarchTimer");

            // Clearing the march makes any late timer tick return early and prevents double
            // unsubscription.
            march = null;
        }

        base.OnHide();
    }
    
    void UpdateMarchTimer()
    {
        if (march == null)
        {
            return;
        }

        // Control recall/speedup button
        if (march.ownerUserId == UserStore.Instance.gameUser.userId && march.ownerUserId != null)
        {
            recallButton.interactable = !march.returning;
            bool speedable = march.speedable;
            speedupButton.gameObject.SetActive(speedable);
            speedupButton.interactable = speedable;
        }
        else
        {
            recallButton.interactable = false;
            speedupButton.gameObject.SetActive(false);
            speedupButton.interactable = false;
        }

        int seconds = (int)(BaseUtility.TimestampToDateTime(march.arrivalTime) - TimeSyncStore.Instance.CurrentServerTime).TotalSeconds;
        // Clamped so that a march past its arrival time shows zero rather than a negative
        // countdown.
        seconds = Mathf.Max(0, seconds);

        // Update Timer
        timer.text = KrakenUtility.FormatTimeSpan(TimeSpan.FromSeconds(seconds));
        // Progress is the elapsed fraction of the trip: if arrivalTime - departureTime is 100 and
        // 25 seconds remain, the value is 1 - 25/100 = 0.75.
        progress.value = 1.0f - (seconds / (float)(march.arrivalTime - march.departureTime));
    }
    #endregion

    #region Event Handlers
    public void OnMarchUpdate(March oldValue, March newValue)
    {
        // A null new value means the march left the store, so the dialog closes; otherwise it is
        // rebuilt from the new value.
        if (newValue == null)
        {
            KrakenScreenController.Instance.HideDialog<MarchDetailDialogController>(false);
        }
        else
        {
            Setup(newValue);
        }
    }
    #endregion

    #region TableView functions
    int GetTroopRowCount()
    {
        // Ceiling division by three items per row: 7 items give (7+2)/3 = 3 rows, and 0 items give
        // 0.
        return (marchItems.Count + 2) / 3;
    }

    bool ShowTroopHeader()
    {
        return marchItems.Count > 0;
    }

    int GetResourceRowCount()
    {
        // Ceiling division by two items per row: 5 items give (5+1)/2 = 3 rows.
        return (resourceItems.Count + 1) / 2;
    }

    bool ShowResourceHeader()
    {
        return resourceItems.Count > 0;
    }

    /// <summary>
    /// Maps a table row to its prefab and the item slice it shows. The layout is a troop header,
    /// then troop rows, then a resource header, then resource rows, and each header is present only
    /// when its list is non-empty. For example, with 7 troop items, row 3 gives start 6 and count
    /// min(3, 1) = 1.
    /// </summary>
    JALMELIO.Tuple<Tacticsoft.TableViewCell, IList> GetCellPrefabAndData(int tableViewRow)
    {
        // Troops starts from 0
        if (tableViewRow < GetTroopRowCount() + (ShowTroopHeader() ? 1 : 0))
        {
            int troopRow = tableViewRow - 0;
            if (troopRow == 0)
            {
                return new JALMELIO.Tuple<Tacticsoft.TableViewCell, IList>(troopHeaderPrefab, null);
            }
            else
            {
                int start = (troopRow - 1) * 3;
                int count = Math.Min(3, marchItems.Count - start);
                IList items = marchItems.GetRange(start, count);
                return new JALMELIO.Tuple<Tacticsoft.TableViewCell, IList>(troopItemPrefab, items);
            }
        }

        // Subtracts the whole troop block, header included, so the resource header lands on index
        // 0; with no troops the block is 0 rows.
        int resourceRow = tableViewRow - (GetTroopRowCount() + (ShowTroopHeader() ? 1 : 0));
        if (resourceRow == 0)
        {
            return new JALMELIO.Tuple<Tacticsoft.TableViewCell, IList>(resourceHeaderPrefab, null);
        }
        else
        {
            int start = (resourceRow - 1) * 2;
            int count = Math.Min(2, resourceItems.Count - start);
            IList items = resourceItems.GetRange(start, count);
            return new JALMELIO.Tuple<Tacticsoft.TableViewCell, IList>(resourceItemPrefab, items);
        }
    }

    public int GetNumberOfRowsForTableView(Tacticsoft.TableView tableView)
    {
        int troopRows = GetTroopRowCount();
        int troopHeader = ShowTroopHeader() ? 1 : 0;
        
        int resourceRows = GetResourceRowCount();
        int resourceHeader = ShowResourceHeader() ? 1 : 0;

        // The total must match the layout walked by GetCellPrefabAndData.
        return troopRows + troopHeader + resourceRows + resourceHeader;
    }

    public float GetHeightForRowInTableView(Tacticsoft.TableView tableView, int row)
    {
        // Row 0 gets the troop header's height; every other row, resource rows included, gets the
        // troop item's height.
        if (row == 0)
        {
            return (troopHeaderPrefab.transform as RectTransform).rect.height;
        }

        return (troopItemPrefab.transform as RectTransform).rect.height;
    }

    public Tacticsoft.TableViewCell GetCellForRowInTableView(Tacticsoft.TableView tableView, int row)
    {
        JALMELIO.Tuple<Tacticsoft.TableViewCell, IList> prefabAndData = GetCellPrefabAndData(row);

        var cellPrefab = prefabAndData.First;
        // Cells are pooled per prefab's reuse identifier, so headers and item rows are never
        // swapped for one another.
        var cell = tableView.GetReusableCell(cellPrefab.reuseIdentifier);
        if (cell == null)
        {
            cell = Instantiate(cellPrefab);
        }

        // The branch is chosen by the cell's concrete type; slots past the end of a partial row
        // are passed as null.
        if (cell as TroopRowHeaderController != null)
        {
            (cell as TroopRowHeaderController).Setup(new LocalizedString("Total Troops"), marchTroopTotal);
        }
        else if (cell as TroopRowItemController != null)
        {
            IList items = prefabAndData.Second;
            TroopRowItem item1 = items.Count >= 1 ? items[0] as TroopRowItem : null;
            TroopRowItem item2 = items.Count >= 2 ? items[1] as TroopRowItem : null;
            TroopRowItem item3 = items.Count >= 3 ? items[2] as TroopRowItem : null;
            (cell as TroopRowItemController).Setup( item1, item2, item3);
        }
        else if (cell as ResourceRowHeaderController != null)
        {
            (cell as ResourceRowHeaderController).Setup(new LocalizedString("Total Resources"), resourceItemTotal);
        }
        else if (cell as ResourceRowItemController != null)
        {
            IList items = prefabAndData.Second;
            ResourceRowItem item1 = items.Count >= 1 ? items[0] as ResourceRowItem : null;
            ResourceRowItem item2= items.Count >= 2 ? items[1] as ResourceRowItem : null;
            (cell as ResourceRowItemController).Setup(item1, item2);
        }
        
        return cell;
    }
    #endregion

    #region Button Events
    public void OnRecallButtonClicked()
    {
        WorldService.RecallUserMarchCall(gameObject, march,
                                         new RemoteSuccessCallback<JObject>(
                                             (JObject data) =>
                                             {
                                                 // NOTE: no need to modify the local march store data.
                                                 // Server will notify us of march changes, therefore UDP data would suffice
                                                 ActivityIndicatorController.StopActivityIndicator(gameObject);
                                                 // On success the realm menu is closed along with the
                                                 // activity indicator.
                                                 KrakenScreenController.Instance.HideRealmMenu();
                                             }),
                                         KrakenUtility.GetDefaultFailureCallback(gameObject));
    }

    public void OnSpeedupButtonClicked()
    {
        WorldService.SpeedupUserMarchCall(gameObject, march,
                                          new RemoteSuccessCallback<UserMarchPacket>(
                                              (UserMarchPacket data) =>
                                              {
                                                  ActivityIndicatorController.StopActivityIndicator(gameObject);
                                                  AudioController.Instance.PlayInterfaceSpeedupCompleted("march");
                                                  // Disabled until the next timer tick, which sets
                                                  // interactable from the march's speedable flag
                                                  // again.
                                                  speedupButton.interactable = false;
                                              }),
                                          KrakenUtility.GetDefaultFailureCallback(gameObject));
    }
    
    #endregion
}
