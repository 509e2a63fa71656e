using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;

/// <summary>
/// Keeps the player's items, items not yet marked discovered, owned dragon-food units and cached
/// craft limits, all fed from "user_items" server updates.
/// </summary>
public class ItemStore : KrakenBaseStore<ItemStore>
{
	/**
	 * This is the id of the teleport item, until we get a discovery tab
	 * we will use this hardcode in the store so that we can handle
	 * showing it in the inventory.
	 */
	public const int ITEM_ID_TELEPORT = 1901000001;
	public const int ITEM_ID_SHIELD8 = 2871;
	public const int ITEM_ID_SHIELD24 = 2872;

	// A collection of all items the player currently has.  This may include previously explored and "disappeared" items
	public ObservableDictionary<int, UserCounterUnit> userItems;
	public ObservableDictionary<int, UserCounterUnit> discoveredItems;
	public Dictionary<int, DragonFoodCounterUnit> ownedHeroFoodItems = new Dictionary<int, DragonFoodCounterUnit>();

	/// <summary>
	/// Highest amount known to be craftable per item id; Int32.MinValue means unknown, so any
	/// amount must be re-evaluated.
	/// </summary>
	private Dictionary<int, int> craftableItemLimits = new Dictionary<int, int>();

	public ItemStore()
	{
		// Registering in storeTrx makes these dictionaries part of the store's transaction set.
		storeTrx.Add(userItems = new ObservableDictionary<int, UserCounterUnit>());
		storeTrx.Add(discoveredItems = new ObservableDictionary<int, UserCounterUnit>());

		KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, UserCounterUnit>>("user_items", this, OnUserItemsUpdate);
	}

	public void OnUserItemsUpdate(Dictionary<int, UserCounterUnit> userItems)
	{
		if (userItems == null)
		{
			return;
		}

		// Only the call that actually opened the transaction commits it, so a batch already opened
		// by a caller is left for that caller to close.
		bool batchTransaction = this.userItems.BeginTransaction();
		foreach (var itemKV in userItems)
		{
			if (itemKV.Value == null)
			{
				// If the server says the userItem is null, remove it from the local cache. 
				// This is slow, because the observers are going to print log error
				// statements telling us that the key isn't there.  But at this time there
				// isn't ultimately more efficient mechanism for this
				this.userItems.Remove(itemKV.Key);
				ClearCraftableItemLimit(itemKV.Key);
				RemoveHeroFoodItem(itemKV.Key);
				continue;
			}

			// A local entry newer than the server's is kept; equal timestamps still accept the
			// server value.
			UserCounterUnit local = this.userItems.GetValueOrDefault(itemKV.Key);
			// Ignore server response if updated timestamp is earlier than local response.
			if (local == null || local.lastModified <= itemKV.Value.lastModified)
			{
				if (gameLoaded)
				{
					// Toast shows only the increase, e.g. local 3 and server 5 gives 2; a new item
					// counts from 0, and decreases show nothing.
					int addedCount = itemKV.Value.count - (this.userItems.ContainsKey(itemKV.Key) ? this.userItems[itemKV.Key].count : 0);

					if (addedCount > 0)
					{
						string itemName = new LocalizedString("UNKNOWN");
						CounterUnit unitForItem = itemKV.Value.Unit;
						if (unitForItem != null)
						{
							itemName = unitForItem.name;
						}
						else
						{
							Logging.LogError("Missing counter unit for item: {0}", itemKV.Value.counterUnitId);
						}


						ToastOverlayController<ToastType>.ToastNotification toastNotification = new ToastOverlayController<ToastType>.ToastNotification(ToastType.GenericRewardCollected)
						{
							arguments = new object[] { addedCount, itemName }
						};

						EnqueueToast(toastNotification);
					}
				}

				// Stored only after the toast step, because the added count is taken against the
				// old local value.
				this.userItems[itemKV.Key] = itemKV.Value;
				// Any count change can change what recipes using this item can make, so their
				// cached limits are dropped.
				if (local == null || local.count != itemKV.Value.count)
				{
					ClearCraftableItemLimit(itemKV.Key);
					if (itemKV.Value.count > 0)
					{
						AddHeroFoodItem(itemKV.Key);
					}
					else
					{
						RemoveHeroFoodItem(itemKV.Key);
					}
				}

				// Put in in the discovered item array if new discovered item
				if (!PreferenceStore.Instance.discoveredItemDictionary.ContainsKey(itemKV.Key))
				{
					discoveredItems[itemKV.Key] = itemKV.Value;
				}
			}
		}
		if (batchTransaction)
		{
			this.userItems.CommitTransaction();
		}
	}

	public void OnGameStateUpdate(GameState gameState)
	{
		OnUserItemsUpdate(gameState.userItems);
	}

	/// <summary>
	/// Only tech-tree units of type DragonFood are tracked; unknown ids or other types are ignored.
	/// </summary>
	private void AddHeroFoodItem(int itemId)
	{
		CounterUnit foundItem = null;
		if (!Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(itemId, out foundItem) || foundItem == null || foundItem.type != CounterUnitType.DragonFood)
		{
			return;
		}

		ownedHeroFoodItems[itemId] = foundItem as DragonFoodCounterUnit;
	}

	private void RemoveHeroFoodItem(int itemId)
	{
		ownedHeroFoodItems.Remove(itemId);
	}

	private void ClearCraftableItemLimit(int itemId)
	{
		HashSet<int> markedItems = new HashSet<int>();
		ClearCraftableItemLimit(itemId, markedItems);
	}

	/// <summary>
	/// Walks upward from an ingredient to every recipe that uses it, directly or through other
	/// recipes. markedItems stops cycles and repeat visits.
	/// </summary>
	private void ClearCraftableItemLimit(int itemId, HashSet<int> markedItems)
	{
		if (markedItems.Contains(itemId))
		{
			// Already cleared this item
			return;
		}

		markedItems.Add(itemId);
		// Found all recipes for this ingredient that matters
		var recipesForIngredient = Singleton<TechTreeStore>.Instance.RecipesForIngredient(itemId);
		foreach (var recipeKV in recipesForIngredient)
		{
			// This item has a recipe that's possibly affected by the input item
			// Clear that craftable item limit, and recursively clear parents that could also be affected
			craftableItemLimits[recipeKV.Key] = Int32.MinValue;
			ClearCraftableItemLimit(recipeKV.Key, markedItems);
		}
	}

	/// <summary>
	/// Saves the current count to preferences and drops the item from the discovered set; does
	/// nothing if it isn't there.
	/// </summary>
	public void DiscoverItem(int itemId)
	{
		UserCounterUnit foundItem = null;

		// Need to store this count in player prefs, so when the server update the 
		// count in userItem, we can check for the difference and put it in discovered bundle again
		if (discoveredItems.TryGetValue(itemId, out foundItem))
		{
			PreferenceStore.Instance.discoverItem(itemId, foundItem.count);
			discoveredItems.Remove(itemId);
		}
	}

	public int GetOwnedCount(int itemId)
	{
		UserCounterUnit u = null;
		return userItems.TryGetValue(itemId, out u) ? u.count : 0;
	}

	/// <summary>
	/// Counts each discovered item once, even if its type appears more than once in acceptedTypes.
	/// </summary>
	public int GetDiscoveredItemsOfType(CounterUnitType[] acceptedTypes)
	{
		int amount = 0;
		foreach (KeyValuePair<int, UserCounterUnit> kvp in discoveredItems)
		{
			foreach (CounterUnitType type in acceptedTypes)
			{
				if (kvp.Value.Unit.type == type)
				{
					amount += 1;
					break;
				}
			}
		}

		return amount;
	}

	private int GetItemCraftLimit(int itemId)
	{
		return craftableItemLimits.GetValueOrDefault(itemId, Int32.MinValue);
	}

	public bool IsCraftable(int itemId, int amount = 1)
	{
		HashSet<int> itemsInEvaluation = new HashSet<int>();
		return IsCraftable(itemId, amount, itemsInEvaluation);
	}

	/// <summary>
	/// Only Relic units can be crafted. itemsInEvaluation holds the ids on the current recursion
	/// path; meeting one again is a cycle and counts as not craftable.
	/// </summary>
	public bool IsCraftable(int itemId, int amount, HashSet<int> itemsInEvaluation)
	{
		if (itemsInEvaluation.Contains(itemId))
		{
			// Circular dependency
			return false;
		}

		itemsInEvaluation.Add(itemId);

		CounterUnit unit = Singleton<TechTreeStore>.Instance.techTree.items.GetValueOrDefault(itemId);
		if (unit == null || unit.type != CounterUnitType.Relic) 
		{ 
			// Taken off the path on every return, so sibling branches may still evaluate this id.
			itemsInEvaluation.Remove(itemId);
			return false; 
		}

		bool unitIsCraftable = false;
		var itemCraftLimit = GetItemCraftLimit(itemId);

		// A cached limit of 5 answers any request for 5 or fewer without checking recipes.
		if (amount <= itemCraftLimit)
		{
			// We already know this item satisfies the desired amount
			unitIsCraftable = true;
		}
		else
		{
			RelicCounterUnit relic = unit as RelicCounterUnit;

			foreach (CounterUnitConversion craftMapping in relic.CraftMap.Values)
			{
				if (craftMapping.IsSatisfied(userItems.BackingDictionary(), null, amount, true, itemsInEvaluation))
				{
					unitIsCraftable = true;
					break;
				}
			}
		}

		// The cache only grows; it goes back to unknown only through ClearCraftableItemLimit when
		// an ingredient count changes.
		if (unitIsCraftable && amount > itemCraftLimit)
		{
			// This is an optimization step.
			// When we evaluate a single RelicCounterUnit for craftability, we recursively evaluate
			// its ingredients. During that evaluation, if we find that other RelicCounterUnits are
			// craftable, we store that fact in this limits dictionary so we don't evaluate them again
			craftableItemLimits[itemId] = amount;
		}

		itemsInEvaluation.Remove(itemId);
		return unitIsCraftable;
	}

	/// <summary>
	/// Scans the whole tech tree; units of the right type that are not a T are skipped.
	/// </summary>
	public List<T> GetItemsOfType<T>(CounterUnitType type, Func<T, bool> includeDelegate = null) where T : CounterUnit
	{
		List<T> unitsOfType = new List<T>();
		foreach (KeyValuePair<int, CounterUnit> keyValuePair in Singleton<TechTreeStore>.Instance.techTree.items)
		{
			CounterUnit unit = keyValuePair.Value;
			if(unit.type == type)
			{
				T specificUnit = unit as T;
				if(specificUnit != null)
				{
					if(includeDelegate == null || includeDelegate(specificUnit))
					{
						unitsOfType.Add(specificUnit);
					}
				}
			}
		}
		return unitsOfType;
	}
}
