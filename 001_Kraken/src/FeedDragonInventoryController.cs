/*
 * Inventory list of dragon food usable by one hero, used to feed that hero. Setup takes the hero's
 * type from a UserHero. OnShow subscribes to the hero and item stores, runs both handlers once,
 * then reloads the table again a frame later. OnHide removes both subscriptions. Each item update
 * rebuilds and sorts the food list and reloads the table. Use sends a feed request for the chosen
 * food and amount.
 */
using UnityEngine;
using JALMELIO.Observation;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Tacticsoft;
public class FeedDragonInventoryController : AbstractInventoryController
{
	public DragonXpController dragonXpController;

	/// <summary>
	/// Stays at MinValue until Setup receives a UserHero, so lookups before then match no hero.
	/// </summary>
	private int heroType = Int32.MinValue;
	private List<InventoryCounterUnit> food = new List<InventoryCounterUnit>(16);

	public override bool PermitOveruse
	{
		get { return true; }
	}

	public override void Use(InventoryCounterUnit inventoryCounterUnit, int amount)
	{
		HeroService.FeedHero(gameObject, heroType, inventoryCounterUnit.id, amount);
	}

    public override void Setup(params object[] args)
    {
        UserHero userHero = null;

        // Any other argument count, or an argument that is not a UserHero, leaves heroType
        // unchanged and logs an error.
        if (args.Length == 1)
        {
            userHero = args[0] as UserHero;
        }

        if (userHero != null)
        {
            heroType = userHero.heroType;
        }
        else
        {
            JALMELIO.Utility.Logging.LogError("must pass in a UserHero");
        }
    }

	public override void OnShow()
	{
		HeroStore.Instance.userHeroes.Observe(OnUserHeroesUpdate);
		ItemStore.Instance.userItems.Observe(OnUserItemsUpdate);
		
		OnUserHeroesUpdate();
		OnUserItemsUpdate();

        StartCoroutine(DelayedTableRefresh());
	}

	public override void OnHide()
	{
		ItemStore.Instance.userItems.RemoveObservation(OnUserItemsUpdate);
		HeroStore.Instance.userHeroes.RemoveObservation(OnUserHeroesUpdate);
	}
	
	private void OnUserHeroesUpdate()
	{
		UserHero userHero;
		// The hero is looked up again on each store change. If it is gone, an error is logged and
		// the XP panel keeps its last state.
		if (HeroStore.Instance.userHeroes.TryGetValue(heroType, out userHero))
		{
			dragonXpController.Setup (userHero, "Feeding ");
		}
		else
		{
			JALMELIO.Utility.Logging.LogError("userHero " + heroType + " no longer exists");
		}
	} 
	
    private void OnUserItemsUpdate()
    {
		// The list is cleared and refilled rather than replaced, so it keeps its initial capacity
		// of 16.
		food.Clear();

		// Keeps only dragon food whose ValidForHero check passes for the current hero type.
		List<DragonFoodCounterUnit> userItems = ItemStore.Instance.GetItemsOfType<DragonFoodCounterUnit>(CounterUnitType.DragonFood, (DragonFoodCounterUnit unit) => unit.ValidForHero (heroType));

		for (int i = 0; i < userItems.Count; i++)
		{
			food.Add(userItems[i]);
        }

        food.Sort(new InventoryCounterUnitComparer());

		tableView.ReloadData();
	}

	public override int GetNumberOfRowsForTableView(TableView tableView)
	{
		return food.Count;
	}
	
	public override TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
		InventoryItemController cellController;
        TableViewCell cell = tableView.GetOrCreateCell(itemPrefab, itemParent, itemPrefab.reuseIdentifier, out cellController);
		// Each cell formats its value with the "{0:F0} XP" string, showing whole XP numbers.
		cellController.Setup(this, food[row], (LocalizedString)"{0:F0} XP", true, true);
		
		return cell;
	}
}
