using System;
using JALMELIO.Extension;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row that offers to break the next-higher relic in the chain down into this one.
/// </summary>
public class DragonRelicModalBreakableItem : DragonRelicModalItem
{
	[Header("Relic Action")]
	/// <summary>
	/// The button responsible for breaking relics
	/// </summary>
	public ButtonStyleController breakButton;

	[Header("Miscellaneous")]
	/// <summary>
	/// Tells the UI to display this relic above the blur or not
	/// </summary>
	public Canvas craftingDirectionCanvas;

	/// <summary>
	/// The recipe that breaks this relic
	/// </summary>
	private CounterUnitConversion breakingRecipe;

	/// <summary>
	/// The relic that this item will break into
	/// </summary>
	private RelicCounterUnit relicToBreakInto;

	/// <summary>
	/// Prepares the UI for display based on the given parameters
	/// </summary>
	/// <param name="relicCounterUnit">The relic of this item</param>
	/// <param name="breakingRecipe">The recipe that breaks this relic</param>
	/// <param name="relicToBreakInto">The relic that this item will break into (this is for RNG relics)</param>
	public void Setup(
		RelicCounterUnit relicCounterUnit,
		CounterUnitConversion breakingRecipe,
		RelicCounterUnit relicToBreakInto,
		DragonSpireDialogRelicItemController relicItemController)
	{
		// The base Setup is given the lower relic, so this row displays the relic produced by
		// breaking.
		Setup(relicCounterUnit, relicItemController);

		this.breakingRecipe = breakingRecipe;
		this.relicToBreakInto = relicToBreakInto;

		// The button is shown only when a recipe exists and the user's current items satisfy it.
		bool canBreakRelic =
			breakingRecipe != null && breakingRecipe.IsSatisfied(
			    Singleton<ItemStore>.Instance.userItems.BackingDictionary());
		breakButton.gameObject.SetActive(canBreakRelic);
		breakButton.Actionable = canBreakRelic;

		int relicId = relicCounterUnit.id;
		// The relic id is copied into a local so the icon lambda can use it when the alert is
		// shown.
		breakButton.SetUnactionableAction(() =>
		    {
		        KrakenScreenController.Instance.ShowAlertModalAsync(
		            new LocalizedString("Cannot Break Relic"),
		            string.Format(
		                new LocalizedString("Not enough materials to break {0}"),
		                relicCounterUnit.name),
		            (caller, OnIconUpdate) =>
		            {
		                AssetStore.Instance.GetItemAssetAsync(caller, relicId, OnIconUpdate);
		            },
		            null);
		    });
		// Puts the row's canvas on the UserInterface layer so it draws above the blur.
		craftingDirectionCanvas.sortingLayerName = "UserInterface";
	}

	/// <summary>
	/// Callback for when the break button is clicked
	/// </summary>
	public void OnBreakButtonClicked()
	{
		KrakenScreenController.Instance.ShowConfirmationModal(
			new LocalizedString("Before you break..."),
			string.Format(
				new LocalizedString("Are you sure you want to break {0} into a lower tier {1}?"),
				relicCounterUnit.name,
				relicToBreakInto.name),
			null,
			() => { HeroService.CraftRelic(relicItemController.gameObject, relicToBreakInto.id, breakingRecipe, 1); });
	}
}
