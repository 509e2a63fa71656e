    /*
     * Lets the player pick how much of each allowed resource to send to another player's site,
     * within a sending cap, and then starts the march. Setup stores the target Site. OnShow
     * subscribes to two attribute keys and recomputes cap, tax and event tax, which also reloads
     * the table; OnHide unsubscribes. Each table row reports its slider through SetResourceCount
     * and first asks GetAvailableResourceSpace, which keeps currentSelectedResourcesTotal within
     * sendCap. The allowed types, and so the rows, depend on whether the event resource is enabled
     * in the game config.
     */
    using JALMELIO;
    using JALMELIO.Extension;
    using JALMELIO.Utility;
    using DG.Tweening;
    using System.Collections.Generic;
    using Tacticsoft;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class SendResourcesDialogController : KrakenDialogController, ITableViewDataSource {
    	public SendResourcesDialogItemController resourceItemPrefab;

    	public TableView tableView;
    	public Text recipientText;
    	public Text carryCapText;
    	public ButtonStyleController sendButton;

        // Can't be resource since resource value are sint32, while we need far larger than that range 
        private float sendCap = 0;
        /// <summary>
        /// Tax rate in attribute data units; each row divides it by
        /// AttributeUtility.DATA_PERCENTAGE_BASE.
        /// </summary>
        private int sendTax = 0;
        private int eventTax = 0; // If enabled

        Dictionary<ResourceType, long> selectedResourceCounts;
    	Site site;

    	/// <summary>
    	/// Sum of all values in selectedResourceCounts, kept up to date by adding deltas in
    	/// SetResourceCount rather than by summing again.
    	/// </summary>
    	public long currentSelectedResourcesTotal { get; private set; }

        private ResourceType[] resourceTypesAllowedDefault = new ResourceType[] { ResourceType.GOLD, ResourceType.FOOD, ResourceType.STONE };
        private ResourceType[] resourceTypesAllowedEvent = new ResourceType[] { ResourceType.GOLD, ResourceType.FOOD, ResourceType.STONE, ResourceType.EVENT };

        /// <summary>
        /// Read again on every call, so the row count and the mapping from row to type follow the
        /// current config at each reload.
        /// </summary>
        private ResourceType[] ResourceTypesAllowed {
            get {
                return Singleton<ConfigStore>.Instance.GameConfig.val.eventResourceEnabled ? resourceTypesAllowedEvent : resourceTypesAllowedDefault;
            }
        }

    	protected override void Awake () {
    		base.Awake ();

    		tableView.dataSource = this;

    		// Every type that can be allowed is seeded with 0, so the dictionary lookups in
    		// SetResourceCount and in building cells never miss, even if the config changes later.
    		selectedResourceCounts = new Dictionary<ResourceType, long> (new ResourceTypeEqualityComparer ());

            foreach (ResourceType resourceType in resourceTypesAllowedEvent) {
    			selectedResourceCounts [resourceType] = 0;
    		}
    	}

    	public override void Setup (params object[] args) {
    		// Exactly one argument is accepted; otherwise the error is logged and the recipient
    		// text is not set.
    		if (args.Length < 1 || args.Length > 1) {
    			Logging.LogError ("{0}: 1 parameter expected [(Site) site], got {1}", new object[] { Logging.GetLogPrefix (this), args.Length });
    			return;
    		}

    		site = args [0] as Site;
    		ColorAssetContainer colorAsset = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;
    		string ownerName = KrakenUtility.FormatUsernameWithColor (site.ownerUsername, site.ownerGroupId, site.ownerGroupName, colorAsset.titleNormal, colorAsset.textClan, colorAsset.textOther, false);

    		recipientText.text = string.Format ((string)new LocalizedString ("to {0} @ {1}"), ownerName, KrakenUtility.FormatCoordinate (site.x, site.y));
    	}

    	public override void OnShow () {
    		base.OnShow ();
    		// Both keys share one handler; the direct call afterwards fills cap and tax before any
    		// change notification arrives.
    		Singleton<AttributeStore>.Instance.attributes.ObserveKey (AttributeKey.RESOURCE_SENDING_CAP_ADDITION, OnAttributesUpdate);
    		Singleton<AttributeStore>.Instance.attributes.ObserveKey (AttributeKey.RESOURCE_SENDING_TAX_ADDITION, OnAttributesUpdate);
    		OnAttributesUpdate ();
    	}

    	public override void OnHide () {
    		Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey (AttributeKey.RESOURCE_SENDING_CAP_ADDITION, OnAttributesUpdate);
    		Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey (AttributeKey.RESOURCE_SENDING_TAX_ADDITION, OnAttributesUpdate);
    		base.OnHide ();
    	}

    	public void OnAttributesUpdate (object oldValue, object newValue) {
    		OnAttributesUpdate ();
    	}

        private void OnAttributesUpdate () {
            
            // The cap stays a float, while the tax query is truncated to int.
            sendCap = Singleton<AttributeStore>.Instance.Query (AttributeType.RESOURCE_SENDING_CAP, 0f, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null, true, true, true);
            sendTax = (int)Singleton<AttributeStore>.Instance.Query (AttributeType.RESOURCE_SENDING_TAX, 0f, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null, true, true, true);
            // Uses the configured event tax rate when set, and falls back to the normal sending
            // tax when it is null.
            eventTax = Singleton<ConfigStore>.Instance.GameConfig.val.eventResourceTaxRate ?? sendTax;
            UpdateCapText ();
            // Reloading rebuilds the rows so that each one receives the new tax rate.
            tableView.ReloadData ();
        }

    	private void UpdateCapText () {
    		ColorAssetContainer colorAsset = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;
    		// "Reached" shows whenever the total is at or above the cap, including a cap of 0 with
    		// nothing selected.
    		if (currentSelectedResourcesTotal >= sendCap) {
    			carryCapText.text = (string) new LocalizedString ("Reached");
    			carryCapText.color = colorAsset.textWarning;
    		} else {
    			carryCapText.text = string.Format ((string) new LocalizedString ("{0} / {1}"), KrakenUtility.FormatDecimal (currentSelectedResourcesTotal, false, false), KrakenUtility.FormatDecimal ((long) sendCap, false, false));
    			carryCapText.color = colorAsset.textNormal;
    		}
    	}

    	public void OnSendButtonClicked () {
    		if (!KrakenUtility.PreMarchCheck ()) {
    			return;
    		}

    		// Nothing is sent when no resource was selected.
    		if (currentSelectedResourcesTotal <= 0) {
    			return;
    		}
    		ActivityIndicatorController.StartActivityIndicator (gameObject, true);
    		// EVENT is read with a default of 0; it stays 0 unless an event row was used.
    		WorldManager.SendUserResourceMarch (site.objectId, site.x, site.y, selectedResourceCounts [ResourceType.GOLD], selectedResourceCounts [ResourceType.FOOD], selectedResourceCounts [ResourceType.STONE], selectedResourceCounts.GetValueOrDefault (ResourceType.EVENT, 0L), OnSendMarchSuccess, KrakenUtility.GetDefaultFailureCallback (gameObject, null, null, false), false);
    	}

    	/// <summary>
    	/// Stops the spinner, hides all screens, and if the reply carries the outbound march, goes
    	/// to the realm and then follows that march.
    	/// </summary>
    	public void OnSendMarchSuccess (UserMarchPacket marchPacket) {
    		// Deactivate indicator
    		ActivityIndicatorController.StopActivityIndicator (gameObject);
    		// Close everything
    		KrakenScreenController.Instance.HideAll ();
    		// Get the outbound march
    		March march = marchPacket.RequestMarch;
    		if (march != null) {
    			// Return to realm
    			SingletonBehaviour<NavigationController>.Instance.NavigateToRealm (null, () => {
    				WorldService.FollowUserMarchConditionally (march);
    			});
    		}
    	}

    	/// <summary>
    	/// For example, a cap of 10000 with 7500 selected leaves 2500. The result goes negative if
    	/// an attribute update lowers the cap below the current total, because selections are not
    	/// reset.
    	/// </summary>
    	public long GetAvailableResourceSpace () {
    		return (long) sendCap - currentSelectedResourcesTotal;
    	}

    	/// <summary>
    	/// Works by delta: GOLD going from 300 to 500 adds 200 to the total. The key must exist,
    	/// which Awake ensures for all four types.
    	/// </summary>
    	public void SetResourceCount (ResourceType resourceType, long newCount) {
    		long currentCount = selectedResourceCounts [resourceType];
    		long delta = newCount - currentCount;

    		selectedResourceCounts [resourceType] = newCount;
    		currentSelectedResourcesTotal += delta;
    		UpdateCapText ();
    	}

    	/* Tacticsoft TableView */
    	public int GetNumberOfRowsForTableView (TableView tableView) {
            return ResourceTypesAllowed.Length;
    	}

    	public float GetHeightForRowInTableView (TableView tableView, int row) {
    		// Every row has the prefab's height.
    		return (resourceItemPrefab.transform as RectTransform).rect.height;
    	}

    	public TableViewCell GetCellForRowInTableView (TableView tableView, int row) {
    		TableViewCell resourceCellPrefab = resourceItemPrefab;
    		// A free cell with the same reuse identifier is reused, and a new one is instantiated
    		// only when none is available.
    		TableViewCell cell = tableView.GetReusableCell (resourceCellPrefab.reuseIdentifier);
    	
    		if (cell == null) {
    			cell = GameObject.Instantiate (resourceCellPrefab);
    		}

    		ResourceType resourceType = ResourceTypesAllowed[row];
            cell.name = "SendResourcesDialogResourceCell";
            (cell as SendResourcesDialogItemController).Setup (this, resourceType, selectedResourceCounts [resourceType], resourceType == ResourceType.EVENT ? eventTax : sendTax);

    		return cell;
    	}
    }
