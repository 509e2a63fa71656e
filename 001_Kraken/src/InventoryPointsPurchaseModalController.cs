/*
 * Buys an inventory item with bank points in a chosen quantity. Setup stores the delegate, item
 * and formatter that OnShow then reads, so it must run first. OnShow resets the amount to 1, loads
 * the icon and observes the Points bank account, and OnHide removes that observer. The increment
 * and decrement buttons change the amount, OnValueChanged redraws cost, balance and colour, and
 * Buy passes the amount to the delegate and closes the modal once the purchase succeeds.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Utility;
using TMPro;

public class InventoryPointsPurchaseModalController : KrakenModalController
{
	public Image icon;
	public TextMeshProUGUI nameText;
	public TextMeshProUGUI pointsCostText;
	public TextMeshProUGUI pointsOwnedText;
	public Color costBelowOwnedColor;
	public Color costAboveOwnedColor;
	public TextMeshProUGUI requirementValue;
	public Button increaseSliderButton;
	public Button decreaseSliderButton;

	private IInventoryItemActionDelegate actionDelegate;
	private InventoryCounterUnit icu;
	private InventoryItemController.InventoryValueFormatter formatter;
	
	private int amount = 1;
	private int pointsOwned = 0;

	/// <summary>
	/// Static, so every instance shares the formatter built by the latest Awake.
	/// </summary>
	private static InventoryItemController.InventoryValueFormatter defaultAmountFormatter;

	private void Awake()
	{
		defaultAmountFormatter = InventoryItemController.GetDefaultValueFormatter(new LocalizedString("×{0}"));
	}

	public void Buy()
	{
		actionDelegate.Buy(icu, amount, HideModalOnBuySuccess);
	}
	
	private void HideModalOnBuySuccess()
	{
		KrakenScreenController.Instance.HideModal<InventoryPointsPurchaseModalController>();
	}

	public override void Setup(params object[] args)
	{
		if (args.Length == 3)
		{
			actionDelegate = args[0] as IInventoryItemActionDelegate;
			icu = args[1] as InventoryCounterUnit;
			formatter = args[2] as InventoryItemController.InventoryValueFormatter;
		}
		else
		{
			Logging.LogError("inventory points purchase modal controller requires 3 specific arguments");
		}
	}

	public override void OnShow()
	{
		base.OnShow();

		nameText.text = icu.name;

		AssetStore.Instance.ClearQueriedAssets(this.gameObject);
		AssetStore.Instance.GetItemAssetAsync(gameObject, icu, this.OnItemAssetLoaded);

		// The amount resets on each showing.
		amount = 1;

		Singleton<BankStore>.Instance.bankAccountAmounts.ObserveKey((int)Krakenvault.BankService.AccountAlias.Points, OnBankAccountPointsUpdated);
		// Draws the initial state from the current balance; later balance changes redraw through
		// the observer.
		OnBankAccountPointsUpdated(0, this.GetPointsOwned());
	}

	private int GetPointsOwned()
	{
		// Writes straight into the pointsOwned field as well as returning it.
		Singleton<BankStore>.Instance.bankAccountAmounts.TryGetValue((int)Krakenvault.BankService.AccountAlias.Points, out pointsOwned);
		return pointsOwned;
	}

	public override void OnHide()
	{
		Singleton<BankStore>.Instance.bankAccountAmounts.RemoveObservationOnKey((int)Krakenvault.BankService.AccountAlias.Points, OnBankAccountPointsUpdated);

		base.OnHide();
	}

	private void OnBankAccountPointsUpdated(int oldValue, int newValue)
	{
		pointsOwned = newValue;
		OnValueChanged(amount);
	}

	private void OnItemAssetLoaded(Sprite loadedAsset)
	{
		icon.sprite = loadedAsset;
	}

	/// <summary>
	/// The argument is ignored; cost comes from the amount field. Example: pointsCost 50 and amount
	/// 3 give 150, shown in costAboveOwnedColor with 120 points owned, and in costBelowOwnedColor
	/// with 150 owned, since an equal balance counts as enough.
	/// </summary>
	public void OnValueChanged(float value)
	{
		int totalCost = icu.pointsCost * amount;
		pointsCostText.text = KrakenUtility.FormatDouble(totalCost, true, true);
		pointsCostText.color = totalCost <= pointsOwned ? costBelowOwnedColor : costAboveOwnedColor;
		pointsOwnedText.text = KrakenUtility.FormatDouble(pointsOwned, true, true);

		if (formatter == null)
		{
			requirementValue.text = defaultAmountFormatter(amount);
		}
		else
		{
			// A custom formatter receives DisplayValue times the amount.
			requirementValue.text = formatter(icu.DisplayValue * amount);
		}

		// Decrement is disabled at 1, so the buttons keep the amount at 1 or more.
		decreaseSliderButton.interactable = amount > 1;
	}

	public void OnIncrementClicked()
	{
		++amount;
		OnValueChanged(amount);
	}

	public void OnDecrementClicked()
	{
		--amount;
		OnValueChanged(amount);
	}
}
