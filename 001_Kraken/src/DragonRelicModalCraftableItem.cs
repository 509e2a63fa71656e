using System;
using UnityEngine;
using UnityEngine.UI;

public class DragonRelicModalCraftableItem : DragonRelicModalItem
{
	[Header("Additional Relic Information")]
	/// <summary>
	/// The text that shows the required craft count for this relic to be craftable
	/// </summary>
	public Text requiredCraftCountText;

	/// <summary>
	/// The color when requirement is met, not met, respectively
	/// </summary>
	public Color requiredCraftCountMetColour, requiredCraftCountNotMetColour;

	[Header("Relic Action")]
	/// <summary>
	/// The button responsible for crafting
	/// </summary>
	public ButtonStyleController craftButton;

	/// <summary>
	/// The crafting recipe of this craftable relic
	/// </summary>
	private CounterUnitConversion craftingRecipe;

	private void Awake()
	{
		// The owned count is shown on its own because the required count sits in a separate "/N"
		// text.
		relicOwnedCountFormat = "{0}";
	}

	/// <summary>
	/// Prepares the UI for display based on the given parameters
	/// </summary>
	/// <param name="relicCounterUnit">The relic that this item represents</param>
	/// <param name="craftingRecipe">The crafting recipe used to craft this relic</param>
	/// <param name="higherTierRelicCraftingRecipe">The crafting recipe of the higher up relic (used for display how
	/// much we required to craft this relic)</param>
	/// <param name="relicItemController">The relic item controller that spawned this item</param>
	public void Setup(
		RelicCounterUnit relicCounterUnit,
		CounterUnitConversion craftingRecipe,
		CounterUnitConversion higherTierRelicCraftingRecipe,
		DragonSpireDialogRelicItemController relicItemController)
	{
		Setup(relicCounterUnit, relicItemController);
		this.craftingRecipe = craftingRecipe;

		int countOfThisRelicRequired = 0;
		if (higherTierRelicCraftingRecipe != null)
		{
			foreach (CounterUnitConversionItem conversionItem in higherTierRelicCraftingRecipe.inputCounterUnits)
			{
				if (conversionItem.counterUnitId == relicCounterUnit.id)
				{
					countOfThisRelicRequired = conversionItem.count;
					break;
				}
			}
		}

		// "/?" marks an unknown requirement, either because there is no higher recipe or because
		// this relic is not among that recipe's inputs.
		if (countOfThisRelicRequired == 0 || higherTierRelicCraftingRecipe == null)
		{
			requiredCraftCountText.text = new LocalizedString("/?");
		}
		else
		{
			requiredCraftCountText.text = string.Format(new LocalizedString("/{0}"), countOfThisRelicRequired);
		}

		// With a requirement of 0 any owned count meets it, so unknown requirements always show
		// the met colour.
		countText.color =
			Singleton<ItemStore>.Instance.GetOwnedCount(relicCounterUnit.id) >= countOfThisRelicRequired
				? requiredCraftCountMetColour
				: requiredCraftCountNotMetColour;


		bool showCraftButton =
			craftingRecipe != null && craftingRecipe.IsSatisfied(
			    Singleton<ItemStore>.Instance.userItems.BackingDictionary());
		craftButton.gameObject.SetActive(showCraftButton);
		craftButton.Actionable = showCraftButton;

		// The relic is copied into a local so the icon lambda uses this relic.
		CounterUnit relicToCreate = relicCounterUnit;
		craftButton.SetUnactionableAction(() =>
		    {
		        KrakenScreenController.Instance.ShowAlertModalAsync(
		            new LocalizedString("Cannot Craft Relic"),
		            string.Format(
		                new LocalizedString("Not enough materials to craft {0}"),
		                relicCounterUnit.name),
		            (caller, OnIconUpdate) =>
		            {
		                AssetStore.Instance.GetItemAssetAsync(caller, relicToCreate, OnIconUpdate);
		            },
		            null);
		    });
	}

	/// <summary>
	/// Callback for when the craft button is clicked
	/// </summary>
	public void OnCraftButtonClicked()
	{
		HeroService.CraftRelic(relicItemController.gameObject, relicCounterUnit.id, craftingRecipe, 1);
	}
}
