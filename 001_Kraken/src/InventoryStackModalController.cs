/*
 * Chooses, with a slider, how many stacked items to use. Setup stores the delegate, item and
 * formatter; OnShow sets the slider range from 1 to a maximum based on the owned count and capped
 * by the delegate's target, loads the icon and starts at 1. OnSliderValueChanged redraws the count
 * and amount texts, and Use closes all modals and passes the chosen count to the delegate.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;
using JALMELIO.UI;
using JALMELIO.Utility;

public class InventoryStackModalController : KrakenModalController, ISliderMenuActionSource
{
	public Image icon;
	public TMPro.TextMeshProUGUI nameText;
	public TMPro.TextMeshProUGUI usedText;
	public TMPro.TextMeshProUGUI requirementValue;
	public TMPro.TextMeshProUGUI requirementMaxValue;
	public CustomSliderView sliderMenu;

	private IInventoryItemActionDelegate actionDelegate;
	private InventoryCounterUnit icu;
	private InventoryItemController.InventoryValueFormatter formatter;
	
	private string usedTextFormat = new LocalizedString("{0}/{1}");
	/// <summary>
	/// Static, so every instance shares the formatter built by the latest Awake.
	/// </summary>
	private static InventoryItemController.InventoryValueFormatter defaultAmountFormatter;

	private void Awake()
	{
		defaultAmountFormatter = InventoryItemController.GetDefaultValueFormatter(new LocalizedString("×{0}"));
	}

	public void Use()
	{
		// All modals are hidden before the delegate acts.
		KrakenScreenController.Instance.HideModals();
		// The slider value is cast to int, dropping any fraction.
		actionDelegate.Use(icu, (int)sliderMenu.currentValue);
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
			Logging.LogError("inventory stack modal controller requires 3 specific arguments");
		}
	}

	public override void OnShow()
	{
		base.OnShow();

		AssetStore.Instance.ClearQueriedAssets(this.gameObject);
		sliderMenu.SetActionSource(this);
		sliderMenu.minValue = 1;
		sliderMenu.maxValue = GetMaximumItemCount();

		nameText.text = icu.name;
		AssetStore.Instance.GetItemAssetAsync(gameObject, icu, this.OnItemAssetLoaded);

		sliderMenu.currentValue = sliderMenu.minValue;
		OnSliderValueChanged(sliderMenu.currentValue);
	}

	private int GetMaximumItemCount()
	{
		var ownedCount = Singleton<ItemStore>.Instance.GetOwnedCount(icu.id);
		var targetValue = actionDelegate.TargetValue;
		// Caps the slider only when a positive target is below what all owned items would give.
		// Example: value 100, owned 5, target 300 gives 300 < 500, so the maximum becomes 3; a
		// target of 0 or 600 keeps 5.
		if (targetValue > 0 && targetValue < (icu.value * ownedCount))
		{
			ownedCount = Mathf.CeilToInt(targetValue / icu.value);
		}

		return ownedCount;
	}

	private void OnItemAssetLoaded(Sprite loadedAsset)
	{
		icon.sprite = loadedAsset;
	}

	public void OnSliderValueChanged(float value)
	{
		// Reads the slider itself rather than the argument; for example, "3/5" means 3 of a
		// maximum of 5.
		usedText.text = string.Format(usedTextFormat, KrakenUtility.FormatDouble(sliderMenu.currentValue, true, true), KrakenUtility.FormatDouble(sliderMenu.maxValue, true, true));
		if (formatter == null)
		{
			requirementValue.text = defaultAmountFormatter(sliderMenu.currentValue);
			requirementMaxValue.text = string.Empty;
		}
		else
		{
			requirementValue.text = formatter(icu.DisplayValue * sliderMenu.currentValue);
			var targetValue = actionDelegate.TargetValue;
			// The "/target" suffix appears only with a custom formatter and a positive target.
			if (targetValue > 0)
			{
				requirementMaxValue.text = string.Format(new LocalizedString("/{0}"), formatter(targetValue));
			}
			else
			{
				requirementMaxValue.text = string.Empty;
			}
		}
	}
}
