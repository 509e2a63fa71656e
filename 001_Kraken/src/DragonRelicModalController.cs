using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.UI;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A collection of craftable, breakable, and equippable relics
/// </summary>
public class RelicRecipeChain
{
	/// <summary>
	/// A list of craftable relics
	/// </summary>
	public List<RelicCounterUnit> relics;

	/// <summary>
	/// Crafting recipes that can be used on the given relics. This is a dictionary of the form [result of recipe, recipe] 
	/// </summary>
	public Dictionary<int, CounterUnitConversion> recipes;

	/// <summary>
	/// recipes is keyed by the relic id whose conversion map held the recipe, which is the relic
	/// the recipe produces.
	/// </summary>
	public RelicRecipeChain(List<RelicCounterUnit> relics, Dictionary<int, CounterUnitConversion> recipes)
	{
		this.relics = relics;
		this.recipes = recipes;
	}
}

/// <summary>
/// Represents information about dragon relics
/// </summary>
public class DragonRelicModalController : KrakenModalController
{
    /// <summary>
    /// Represents a way of crafting relics
    /// </summary>
    private enum RecipeType
    {
        /// <summary>
        /// The values choose the star comparison in IsValidRelicRecipe: crafting goes from fewer
        /// stars to more, breaking from more to fewer.
        /// </summary>
        CRAFTING = 1,
        BREAKING = 2
    }

    /// <summary>
    /// The item UI template for showing information about a relic that can be equipped
    /// </summary>
    [Header("Relic Items")]
    public DragonRelicModalEquippableItem equippableRelicPrefab;

    /// <summary>
    /// The item UI template for showing information about a relic that can be crafted
    /// </summary>
    public DragonRelicModalCraftableItem craftableRelicPrefab;

    /// <summary>
    /// The item UI template for showing information about a relic that can be broken
    /// </summary>
    public DragonRelicModalBreakableItem breakableRelicPrefab;

    /// <summary>
    /// The transform for relic items within the content
    /// </summary>
    [Header("Relic Content")]
    public Transform relicContentTransform;

    /// <summary>
    /// This relic is the dragon relic that spawned the creation of this dialogue
    /// </summary>
    private DragonRelic relic;

    /// <summary>
    /// This is the source of the relic modal itself
    /// </summary>
    private DragonSpireDialogRelicItemController relicItemController;

    /// <summary>
    /// The list of relic item views.
    /// </summary>
    private List<DragonRelicModalItem> relicItems = new List<DragonRelicModalItem>();

    /// <summary>
    /// Shows this modal controller
    /// </summary>
    public override void OnShow()
    {
        base.OnShow();
        // Any change to the user's items rebuilds the list, so it stays current after a craft or
        // break; the observer is removed in OnHide.
        Singleton<ItemStore>.Instance.userItems.Observe(ReloadRelicItems);
        ShowRelicItems();
    }

    /// <summary>
    /// Hides this modal controller
    /// </summary>
    public override void OnHide()
    {
        Singleton<ItemStore>.Instance.userItems.RemoveObservation(ReloadRelicItems);
        Clean();
        base.OnHide();
    }

    /// <summary>
    /// Prepares the modal for display based on the given parameters
    /// </summary>
    /// <param name="args">The parameters emitted to display based on</param>
    public override void Setup(params object[] args)
    {
        base.Setup(args);

        // Make sure we have proper arguments
        int expectedArgumentCount = 2;
        // On a wrong argument count the relic keeps its previous value, and a null relic then
        // makes ShowRelicItems throw in OnShow.
        if (args.Length != expectedArgumentCount)
        {
            Logging.LogError("{0}: {1} parameter expected [(DragonRelic), (DragonSpireDialogRelicItemController)], got {2}", Logging.GetLogPrefix(this), expectedArgumentCount, args.Length);
            return;
        }

        // Populate information about our current relic
        relic = args[0] as DragonRelic;
        relicItemController = args[1] as DragonSpireDialogRelicItemController;
    }

    /// <summary>
    /// Cleans the given modal
    /// </summary>
    private void Clean()
    {
        ClearRelicItems();
    }

    /// <summary>
    /// Cleans all relic items
    /// </summary>
    private void ClearRelicItems()
    {
        foreach (DragonRelicModalItem item in relicItems)
        {
            item.Clean();
            Destroy(item.gameObject);
        }
        relicItems.Clear();
    }

    /// <summary>
    /// Reloads all relic items
    /// </summary>
    private void ReloadRelicItems()
    {
        if (relic == null)
        {
            Logging.LogError("Current relic is null.");
            return;
        }

        // Update our relic
        int relicSlotId = relic.slot.slotId;
        UserHero userHero = relic.userHero;
        HeroTier heroTier = userHero.HeroTier;
        if (heroTier == null)
        {
            Logging.LogError("No hero tier found.");
            return;
        }

        HeroTierRelicSlot relicSlot = null;
        if (!heroTier.relicSlots.TryGetValue(relicSlotId, out relicSlot) || relicSlot == null)
        {
            Logging.LogError("No relic slot found.");
            return;
        }
        // A new DragonRelic is built from the hero and slot so that its state reflects the items
        // the user now holds.
        relic = new DragonRelic(userHero, relicSlot);

        ShowRelicItems();
    }

    /// <summary>
    /// Displays all relic items
    /// </summary>
    private void ShowRelicItems()
    {
        // Clean the relic items
        ClearRelicItems();

        // Ban relic controls if they are max out completely
        if (relic.state == DragonRelic.State.OWNED ||
            relic.state == DragonRelic.State.UNEQUIPABLE ||
            relic.state == DragonRelic.State.EQUIPPED)
        {
            // Present a button to equip relic
            AddEquippableRelicItem(null);
        }
        else
        {
            // Breaking rows are added before the equip and craft rows, so they appear first under
            // the content.
            AddBreakableRelics();
            AddCraftatbleRelics();
        }
    }

    /// <summary>
    /// Adds buttons for all relics that can be broken, if any
    /// </summary>
    private void AddBreakableRelics()
    {
        RelicRecipeChain breakableRelicRecipeChain = GetRelicRecipeChain(relic, RecipeType.BREAKING);
        RelicCounterUnit relicCounterUnit = relic.relicCounterUnit;

        // The first relicItem to break into will not be at the bottom of the hierarchy, so we need a stack order this
        Stack<DragonRelicModalBreakableItem> breakButtonStack = new Stack<DragonRelicModalBreakableItem>();
        foreach (RelicCounterUnit relicToBreakInto in breakableRelicRecipeChain.relics)
        {
            DragonRelicModalBreakableItem breakableItem =
                Instantiate<DragonRelicModalBreakableItem>(breakableRelicPrefab);
            breakableItem.Setup(
                relicToBreakInto,
                breakableRelicRecipeChain.recipes.GetValueOrNull(relicCounterUnit.id),
                relicCounterUnit,
                relicItemController);
            breakButtonStack.Push(breakableItem);
            relicItems.Add(breakableItem);
            // Moves up one tier so the next row breaks this tier.
            relicCounterUnit = relicToBreakInto;
        }

        // Show relicItems in hierarchy order
        while (breakButtonStack.Count > 0)
        {
            DragonRelicModalBreakableItem nextButton = breakButtonStack.Pop();
            ParentRelicItem(nextButton, relicContentTransform);
        }
    }

    /// <summary>
    /// Adds buttons for all relics that can be crafted, if any
    /// </summary>
    private void AddCraftatbleRelics()
    {
        RelicRecipeChain craftableRelicRecipeChain = GetRelicRecipeChain(relic, RecipeType.CRAFTING);
        // The equip row comes first and carries the recipe for the slot's relic, which is null
        // when no crafting chain leads to it.
        AddEquippableRelicItem(craftableRelicRecipeChain.recipes.GetValueOrNull(relic.slot.relicId));
        RelicCounterUnit relicCounterUnit = relic.relicCounterUnit;
        foreach (RelicCounterUnit relicToCraft in craftableRelicRecipeChain.relics)
        {
            DragonRelicModalCraftableItem craftableItem =
                Instantiate<DragonRelicModalCraftableItem>(craftableRelicPrefab);
            craftableItem.Setup(
                relicToCraft,
                craftableRelicRecipeChain.recipes.GetValueOrNull(relicToCraft.id),
                craftableRelicRecipeChain.recipes.GetValueOrNull(relicCounterUnit.id),
                relicItemController);
            ParentRelicItem(craftableItem, relicContentTransform);
            relicCounterUnit = relicToCraft;
            relicItems.Add(craftableItem);
        }
    }

    /// <summary>
    /// Adds a button for a relic that can be equipped
    /// </summary>
    /// <param name="craftingRecipe">The crafting recipe of the relic that can be equipped. Null if we can already equip this relic.</param>
    private void AddEquippableRelicItem(CounterUnitConversion craftingRecipe)
    {
        // Display a button that explains that this relic can be equipped into a certain slot of our dragon
        DragonRelicModalEquippableItem equippableRelicItem = Instantiate<DragonRelicModalEquippableItem>(equippableRelicPrefab);
        equippableRelicItem.Setup(relic, craftingRecipe, relicItemController);
        ParentRelicItem(equippableRelicItem, relicContentTransform);
        relicItems.Add(equippableRelicItem);
    }

    /// <summary>
    /// Parents the given relic item under the given transform
    /// </summary>
    /// <param name="relicItem">The relic item to parent</param>
    /// <param name="destTransform">The destination transform</param>
    private void ParentRelicItem(DragonRelicModalItem relicItem, Transform destTransform)
    {
        relicItem.transform.SetParent(destTransform);
        // Reset all transforms
        relicItem.transform.localPosition = Vector3.zero;
        relicItem.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Returns the relic tier slot given the parameters
    /// </summary>
    /// <param name="heroTier">The herotier to retrieve from</param>
    /// <param name="relicSlotId">The relic slot id</param>
    /// <returns></returns>
    private HeroTierRelicSlot GetHeroTierRelicSlot(HeroTier heroTier, int relicSlotId)
    {
        HeroTierRelicSlot toReturn = null;
        if (!heroTier.relicSlots.TryGetValue(relicSlotId, out toReturn) || toReturn == null)
        {
            Logging.LogError(
                "{0}: No relic slot found for heroType [{1}], heroTier [{2}], slot [{3}]",
                Logging.GetLogPrefix(this),
                heroTier.heroType,
                heroTier.heroTier,
                relicSlotId);
        }
        return toReturn;
    }

    /// <summary>
    /// Returns a RelicRecipeChain
    /// </summary>
    /// <param name="relic">The relic to be created</param>
    /// <param name="recipeType">The type of crafting recipe used</param>
    /// <returns></returns>
    private RelicRecipeChain GetRelicRecipeChain(DragonRelic relic, RecipeType recipeType)
    {
        List<RelicCounterUnit> relics = new List<RelicCounterUnit>();
        Dictionary<int, CounterUnitConversion> recipes = new Dictionary<int, CounterUnitConversion>();

        // We are going to gather relics up the chain until we hit one the user owns
        List<RelicCounterUnit> chainQueue = new List<RelicCounterUnit>();

        // The queue is full of counter units. This is a set of relic counter unit ids to check for quick containment
        HashSet<int> idsInChainQueue = new HashSet<int>();
        RelicCounterUnit relicCounterUnit = relic.relicCounterUnit;
        RelicCounterUnit itemCounterUnit;
        // Walks input to input along the chain; the visited set ends the loop if the conversions
        // form a cycle.
        for (;
             !idsInChainQueue.Contains(relicCounterUnit.id);
             relicCounterUnit = itemCounterUnit)
        {
            idsInChainQueue.Add(relicCounterUnit.id);
            itemCounterUnit = null;

            // Break out if we don't have any valid conversions
            if (relicCounterUnit.conversionMap == null)
            {
                break;
            }

            // Check to see if there is a valid recipe next on the conversion chain
            CounterUnitConversion conversionRecipe = null;
            foreach (CounterUnitConversion conversion in relicCounterUnit.conversionMap.Values)
            {
                if (IsValidRelicRecipe(conversion, recipeType, relicCounterUnit))
                {
                    // Only recipes with one input get through IsValidRelicRecipe, so index 0 is
                    // that single input.
                    CounterUnitConversionItem conversionItem = conversion.inputCounterUnits[0];
                    itemCounterUnit =
                        Singleton<TechTreeStore>.Instance.techTree.items[conversionItem.counterUnitId] as RelicCounterUnit;
                    conversionRecipe = conversion;
                    break;
                }
            }

            // if we can't upgrade, break
            if (conversionRecipe == null)
            {
                break;
            }

            // Add valid conversion recipe
            recipes.Add(relicCounterUnit.id, conversionRecipe);

            // Now, check to see if we own the item on the other end of the conversion recipe.
            if (Singleton<ItemStore>.Instance.GetOwnedCount(itemCounterUnit.id) > 0)
            {
                // Tiers are kept only up to the last tier the user owns; unowned tiers beyond it
                // stay queued and are dropped.
                relics.AddRange(chainQueue);
                relics.Add(itemCounterUnit);
                chainQueue.Clear();
            }
            else
            {
                chainQueue.Add(itemCounterUnit);
            }
        }

        // Don't leave out the starting relic if we own it
        if (Singleton<ItemStore>.Instance.GetOwnedCount(relicCounterUnit.id) > 0)
        {
            relics.AddRange(chainQueue);
        }

        return new RelicRecipeChain(relics, recipes);
    }

    /// <summary>
    /// Checks whether the given recipe is a valid recipe for what we're crafting
    /// </summary>
    /// <param name="recipe">The recipe to evaluate</param>
    /// <param name="recipeType">The way of crafting for crafting the relic</param>
    /// <param name="relicOutput">The relic that this recipe results in</param>
    /// <returns>true iff this conversion recipe works for our relic</returns>
    private bool IsValidRelicRecipe(CounterUnitConversion recipe, RecipeType recipeType, RelicCounterUnit relicOutput)
    {
        // Only recipes with a single input count as relic tier steps; recipes that mix inputs are
        // skipped.
        if (recipe.inputCounterUnits.Count != 1)
        {
            return false;
        }

        CounterUnitConversionItem conversionItem = recipe.inputCounterUnits[0];
        CounterUnit inputRelicCounterUnit = null;
        if (!Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(
                conversionItem.counterUnitId,
                out inputRelicCounterUnit) || inputRelicCounterUnit == null)
        {
            return false;
        }

        // Checking the type first makes the cast below non-null.
        if (inputRelicCounterUnit.type != CounterUnitType.Relic)
        {
            return false;
        }
        RelicCounterUnit relicInputCounterUnit = inputRelicCounterUnit as RelicCounterUnit;
        switch (recipeType)
        {
            case RecipeType.BREAKING:
                return relicInputCounterUnit.stars > relicOutput.stars;
            case RecipeType.CRAFTING:
                return relicInputCounterUnit.stars < relicOutput.stars;
        }

        // Reached only for a RecipeType value with no case.
        return false;
    }
}
