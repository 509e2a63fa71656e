using System;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.UI;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;

public class DragonRelicModalEquippableItem : DragonRelicModalItem
{
	[Header("Additional Relic Information")]
	/// <summary>
	/// The text that shows the hero level required for the relic
	/// </summary>
	public Text requirementsText;

	/// <summary>
	/// The color if the requirement is met, and if not respectively
	/// </summary>
	public Color requirementsMetTextColor, requirementsNotMetTextColor;

	[Header("Relic Attributes")]
	/// <summary>
	/// The display of the attributes on the relic
	/// </summary>
	public AttributeDisplay attributeDisplay;

	[Header("Relic Action")]
	/// <summary>
	/// The button responsible for equipping the relic
	/// </summary>
	public ButtonStyleController button;

	/// <summary>
	/// The recipe to craft this relic
	/// </summary>
	private CounterUnitConversion craftingRecipe;

	/// <summary>
	/// The dragon relic associated with this item
	/// </summary>
	private DragonRelic dragonRelic;

	/// <summary>
	/// Returns a message that gives proper information about why this relic is not actionable
	/// </summary>
	/// <param name="state">The relic state</param>
	/// <returns>The message to return</returns>
	private string GetUnactionableMessage(DragonRelic.State state)
	{
		// The switch reads the field rather than the parameter; every caller passes the same
		// value.
		switch (dragonRelic.state)
		{
			case DragonRelic.State.EQUIPPED:
				return new LocalizedString("Relic is already equipped.");
			case DragonRelic.State.UNOWNED:
				// An unowned relic with no recipe cannot be crafted here, so the message speaks of
				// ownership instead of materials.
				if (craftingRecipe == null)
				{
					return new LocalizedString("You do not own this relic.");
				}
				else
				{
					return new LocalizedString("You do not have enough materials to craft this relic.");
				}
			case DragonRelic.State.CRAFTABLE:
			case DragonRelic.State.CRAFTABLE_REQ_NOT_MET:
				return new LocalizedString("You do not have enough materials to craft this relic.");
			case DragonRelic.State.UNEQUIPABLE:
				return string.Format(
					new LocalizedString("Requires a level {0} dragon to equip."), dragonRelic.slot.levelRequired);
		}

		return new LocalizedString("Unknown reason.");
	}

	/// <summary>
	/// Returns a text that describes what this button does based on the relic state
	/// </summary>
	/// <param name="state">The state to base the method on</param>
	/// <returns>The button text</returns>
	public string GetButtonText(DragonRelic.State state)
	{
		switch (dragonRelic.state)
		{
			case DragonRelic.State.OWNED:
			case DragonRelic.State.UNEQUIPABLE:
				return new LocalizedString("EQUIP");
			case DragonRelic.State.UNOWNED:
				if (craftingRecipe == null)
				{
					return new LocalizedString("EQUIP");
				}
				else
				{
					return new LocalizedString("CRAFT");
				}
			case DragonRelic.State.EQUIPPED:
				return new LocalizedString("EQUIPPED");
			default:
				return new LocalizedString("CRAFT");
		}
	}

	/// <summary>
	/// Sets up the UI for display given the parameters
	/// </summary>
	/// <param name="dragonRelic">The dragon relic to display</param>
	/// <param name="craftingRecipe">The recipe used to craft this relic. Can be null if buttons are not used to equip.</param>
	/// <param name="relicItemController">The relic item controller that spawned this item</param>
	public void Setup(DragonRelic dragonRelic, CounterUnitConversion craftingRecipe, DragonSpireDialogRelicItemController relicItemController)
	{
		Setup(dragonRelic.relicCounterUnit, relicItemController);
		this.dragonRelic = dragonRelic;
		this.craftingRecipe = craftingRecipe;

		// These values are based on our relic slot
		requirementsText.text =
			string.Format(new LocalizedString("Level {0} Dragon Required"), dragonRelic.slot.levelRequired);
		requirementsText.color =
			dragonRelic.RequirementsMet() ? requirementsMetTextColor : requirementsNotMetTextColor;

		// Set up attributes
		attributeDisplay.Clean();
		attributeDisplay.DisplayAttributes(dragonRelic.slot.SimpleAttributes, null);

		// Set up our button
		Text buttonText = button.gameObject.GetComponentInChildren<Text>();
		buttonText.text = GetButtonText(dragonRelic.state);
		// The button works for an owned relic, or for a craftable one whose recipe is present and
		// satisfied; && binds tighter than ||.
		button.Actionable =
			dragonRelic.state == DragonRelic.State.OWNED ||
			(dragonRelic.state == DragonRelic.State.CRAFTABLE || dragonRelic.state == DragonRelic.State.CRAFTABLE_REQ_NOT_MET) &&
			craftingRecipe != null &&
			craftingRecipe.IsSatisfied(Singleton<ItemStore>.Instance.userItems.BackingDictionary());

		int relicId = relicCounterUnit.id;
		// Decides only the alert title; an unowned relic with no recipe counts as equipping
		// because no craft is offered.
		bool equippingRelic =
			dragonRelic.state == DragonRelic.State.OWNED || dragonRelic.state == DragonRelic.State.EQUIPPED ||
			dragonRelic.state == DragonRelic.State.UNEQUIPABLE ||
			(dragonRelic.state == DragonRelic.State.UNOWNED && craftingRecipe == null);
		string unactionableTitle = equippingRelic
			? new LocalizedString("Cannot Equip Relic")
			: new LocalizedString("Cannot Craft Relic");
		button.SetUnactionableAction(() =>
		    {
		        KrakenScreenController.Instance.ShowAlertModalAsync(
		            unactionableTitle,
		            GetUnactionableMessage(dragonRelic.state),
							 (caller, OnIconUpdate) =>
					     {
							 CounterUnit relic;
							 // The relic is looked up again when the alert shows; a missing id
							 // leaves it null.
							 Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(relicId, out relic);
							 AssetStore.Instance.GetItemAssetAsync(caller, relic, OnIconUpdate);
					     },
		            null);
		    });
	}

	/// <summary>
	/// Clear the relic equippable item to get ready when the item is reshown.
	/// </summary>
	public override void Clean()
	{
		attributeDisplay.Clean();
		base.Clean();
	}

	/// <summary>
	/// Handles what should happen when this button is clicked
	/// </summary>
	public void OnButtonClicked()
	{
		switch (dragonRelic.state)
		{
			case DragonRelic.State.OWNED:
				// Equip relic to our dragon
				HeroService.EquipRelicInSlot(gameObject, dragonRelic.userHero.heroType, dragonRelic.slot.slotId, () =>
			    {
			        // A successful equip closes the relic modal.
			        KrakenScreenController.Instance.HideModal<DragonRelicModalController>();
			    });
				break;
			case DragonRelic.State.CRAFTABLE:
				// Craft the relic
				HeroService.CraftRelic(relicItemController.gameObject, relicCounterUnit.id, craftingRecipe, 1);
				break;
			case DragonRelic.State.CRAFTABLE_REQ_NOT_MET:
				// Craft the relic
				KrakenScreenController.Instance.ShowConfirmationModal(
					new LocalizedString("Before you craft..."),
					new LocalizedString("Your dragon's level isn't high enough to equip this item after crafting.\n\nAre you sure you want to continue?"),
					null,
					() => { HeroService.CraftRelic(relicItemController.gameObject, relicCounterUnit.id, craftingRecipe, 1); });
				break;
			default:
				Logging.LogError("Invalid action on a relic in state: {0}", dragonRelic.state);
				break;
		}
	}
}
