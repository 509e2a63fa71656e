/// <summary>
/// Controller/view for each inventory item and associated info and actions.
/// FYI: You must set the children on active/inactive to show/hide these things
/// because setting the visibility of each directly causes a Unity Layout bug!!
/// </summary>
using System;
using JALMELIO;
using JALMELIO.Utility;
using JetBrains.Annotations;
using TMPro;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class InventoryItemController : TableViewCell {
	
	/// <summary>
	/// Turns a raw counter value into display text, for the row and for the bulk-action modal.
	/// </summary>
	public delegate string InventoryValueFormatter(float value);

	/// <summary>
	/// Pixel size passed to the reward icon on every setup.
	/// </summary>
	private static int REWARD_DISPLAY_SIZE = 129;
	
	/// <summary>
	/// The game object for requisite reward display.
	/// </summary>
	public RewardItemController rewardDisplay;

	/// <summary>
	/// The textual name of this item.
	/// </summary>
	public TextMeshProUGUI nameText;

	/// <summary>
	/// The jewel icon shown on the buyAndUseButton.
	/// </summary>
	public GameObject jewelIcon;

	/// <summary>
	/// The textual display of how many copies of this item are available in the player inventory.
	/// </summary>
	public TextMeshProUGUI ownedText;

	// action containers
	
	/// <summary>
	/// The game object shown when the item can be used.
	/// </summary>
	public GameObject useButton;

	/// <summary>
	/// The game object shown when the item can not be used, and must be bought with jewels to use.
	/// </summary>
	public GameObject buyAndUseButton;

	/// <summary>
	/// The game object shown when the item can not be used or bought.
	/// </summary>
	public GameObject disabledUseButton;
	
	/// <summary>
	/// The tutorial UI Item for when the player can use this item.
	/// </summary>
	[Header("Tutorial")]
	public TutorialUIItem tutorialUseItem;

	/// <summary>
	/// The tutorial UI Item for when the player will buy and use this item.
	/// </summary>
	public TutorialUIItem tutorialBuyItem;

	/// <summary>
	/// The tutorial UI Item for when the player will be unable to use this item.
	/// </summary>
	public TutorialUIItem tutorialMissingItem;

	private IInventoryItemActionDelegate actionDelegate;
	
	// the counter unit shown by this cell
	private InventoryCounterUnit icu;
	
	// formats the counter value
	private InventoryValueFormatter formatter;
	
	// formats the counter value in the modal window
	private InventoryValueFormatter modalFormatter;

	private int ownedCount;
	
	/// <summary>
	/// This flag marks whether or not we should show the use many items popup.
	/// </summary>
	private bool bulkBuy = false;
	
	/// <summary>
	/// This flag marks whether or not we should show the stack item selection popup. 
	/// </summary>
	private bool bulkUse = false;

	/// <summary>
	/// Use this item.
	/// </summary>
	public void Use() {
		// The stack modal opens only when more than one is owned; with exactly one the item is
		// used directly.
		if (bulkUse && ownedCount > 1) {
			KrakenScreenController.Instance.ShowModal<InventoryStackModalController>(actionDelegate, icu, modalFormatter);
		}
		else {
			actionDelegate.Use(icu, 1);
		}
	}

	/// <summary>
	/// Buy this item.
	/// </summary>
	public void Buy() {
		// Unlike Use, this does not check the owned count: when bulkBuy is set the purchase modal
		// always opens.
		if (bulkBuy) {
			KrakenScreenController.Instance.ShowModal<InventoryPointsPurchaseModalController>(actionDelegate, icu, modalFormatter);
		}
		else {
			actionDelegate.Buy(icu, 1);
		}
	}

	/// <summary>
	/// Forwards to the action delegate when the item is not in the inventory.
	/// </summary>
	public void NoneOwned() {
		actionDelegate.NoneOwned(icu);
	}

	/// <summary>
	/// Returns a default formatter function which formats the value with the given format.
	/// </summary>
	/// <param name="valueFormat"></param>
	/// <returns></returns>
	[UsedImplicitly]
	public static InventoryValueFormatter GetDefaultValueFormatter(string valueFormat = "{0}") {
		// The format string is captured by the closure. Example: "×{0:F0}" with 3.0 gives "×3".
		return delegate(float value) {
			return string.Format(valueFormat, value);
		};
	}

	/// <summary>
	/// Sets up the cell using the given counter unit.
	/// NB: you MUST call this before calling <c>Bind()</c> on the enclosing TableController.
	/// </summary>
	/// <param name="actionDelegate"></param>
	/// <param name="inventoryCounterUnit"></param>
	/// <param name="valueFormat">This is passed as the argument to string.Format().</param>
	/// <param name="bulkBuy"></param>
	/// <param name="bulkUse"></param>
	public void Setup(IInventoryItemActionDelegate actionDelegate, InventoryCounterUnit inventoryCounterUnit, string valueFormat = "{0}", bool bulkBuy = true, bool bulkUse = true) {
		
		InventoryValueFormatter formatter = GetDefaultValueFormatter(valueFormat);
		// The same formatter serves both the row and the modal. canUse is always true on this
		// path.
		Setup(actionDelegate, inventoryCounterUnit, formatter, formatter, bulkBuy, bulkUse, true);
	}
	
	/// <summary>
	/// Sets up the cell using the given counter unit.
	/// NB: you MUST call this before calling <c>Bind()</c> on the enclosing TableController.
	/// </summary>
	public void Setup(IInventoryItemActionDelegate actionDelegate, InventoryCounterUnit inventoryCounterUnit, InventoryValueFormatter formatter, InventoryValueFormatter modalFormatter, bool bulkBuy = true, bool bulkUse = true, bool canUse = true) {
		this.actionDelegate = actionDelegate;
		this.icu = inventoryCounterUnit;
		this.formatter = formatter;
		this.modalFormatter = modalFormatter;
		this.bulkBuy = bulkBuy;
		this.bulkUse = bulkUse;

		// The owned count is read once per setup and goes stale until the cell is set up again.
		ownedCount = Singleton<ItemStore>.Instance.GetOwnedCount(inventoryCounterUnit.id);
		bool haveItem = ownedCount > 0;
		// A positive pointsCost makes the item buyable with jewels; a cost of zero or less means
		// it cannot be bought.
		bool isRewardPurchasable = (inventoryCounterUnit.pointsCost > 0);

		// display the name
		nameText.text = inventoryCounterUnit.name;
		
		rewardDisplay.SetSize(REWARD_DISPLAY_SIZE);
		rewardDisplay.Setup(new Reward(Reward.Type.ITEM,  inventoryCounterUnit.id, 0), 
			new RewardItemController.RewardDisplayStyle(false, false, false, false, true, false, false));
		
		// show the need to spend jewels if the player doesn't already have one available to use
		jewelIcon.SetActive(!haveItem && isRewardPurchasable);
		// With none owned and a price, the text shows the price instead of the owned count.
		if (!haveItem && isRewardPurchasable) {
			ownedText.text = KrakenUtility.FormatItemCount(inventoryCounterUnit.pointsCost, true, true, true);
		}
		else {
			ownedText.text = string.Format((string)new LocalizedString("Own: <font=\"Cubano_Regular\">{0}</font>"), KrakenUtility.FormatDecimal((long)ownedCount, KrakenUtility.NameOfNumber.NONE, false));
		}
		
		// Tutorial names are set only while a tutorial runs. The id goes into the name, e.g. id 12
		// gives "InventoryDialogControllerItem-12-UseBtn".
		if(TutorialController.RunningInstance != null) {
			tutorialUseItem.SetTutorialItemName(string.Format("InventoryDialogControllerItem-{0}-UseBtn", inventoryCounterUnit.id));
			tutorialBuyItem.SetTutorialItemName(string.Format("InventoryDialogControllerItem-{0}-BuyBtn", inventoryCounterUnit.id));
			tutorialMissingItem.SetTutorialItemName(string.Format("InventoryDialogControllerItem-{0}-ErrorBtn", inventoryCounterUnit.id));
		}

		// show the different system responses for having the item amount or not
		bool canUseItem = haveItem && canUse;
		useButton.SetActive(canUseItem);
		buyAndUseButton.SetActive(!canUseItem && isRewardPurchasable);
		disabledUseButton.SetActive(!canUseItem && !isRewardPurchasable);
	}

	/// <summary>
	/// Clean
	/// </summary>
	public override void Clean() {
		base.Clean();
	}
}
