/*
 * Gives the game's hero (dragon) features their client-side entry points, all static. Each action
 * first calls ShowMissingHeroUnfoldingModel and returns early if the feature is locked. It then
 * checks the request against HeroStore, ItemStore and the TechTreeStore tech tree, showing an
 * alert or a restart prompt on the first failed check. Only a request that passes every check is
 * sent through HeroManager or ItemManager, with an activity indicator on the requesting
 * controller. Tier-up and rank-up share one progress timer across all heroes, so while it runs
 * they offer speedups that can resume the original start. DetermineHeroAttributes sums tech-tree
 * attribute values and memoises each result in a static dictionary.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Observation;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// ConfirmPoints, ConfirmResources, BeginToastBlocks, PointsOperationSuccessRemoteCallback and
/// OperationFailureRemoteCallback are called unqualified and are not declared here, so they come
/// from AbstractPointsService or its ancestors.
/// </summary>
public class HeroService : AbstractPointsService
{
	public HeroService()
	{
	}

	/// <summary>
	/// Public attribute keys for the march bonus values, for callers that read attribute
	/// dictionaries by name.
	/// </summary>
	public const string MARCH_ROCK_BONUS_ATTRIBUTE = "march_rock_bonus";
	public const string MARCH_PAPER_BONUS_ATTRIBUTE = "march_paper_bonus";
	public const string MARCH_SCISSORS_BONUS_ATTRIBUTE = "march_scissors_bonus";

	/// <summary>
	/// Returns true after showing the locked modal when the hero unfolding step has not reached
	/// level 1, with overrides respected. Every public action that changes a hero checks this first
	/// and stops when it returns true, so no request is sent while the feature is locked.
	/// </summary>
	private static bool ShowMissingHeroUnfoldingModel()
	{
		string unfoldingStep = UnfoldingStep.HERO;

		if (!UnfoldingService.IsUnfolded(unfoldingStep, 1, true))
		{
			string title = new LocalizedString("Dragons Locked!");
			string message = new LocalizedString("You'll need to rebuild the Dragon Spire to access your dragons");
			string debugMessage = new LocalizedString("Dragon system is temporarily unavailable. Please visit the forum for updates.");
			UnfoldingService.ShowMissingUnfoldingModal(unfoldingStep, 1, title, message, null, debugMessage);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Same level-1 unfolding test as ShowMissingHeroUnfoldingModel but without any UI, so it is
	/// safe for display logic; respectOverrides is passed straight through.
	/// </summary>
	public static bool HeroUnfolded(bool respectOverrides = true)
	{
		string unfoldingStep = UnfoldingStep.HERO;
		return UnfoldingService.IsUnfolded(unfoldingStep, 1, respectOverrides);
	}

	/// <summary>
	/// Opens the city view on the land holding the hero building by scanning every land for a user
	/// building whose tech-tree building type is HERO.
	/// </summary>
	public static void HeroBuildingLink()
	{
		int landId = -1;
		AccessibleTechTree techTree = TechTreeStore.Instance.techTree;

		foreach (KeyValuePair<int, Land> kvp in LandStore.Instance.lands)
		{
			Land land = kvp.Value;
			if (land.userBuilding != null)
			{
				// The building definition is looked up by the user building's levelRegenUnitId,
				// and its type field decides whether this is the hero building.
				Building building = techTree.buildings[land.userBuilding.levelRegenUnitId];
				if (building.type == (int)Building.BuildingType.HERO)
				{
					// There is no break, so if several lands match, the last one in dictionary
					// enumeration order is used.
					landId = kvp.Key;
				}
			}
		}

		// landId stays -1 when no hero building was found; navigation only happens if a land
		// controller comes back for that id.
		CityLayoutLandController controller = CityLayoutController.Instance.GetLandController(landId);
		if (controller != null)
		{
			// All screens are hidden before the land click so the city layout the click opens is
			// what the player sees.
			KrakenScreenController.Instance.HideAll();
			CityLayoutController.Instance.OnLandClicked(landId, false);
		}
	}

	/// <summary>
	/// Opens the dragon spire dialog for one hero: the first active hero in enumeration order, else
	/// the first hero of any state. With no hero records at all it logs an error and opens nothing.
	/// </summary>
	public static void HeroDialogLink()
	{
		if (ShowMissingHeroUnfoldingModel())
		{
			return;
		}

		ICollection<UserHero> userHeroes = HeroStore.Instance.userHeroes.Values;
		if (userHeroes.Count == 0)
		{
			Logging.LogError("No user heroes available. Cannot launch DragonSpireDialogController.");
			return;
		}
		UserHero shownUserHero = null;
		foreach (UserHero userHero in userHeroes)
		{
			if (userHero.active)
			{
				shownUserHero = userHero;
				break;
			}
		}
		// Fallback for a player whose heroes all exist but none is active (for example, none
		// hatched yet); the first entry is taken unconditionally.
		if (shownUserHero == null)
		{
			foreach (UserHero userHero in userHeroes)
			{
				shownUserHero = userHero;
				break;
			}
		}
		KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(shownUserHero);
	}

	/// <summary>
	/// Immutable key for the attribute cache that holds all six inputs of DetermineHeroAttributes.
	/// Two queries share a cache entry only when every field matches, includeAbilities included.
	/// </summary>
	private struct HeroAttributeQueryData
	{
		public HeroAttributeQueryData(int heroType, int heroTier, int heroRank, int heroLevel, int relicsFilled, bool includeAbilities)
		{
			this.heroType = heroType;
			this.heroTier = heroTier;
			this.heroRank = heroRank;
			this.heroLevel = heroLevel;
			this.relicsFilled = relicsFilled;
			this.includeAbilities = includeAbilities;
		}

		/// <summary>
		/// Hands out the custom comparer the cache dictionary is built with, so key lookups compare
		/// the six fields directly instead of using ValueType's default Equals and GetHashCode.
		/// </summary>
		public static IEqualityComparer<HeroAttributeQueryData> GetEqualityComparer()
		{
			return new EqualityComparer();
		}

		private class EqualityComparer : IEqualityComparer<HeroAttributeQueryData>
		{
			public EqualityComparer()
			{
			}

			/// <summary>
			/// Field-by-field equality; it must use the same fields as GetHashCode so equal keys
			/// always hash alike.
			/// </summary>
			public bool Equals(HeroAttributeQueryData x, HeroAttributeQueryData y)
			{
				return x.heroType == y.heroType &&
					x.heroTier == y.heroTier &&
					x.heroRank == y.heroRank &&
					x.heroLevel == y.heroLevel &&
					x.relicsFilled == y.relicsFilled &&
					x.includeAbilities == y.includeAbilities;
			}

			/// <summary>
			/// Standard 17/23 multiply-and-add hash combine over the six fields, in declaration
			/// order. Example: type 1 with all other fields 0 or false gives 392, 9016, 207368,
			/// 4769464, 109697672, then 2523046456, which passes int.MaxValue and wraps to
			/// -1771920840 in the default unchecked context. Wrapping is fine because only
			/// consistency matters.
			/// </summary>
			public int GetHashCode(HeroAttributeQueryData obj)
			{
				int hash = 17;
				hash = hash * 23 + obj.heroType.GetHashCode();
				hash = hash * 23 + obj.heroTier.GetHashCode();
				hash = hash * 23 + obj.heroRank.GetHashCode();
				hash = hash * 23 + obj.heroLevel.GetHashCode();
				hash = hash * 23 + obj.relicsFilled.GetHashCode();
				hash = hash * 23 + obj.includeAbilities.GetHashCode();
				return hash;
			}
		}

		private int heroType;
		private int heroTier;
		private int heroRank;
		private int heroLevel;
		private int relicsFilled;
		private bool includeAbilities;
	}

	/// <summary>
	/// Process-wide memo of DetermineHeroAttributes results. Nothing in this class removes entries,
	/// so each distinct query stays cached for the life of the process. Callers get back the cached
	/// dictionary instance itself, not a copy.
	/// </summary>
	private static Dictionary<HeroAttributeQueryData, Dictionary<string, float>> cachedHeroAttributes = new Dictionary<HeroAttributeQueryData, Dictionary<string, float>>(HeroAttributeQueryData.GetEqualityComparer());

	/// <summary>
	/// True only when no hero progress timer is running and some hero is able to tier up. A hero
	/// type of 0 is the "none" result.
	/// </summary>
	public static bool HeroTierTimerAvailable()
	{
		return !HeroStore.Instance.IsProgressTimerRunning() && HeroStore.Instance.GetTierCapableHeroType() > 0;
	}

	/// <summary>
	/// Rank-up counterpart of HeroTierTimerAvailable, with the same rule that only one progress
	/// timer may run at once.
	/// </summary>
	public static bool HeroRankTimerAvailable()
	{
		return !HeroStore.Instance.IsProgressTimerRunning() && HeroStore.Instance.GetRankCapableHeroType() > 0;
	}

	/// <summary>
	/// True if any hero can hatch, rank up, tier up or equip a relic; the timer-gated checks come
	/// from the two methods above.
	/// </summary>
	public static bool DragonUpdateAvailable()
	{
		return HeroStore.Instance.GetHatchCapableHeroType() > 0 ||
			HeroRankTimerAvailable() || HeroTierTimerAvailable() ||
			HeroStore.Instance.GetRelicAvailableHeroType() > 0;
	}

	/// <summary>
	/// Sums attribute values by key from three sources: the tier's attribute curves, the relic
	/// slots marked in relicsFilled, and, only when includeAbilities is set, the abilities of the
	/// given rank. Missing tier or rank data silently skips that source. The empty or partial
	/// result is still cached.
	/// </summary>
	public static Dictionary<string, float> DetermineHeroAttributes(int heroType, int heroTier, int heroRank, int heroLevel, int relicsFilled, bool includeAbilities = false)
	{
		HeroAttributeQueryData heroAttributeQueryData = new HeroAttributeQueryData(heroType, heroTier, heroRank, heroLevel, relicsFilled, includeAbilities);
		Dictionary<string, float> attributeTotals;
		// On a cache hit the stored dictionary is returned with no tech-tree lookups.
		if (!cachedHeroAttributes.TryGetValue(heroAttributeQueryData, out attributeTotals))
		{
			attributeTotals = new Dictionary<string, float>();

			Dictionary<int, HeroTier> tiers;
			HeroTier heroTierData;
			if (TechTreeStore.Instance.techTree.heroTiers.TryGetValue(heroType, out tiers) && tiers != null &&
				tiers.TryGetValue(heroTier, out heroTierData) && heroTierData != null)
			{
				foreach (KeyValuePair<string, HeroTierLevelAttribute> heroTierAttribute in heroTierData.attributeCurves)
				{
					// Each tier attribute starts from its flat addition. Example: addition 10,
					// plus a curve value of 5 at heroLevel, gives 15 for that key.
					float attributeValue = heroTierAttribute.Value.addition;
					float oldAttributeValue = 0;

					AttributeCurve curve;
					float curveValue;
					// The curve is optional, and a curve without an entry for exactly heroLevel
					// adds nothing; levels are not interpolated.
					if (heroTierAttribute.Value.attributeCurveId.HasValue &&
						TechTreeStore.Instance.techTree.attributeCurves.TryGetValue(heroTierAttribute.Value.attributeCurveId.Value, out curve) && curve != null &&
						curve.levels.TryGetValue(heroLevel, out curveValue))
					{
						attributeValue += curveValue;
					}

					// Adds into any existing total for the key, so attributes from tiers, relics
					// and abilities that share a name stack.
					if (attributeTotals.TryGetValue(heroTierAttribute.Key, out oldAttributeValue))
					{
						attributeTotals[heroTierAttribute.Key] = oldAttributeValue + attributeValue;
					}
					else
					{
						attributeTotals[heroTierAttribute.Key] = attributeValue;
					}
				}

				foreach (KeyValuePair<int, HeroTierRelicSlot> heroRelicSlot in heroTierData.relicSlots)
				{
					// relicsFilled is a bitmask where slot key k uses bit k-1; shift binds tighter
					// than &. Example: relicsFilled 5 (binary 101) counts slots 1 and 3 and skips
					// slot 2. Slot key 0 or 32 shifts onto the sign bit, and the result is never
					// greater than 0, so only keys 1 to 31 can contribute.
					if ((1 << (heroRelicSlot.Key - 1) & relicsFilled) > 0)
					{
						foreach (KeyValuePair<string, HeroTierRelicSlotAttribute> heroRelicSlotAttribute in heroRelicSlot.Value.relicAttributes)
						{
							float oldAttributeValue = 0;

							if (attributeTotals.TryGetValue(heroRelicSlotAttribute.Key, out oldAttributeValue))
							{
								attributeTotals[heroRelicSlotAttribute.Key] = oldAttributeValue + heroRelicSlotAttribute.Value.value;
							}
							else
							{
								attributeTotals[heroRelicSlotAttribute.Key] = heroRelicSlotAttribute.Value.value;
							}
						}
					}
				}
			}

			Dictionary<int, HeroRank> ranks;
			HeroRank heroRankData;
			// Rank abilities count only when includeAbilities is true; the rank is looked up for
			// the same hero type.
			if (includeAbilities && TechTreeStore.Instance.techTree.heroRanks.TryGetValue(heroType, out ranks) && ranks != null &&
				ranks.TryGetValue(heroRank, out heroRankData) && heroRankData != null)
			{
				// Loop through ability attributes.
				HeroAbility[] abilities = heroRankData.Abilities;
				for (int abilityIndex = 0; abilityIndex < abilities.Length; ++abilityIndex)
				{
					// Null ability entries are skipped so a partly filled ability array still
					// works.
					if (abilities[abilityIndex] == null)
					{
						continue;
					}

					foreach (KeyValuePair<string, float> heroRankAttribute in abilities[abilityIndex].attributes)
					{
						float attributeValue = 0;

						if (attributeTotals.TryGetValue(heroRankAttribute.Key, out attributeValue))
						{
							attributeTotals[heroRankAttribute.Key] = attributeValue + heroRankAttribute.Value;
						}
						else
						{
							attributeTotals[heroRankAttribute.Key] = heroRankAttribute.Value;
						}
					}
				}
			}

			// Stored under the full query key, so later calls with identical arguments return this
			// same instance.
			cachedHeroAttributes[heroAttributeQueryData] = attributeTotals;
		}

		return attributeTotals;
	}

	/// <summary>
	/// Two-step lookup of a tier definition that returns null when the hero type or the tier is
	/// missing or null, instead of throwing.
	/// </summary>
	public static HeroTier GetHeroTier(int heroType, int heroTier)
	{
		Dictionary<int, HeroTier> tiers = null;
		if (!TechTreeStore.Instance.techTree.heroTiers.TryGetValue(heroType, out tiers) || tiers == null)
		{
			return null;
		}

		HeroTier heroTierData = null;
		if (!tiers.TryGetValue(heroTier, out heroTierData) || heroTierData == null)
		{
			return null;
		}
		return heroTierData;
	}

	/// <summary>
	/// The biome is read from the tier-1 definition; 0 is returned when that data is missing.
	/// </summary>
	public static int GetHeroBiome(int heroType)
	{
		HeroTier heroTierData = GetHeroTier(heroType, 1);
		if (heroTierData != null)
		{
			return heroTierData.biome;
		}

		return 0;
	}

	/// <summary>
	/// Feeds several food items in one request. Inventory is checked per item and the method stops
	/// at the first shortfall with an alert naming that food. Amounts of zero or less are dropped,
	/// and if nothing remains the player is asked to pick food first.
	/// </summary>
	public static void FeedHero(GameObject requestingController, int heroType, Dictionary<DragonFoodCounterUnit, int> dragonFoodAmount, ObserverCallback onComplete = null, System.Action<JObject, string> onFailure = null)
	{
		if (ShowMissingHeroUnfoldingModel())
		{
			return;
		}

		UserHero userHero;
		// Feeding needs a hero record that exists and is active, meaning hatched; an inactive hero
		// is reported the same way as one not owned.
		if (!HeroStore.Instance.userHeroes.TryGetValue(heroType, out userHero) || userHero == null || !userHero.active)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot feed dragon"), string.Format(new LocalizedString("You do not own this dragon ({0})"), heroType));
			return;
		}

		Dictionary<int, int> itemsToFeed = new Dictionary<int, int>();

		foreach (KeyValuePair<DragonFoodCounterUnit, int> dragonFoodItem in dragonFoodAmount)
		{
			int itemId = dragonFoodItem.Key.id;
			int amountToFeed = dragonFoodItem.Value;

			UserCounterUnit userCounterUnit;
			// Only positive amounts are checked; a missing inventory entry counts as owning none.
			if (amountToFeed > 0 && (!ItemStore.Instance.userItems.TryGetValue(itemId, out userCounterUnit) || userCounterUnit.count < amountToFeed))
			{
				KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot feed dragon"), string.Format(new LocalizedString("You need {0} {1}"), amountToFeed, dragonFoodItem.Key.name));
				return;
			}

			if (amountToFeed > 0)
			{
				itemsToFeed.Add(itemId, amountToFeed);
			}
		}

		// Reached when every amount was zero or negative, so an empty request is never sent.
		if (itemsToFeed.Count == 0)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot feed dragon"), new LocalizedString("Pick some food first!"));
			return;
		}

		SendFeedHeroCall(requestingController, heroType, itemsToFeed, onComplete, onFailure);
	}

	/// <summary>
	/// Sends a prepared item-id-to-amount map with no client-side checks of its own. On success it
	/// stops the indicator started here and then runs onComplete; failures go to the default
	/// failure callback together with onFailure.
	/// </summary>
	public static void SendFeedHeroCall(GameObject requestingController, int heroType, Dictionary<int, int> counterUnitAmountMap, ObserverCallback onComplete = null, System.Action<JObject, string> onFailure = null)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		HeroManager.FeedHero(heroType, counterUnitAmountMap,
		(itemData) =>
		{
			ActivityIndicatorController.StopActivityIndicator(requestingController);

			if (onComplete != null)
			{
				onComplete();
			}
		},
		KrakenUtility.GetDefaultFailureCallback(requestingController, onFailure));
	}

	/// <summary>
	/// Single-item feeding with stricter checks than the map version. The item must exist in the
	/// tech tree with type DragonFood, be a DragonFoodCounterUnit that is valid for this hero, and
	/// be owned in at least the requested amount. Tech-tree mismatches raise a restart prompt keyed
	/// by the item id; a shortfall only shows an alert.
	/// </summary>
	public static void FeedHero(GameObject requestingController, int heroType, int counterUnitId, int amount)
	{
		if (ShowMissingHeroUnfoldingModel())
		{
			return;
		}

		UserHero userHero;
		if (!HeroStore.Instance.userHeroes.TryGetValue(heroType, out userHero) || userHero == null || !userHero.active)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot feed dragon"), string.Format(new LocalizedString("You do not own this dragon ({0})"), heroType));
			return;
		}

		CounterUnit counterUnit;
		if (!TechTreeStore.Instance.techTree.items.TryGetValue(counterUnitId, out counterUnit) || counterUnit.type != CounterUnitType.DragonFood)
		{
			Logging.LogError("HeroService: Item of type {0} not found in tech tree or not correct type.", counterUnitId);
			KrakenUtility.PromptToRestartGame(string.Format("item_missing_{0}", counterUnitId), string.Format(new LocalizedString("Could not find information about this item ({0}). Please restart the game!"), counterUnitId), new LocalizedString("Cannot feed dragon"));
			return;
		}

		// The type field alone is not relied on: the object must also cast to
		// DragonFoodCounterUnit before ValidForHero can be asked.
		DragonFoodCounterUnit dragonFoodCounterUnit = counterUnit as DragonFoodCounterUnit;
		if (dragonFoodCounterUnit == null || !dragonFoodCounterUnit.ValidForHero(heroType))
		{
			Logging.LogError("HeroService: Item of type {0} not valid for hero {1}.", counterUnitId, heroType);
			KrakenUtility.PromptToRestartGame(string.Format("hero_food_invalid_{0}", counterUnitId), string.Format(new LocalizedString("This item ({0}) cannot be fed to this dragon ({1}). Please restart the game!"), counterUnitId, heroType), new LocalizedString("Cannot feed dragon"));
			return;
		}

		UserCounterUnit userCounterUnit;
		if (!ItemStore.Instance.userItems.TryGetValue(counterUnitId, out userCounterUnit) || userCounterUnit.count < amount)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot feed dragon"), string.Format(new LocalizedString("You don't have {0} {1}"), amount, dragonFoodCounterUnit.name));
			return;
		}

		SendFeedHeroCall(requestingController, heroType, counterUnitId, amount);
	}

	/// <summary>
	/// Single-item send that uses the default success and failure callbacks, so no caller
	/// continuation runs afterwards.
	/// </summary>
	public static void SendFeedHeroCall(GameObject requestingController, int heroType, int counterUnitId, int amount)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		HeroManager.FeedHero(heroType, counterUnitId, amount,
		KrakenUtility.GetDefaultSuccessCallback(requestingController),
		KrakenUtility.GetDefaultFailureCallback(requestingController));
	}

	/// <summary>
	/// Equips the relic that the hero's current tier assigns to slotId. Checks run in order: hero
	/// owned and active, current tier data present, slot defined for that tier, hero level at least
	/// the slot's levelRequired, and at least one of the slot's relic in inventory. The relic id
	/// always comes from the slot definition, never from the caller.
	/// </summary>
	public static void EquipRelicInSlot(GameObject requestingController, int heroType, int slotId, ObserverCallback onComplete = null)
	{
		if (ShowMissingHeroUnfoldingModel())
		{
			return;
		}

		UserHero userHero;
		if (!HeroStore.Instance.userHeroes.TryGetValue(heroType, out userHero) || userHero == null || !userHero.active)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot equip relic"), string.Format(new LocalizedString("You do not own this dragon ({0})"), heroType));
			return;
		}

		// HeroTier resolves the hero's current tier definition; without it no slot can be looked
		// up, which is treated as missing data.
		if (userHero.HeroTier == null)
		{
			Logging.LogError("HeroService: Hero tier {0} on hero {1} not found.", userHero.heroTier, heroType);
			KrakenUtility.PromptToRestartGame(string.Format("hero_tier_missing_{0}_{1}", heroType, userHero.heroTier), string.Format(new LocalizedString("Could not find information about this dragon ({0}, {1}). Please restart the game!"), heroType, userHero.heroTier, heroType), new LocalizedString("Cannot equip relic"));
			return;
		}

		HeroTierRelicSlot relicSlot = null;
		if (!userHero.HeroTier.relicSlots.TryGetValue(slotId, out relicSlot) || relicSlot == null)
		{
			Logging.LogError("HeroService: Hero relic slot {0} for tier {1} on hero {2} not found.", slotId, userHero.heroTier, heroType);
			KrakenUtility.PromptToRestartGame(string.Format("hero_relic_slot_missing_{0}_{1}_{2}", heroType, userHero.heroTier, slotId), string.Format(new LocalizedString("Could not find information about this relic slot ({0}, {1}, {2}). Please restart the game!"), heroType, userHero.heroTier, slotId), new LocalizedString("Cannot equip relic"));
			return;
		}

		// Example: a slot with levelRequired 20 rejects a hero at level 19 with an alert and sends
		// nothing.
		if (userHero.level < relicSlot.levelRequired)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot equip relic"), string.Format(new LocalizedString("This dragon needs to be level {0} to equip this relic"), relicSlot.levelRequired));
			return;
		}

		UserCounterUnit userCounterUnit;
		if (!ItemStore.Instance.userItems.TryGetValue(relicSlot.relicId, out userCounterUnit) || userCounterUnit == null || userCounterUnit.count < 1)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot equip relic"), string.Format(new LocalizedString("You don't have this relic ({0})"), relicSlot.relicId));
			return;
		}

		SendHeroEquipCall(requestingController, heroType, slotId, relicSlot.relicId, onComplete);
	}

	/// <summary>
	/// On success it stops the indicator, plays the relic-equip sound and then runs onComplete;
	/// useIndicatorSmall is passed on to the remote call.
	/// </summary>
	private static void SendHeroEquipCall(GameObject requestingController, int heroType, int slotId, int relicId, ObserverCallback onComplete = null)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		HeroManager.EquipHero(heroType, slotId, relicId,
		(JObject equipData) =>
		{
			ActivityIndicatorController.StopActivityIndicator(requestingController);
			AudioController.Instance.PlayInterfaceHeroRelicEquipCompleted();
			if (onComplete != null)
			{
				onComplete();
			}
		},
		KrakenUtility.GetDefaultFailureCallback(requestingController),
		useIndicatorSmall : true);
	}

	/// <summary>
	/// Crafts recipeCount batches of a relic. The relic must first be craftable in that quantity
	/// per ItemStore; a failure there, or a null recipe, raises a restart prompt. The recipe's
	/// ingredients are then checked against the player's items scaled by recipeCount, and only a
	/// satisfied recipe sends its id to the server.
	/// </summary>
	public static void CraftRelic(GameObject requestingController, int relicId, CounterUnitConversion recipe, int recipeCount = 1, ObserverCallback onComplete = null)
	{
		if (ShowMissingHeroUnfoldingModel())
		{
			return;
		}

		if (!ItemStore.Instance.IsCraftable(relicId, recipeCount))
		{
			Logging.LogError("HeroService: Relic {0} is not craftable.", relicId);
			KrakenUtility.PromptToRestartGame(string.Format("hero_relic_not_craftable_{0}", relicId), string.Format(new LocalizedString("This relic ({0}) is not craftable. Please restart the game!"), relicId), new LocalizedString("Cannot craft relic"));
			return;
		}

		if (recipe == null)
		{
			Logging.LogError("HeroService: Invalid recipe {0}.");
			KrakenUtility.PromptToRestartGame("hero_invalid_recipe", new LocalizedString("Missing crafting information for this relic. Please restart the game!"), new LocalizedString("Cannot craft relic"));
			return;
		}

		// The check runs on the dictionary behind userItems, with recipeCount passed so ingredient
		// needs are multiplied.
		if (!recipe.IsSatisfied(ItemStore.Instance.userItems.BackingDictionary(), recipeCount: recipeCount))
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot craft relic"), string.Format(new LocalizedString("Missing crafting ingredients for this relic ({0})"), relicId));
			return;
		}

		SendCraftRelicCall(requestingController, relicId, recipe.id, recipeCount, onComplete);
	}

	/// <summary>
	/// Stops the indicator and runs onComplete on success; failures use the default failure
	/// callback.
	/// </summary>
	private static void SendCraftRelicCall(GameObject requestingController, int relicId, int recipeId, int recipeCount, ObserverCallback onComplete = null)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);

		ItemManager.CraftRelic(relicId, recipeId, recipeCount, false,
		(itemData) =>
		{
			ActivityIndicatorController.StopActivityIndicator(requestingController);

			if (onComplete != null)
			{
				onComplete();
			}
		},
		KrakenUtility.GetDefaultFailureCallback(requestingController));
	}

	/// <summary>
	/// Starts a tier-up to expectedTier after checking that the hero is owned and active, that
	/// expectedTier is exactly one above the current tier, that the tier definition exists, and
	/// that CanTierUp passes. If no progress timer is running, the cost and confirmation chain
	/// starts at once. Otherwise the running timer's speedup options are shown, and a points
	/// speedup resumes the same chain.
	/// </summary>
	public static void HeroTierStart(GameObject requestingController, int heroType, int expectedTier, ObserverCallback onSuccess = null)
	{
		HeroTier nextTier;

		if (ShowMissingHeroUnfoldingModel())
		{
			return;
		}
		
		UserHero userHero;
		if (!HeroStore.Instance.userHeroes.TryGetValue(heroType, out userHero) || userHero == null || !userHero.active)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot tier up"), string.Format(new LocalizedString("You do not own this dragon ({0})"), heroType));
			return;
		}
		
		// Only the very next tier is accepted. Example: a hero at tier 2 may request only tier 3,
		// so a stale UI asking for tier 4 is refused.
		if (userHero.heroTier + 1 != expectedTier)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot tier up"), new LocalizedString("This tier is too advanced"));
			return;
		}
		
		Dictionary<int, HeroTier> tiers;
		if (!TechTreeStore.Instance.techTree.heroTiers.TryGetValue(heroType, out tiers) || tiers == null)
		{
			Logging.LogError("HeroService: Unknown hero type {0}.", heroType);
			KrakenUtility.PromptToRestartGame(string.Format("hero_tier_missing_{0}", heroType), string.Format(new LocalizedString("Could not find information about this dragon ({0}). Please restart the game!"), heroType), new LocalizedString("Cannot tier up"));
			return;
		}
		
		if (!tiers.TryGetValue(expectedTier, out nextTier) || nextTier == null)
		{
			Logging.LogError("HeroService: Unknown hero type {0} tier {1}.", heroType, expectedTier);
			KrakenUtility.PromptToRestartGame(string.Format("hero_tier_missing_{0}_{1}", heroType, expectedTier), string.Format(new LocalizedString("Could not find tier {0} for this dragon ({1}). Please restart the game!"), expectedTier, heroType), new LocalizedString("Cannot tier up"));
			return;
		}
		
		if (!userHero.CanTierUp())
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot tier up"), new LocalizedString("This dragon needs more relics to tier up"));
			return;
		}
		
		// Captures nextTier, heroType and expectedTier so the same tier-up flow can run now or
		// later as a speedup continuation.
		OperationContinueCallback startTierUp = () =>
		{
			// Check resource cost.
			// To check against the multiplier costs, they need to be queried through the attribute system.
			AttributeStore attributeStore = AttributeStore.Instance;
			// The four resource costs come from costRes1 to costRes4 of the tier definition, each
			// passed through HERO_PROGRESS_COST.
			float crystalCost = attributeStore.Query(AttributeType.HERO_PROGRESS_COST, nextTier.costRes1, AttributeContext.NONE,
				AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
			float foodCost = attributeStore.Query(AttributeType.HERO_PROGRESS_COST, nextTier.costRes2, AttributeContext.NONE,
				AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
			float ironCost = attributeStore.Query(AttributeType.HERO_PROGRESS_COST, nextTier.costRes3, AttributeContext.NONE,
				AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
			float cellCost = attributeStore.Query(AttributeType.HERO_PROGRESS_COST, nextTier.costRes4, AttributeContext.NONE,
				AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);

			// Resources are confirmed first, then the points cost, and only then is the tier call
			// sent with usePoints set to true.
			ConfirmResources(requestingController, crystalCost, foodCost, ironCost, cellCost, () =>
			{
				ConfirmPoints(requestingController, nextTier.costPoints, new LocalizedString("Buy"), string.Format(new LocalizedString("Complete {0} purchase?"), nextTier.name), () =>
				{
					SendHeroTierCall(requestingController, heroType, expectedTier, true, onSuccess);
				});
			});
		};
		
		// Heroes share one progress timer, so any running tier or rank timer, even on another
		// hero, blocks a direct start.
		if (!HeroStore.Instance.IsProgressTimerRunning())
		{
			startTierUp();
		}
		else
		{
			// Check if the tier-up timer is running.
			int tierTimerHeroType = HeroStore.Instance.GetTierTimerHeroType();
			if (tierTimerHeroType > 0)
			{
				// The tracker is fetched by timer type and the hero type that owns the timer, then
				// cast to the tier tracker type.
				HeroTierTimerTracker tracker = (HeroTierTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.HERO_TIER, tierTimerHeroType);
				StoreService.SpeedupStoreLink(tracker, true, 
				                              () =>
				{
					TimerService.RequestHeroTierTimerHelp(requestingController, tracker);
				},
				                              () =>
				{
					InventoryService.HeroTierUpSpeedupLink(tracker);
				},
				                              () =>
				{
					// The third option is the points speedup; startTierUp is its continuation, so
					// the blocked tier-up carries on after the speedup succeeds.
					HeroTierSpeedup(requestingController, tracker, startTierUp);
				});
			}
			else
			{
				// Check if the rank-up timer is running.
				int rankTimerHeroType = HeroStore.Instance.GetRankTimerHeroType();
				// Reached only when the running timer is not a tier timer.
				if (rankTimerHeroType > 0)
				{
					HeroRankTimerTracker tracker = (HeroRankTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.HERO_RANK, rankTimerHeroType);
					StoreService.SpeedupStoreLink(tracker, false, 
					                              () =>
					{
						TimerService.RequestHeroRankTimerHelp(requestingController, tracker);
					},
					                              () =>
					{
						// For a rank timer, the second and third options both open the points
						// speedup and then continue with startTierUp.
						HeroRankSpeedup(requestingController, tracker, startTierUp);
					},
					                              () =>
					{
						HeroRankSpeedup(requestingController, tracker, startTierUp);
					});
				}
				else
				{
					// A timer is reported as running, yet neither a tier nor a rank timer hero was
					// found, so only an alert is shown.
					KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot rank up"), new LocalizedString("Another dragon is already powering up!"));
				}
			}
		}
	}

	/// <summary>
	/// Created resources are synced before TierHero is sent, so the tier request runs only after
	/// that sync succeeds. The indicator is stopped and onSuccess runs only when the tier call
	/// itself succeeds.
	/// </summary>
	private static void SendHeroTierCall(GameObject requestingController, int heroType, int expectedTier, bool usePoints, ObserverCallback onSuccess = null)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);

		// Call sync created token resource call to avoid errors on server when crafted resources are synced at the same time as relics are equipped.
		ResourceUpdateController.Instance.SyncCreatedResources((data) =>
		{
			HeroManager.TierHero(heroType, expectedTier, usePoints,
			(purchaseData) =>
			{
				ActivityIndicatorController.StopActivityIndicator(requestingController);
				if (onSuccess != null)
				{
					onSuccess();
				}
			},
			KrakenUtility.GetDefaultFailureCallback(requestingController),
			useIndicatorSmall : true);
		},
		KrakenUtility.GetDefaultFailureCallback(requestingController), useIndicatorSmall : true);
	}

	/// <summary>
	/// Offers to finish the running tier timer for points. The tracker must have a model and the
	/// timer's hero must be owned; otherwise an alert is shown. The price is the tracker's current
	/// speedup cost, and continueCallback is passed to the success callback so a blocked action can
	/// resume.
	/// </summary>
	public static void HeroTierSpeedup(GameObject requestingController, HeroTierTimerTracker tracker, OperationContinueCallback continueCallback = null)
	{
		HeroTierTimer tierTimer = tracker.Model;
		UserHero userHero;
		if (tierTimer != null && HeroStore.Instance.userHeroes.TryGetValue(tierTimer.heroType, out userHero) && userHero != null)
		{
			// The display name comes from the hero's current rank definition, with a localized
			// fallback when that is null.
			string heroName = (userHero.HeroRank != null ? userHero.HeroRank.name : new LocalizedString("Unknown Dragon"));
			string description = string.Format(new LocalizedString("Finish ranking up {0} tier {1}"), heroName, tierTimer.expectedValue);						
			OperationContinueCallback buyCallback = () =>
			{
				ToastType[] toastTypes = { ToastType.HeroTieredUp };
				// HeroTieredUp toasts are blocked before the request, and the same array goes to
				// both the success and failure callbacks.
				BeginToastBlocks(toastTypes);
				HeroManager.BuyTierSpeedup(tierTimer.heroType, tierTimer.expectedValue,
				                           PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "hero_tier", toastTypes),
				                           OperationFailureRemoteCallback(requestingController, blockedToasts: toastTypes));
			};
			ConfirmPoints(requestingController, tracker.GetSpeedupCost(), new LocalizedString("Speed Up"), description, buyCallback);
		}
		else
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot speed up"), new LocalizedString("This dragon or rank up is missing!"));
		}
	}

	/// <summary>
	/// Pays for the tier timer with inventory tokens instead of points, passing the tracker's
	/// finish time with the item and amount. Nothing is sent once the tracker reaches
	/// STATE_CLEANED. Unlike the points path, this one starts the indicator itself.
	/// </summary>
	public static void HeroTierSpeedupToken(GameObject requestingController, HeroTierTimerTracker tracker, int itemId, int amount, OperationContinueCallback continueCallback = null)
	{
		if (tracker.State != TimerState.STATE_CLEANED)
		{
			ActivityIndicatorController.StartActivityIndicator(requestingController);
			ToastType[] toastTypes = { ToastType.HeroTieredUp };
			BeginToastBlocks(toastTypes);
			HeroManager.SpeedupTierUpWithTokens(tracker.Model.heroType, tracker.Model.expectedValue,
			                                    itemId, amount, tracker.FinishTime(),
			                                    PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "hero_tier", toastTypes),
			                                    OperationFailureRemoteCallback(requestingController, blockedToasts: toastTypes));
		}
	}

	/// <summary>
	/// Hatches a hero that the player holds but has not activated. Every refusal also calls
	/// onFailure with a null JObject and the message: directly through showAlertModal, or from the
	/// restart prompt's callback.
	/// </summary>
	public static void HeroHireStart(GameObject requestingController, int heroType, ObserverCallback onComplete = null, System.Action<JObject, string> onFailure = null)
	{
		if (ShowMissingHeroUnfoldingModel())
		{
			return;
		}

		// Local helper that shows the alert and forwards the message to onFailure, so callers
		// learn of each client-side refusal.
		System.Action<string, string> showAlertModal = (title, errorMessage) =>
		{
			KrakenScreenController.Instance.ShowAlertModal(title, errorMessage);
			if (onFailure != null)
			{
				onFailure(null, errorMessage);
			}
		};

		UserHero userHero;
		if (!HeroStore.Instance.userHeroes.TryGetValue(heroType, out userHero) || userHero == null)
		{
			showAlertModal(new LocalizedString("Cannot Hatch"), string.Format(new LocalizedString("You do not own this dragon ({0})"), heroType));
			return;
		}

		// Only a hero that is inactive with rank, tier and level all 0 can hatch; any nonzero
		// value means it has already hatched.
		if (userHero.active || userHero.heroRank != 0 || userHero.heroTier != 0 || userHero.level != 0)
		{
			showAlertModal(new LocalizedString("Cannot Hatch"), string.Format(new LocalizedString("This dragon ({0}) has already been hatched!"), heroType));
			return;
		}

		Dictionary<int, HeroRank> ranks;
		if (!TechTreeStore.Instance.techTree.heroRanks.TryGetValue(heroType, out ranks) || ranks == null)
		{
			Logging.LogError("HeroService: Unknown hero type {0}.", heroType);
			string message = string.Format(new LocalizedString("Could not find information about this dragon ({0}). Please restart the game!"), heroType);
			KrakenUtility.PromptToRestartGame(string.Format("hero_rank_missing_{0}", heroType), message, new LocalizedString("Cannot Hatch"), () => { if (onFailure != null) { onFailure(null, message); } });
			return;
		}

		HeroRank nextRank;
		// Hatching is priced by rank 1's shardsRequired. Example: holding 9 shards when 10 are
		// required shows the "Need 10 shards" alert.
		int desiredRank = 1;
		if (!ranks.TryGetValue(desiredRank, out nextRank) || nextRank == null)
		{
			Logging.LogError("HeroService: Unknown hero type {0} hero rank {1}.", heroType, desiredRank);
			string message = string.Format(new LocalizedString("Could not find rank information about this dragon ({0}). Please restart the game!"), heroType);
			KrakenUtility.PromptToRestartGame(string.Format("hero_rank_missing_{0}_{1}", heroType, desiredRank), message, new LocalizedString("Cannot Hatch"), () => { if (onFailure != null) { onFailure(null, message); } });
			return;
		}

		if (userHero.shards < nextRank.shardsRequired)
		{
			showAlertModal(new LocalizedString("Cannot Hatch"), string.Format(new LocalizedString("Need {0} shards to hatch this dragon"), nextRank.shardsRequired));
			return;
		}

		SendHeroHireCall(requestingController, heroType, onComplete, onFailure);
	}

	/// <summary>
	/// Sends the hatch request. The success path, built on the default success callback, plays the
	/// hatch sound and then runs onComplete; the failure path also receives onFailure.
	/// </summary>
	public static void SendHeroHireCall(GameObject requestingController, int heroType, ObserverCallback onComplete = null, System.Action<JObject, string> onFailure = null)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		HeroManager.HireHero(heroType, KrakenUtility.GetDefaultSuccessCallback<JObject>(requestingController, (data) => 
		{
			AudioController.Instance.PlayInterfaceHeroHireStarted();
			if (onComplete != null)
			{
				onComplete();
			}
		}), KrakenUtility.GetDefaultFailureCallback(requestingController, onFailure), true);
	}

	/// <summary>
	/// Rank-up counterpart of HeroTierStart. It checks the hero is owned and active, that
	/// expectedRank is exactly current rank plus one, that the rank definition exists, and that
	/// CanRankUp passes. It has no success callback parameter. While a progress timer runs, it
	/// offers the same speedup options as the tier flow, continuing with startRankUp.
	/// </summary>
	public static void HeroRankStart(GameObject requestingController, int heroType, int expectedRank)
	{
		HeroRank nextRank;

		if (ShowMissingHeroUnfoldingModel())
		{
			return;
		}

		UserHero userHero;
		if (!HeroStore.Instance.userHeroes.TryGetValue(heroType, out userHero) || userHero == null || !userHero.active)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot rank up"), string.Format(new LocalizedString("You do not own this dragon ({0})"), heroType));
			return;
		}

		// Example: a hero at rank 3 may request only rank 4.
		if (userHero.heroRank + 1 != expectedRank)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot rank up"), new LocalizedString("This rank is too advanced"));
			return;
		}

		Dictionary<int, HeroRank> ranks;
		if (!TechTreeStore.Instance.techTree.heroRanks.TryGetValue(heroType, out ranks) || ranks == null)
		{
			Logging.LogError("HeroService: Unknown hero type {0}.", heroType);
			KrakenUtility.PromptToRestartGame(string.Format("hero_rank_missing_{0}", heroType), string.Format(new LocalizedString("Could not find rank information about this dragon ({0}). Please restart the game!"), heroType));
			return;
		}

		if (!ranks.TryGetValue(expectedRank, out nextRank) || nextRank == null)
		{
			Logging.LogError("HeroService: Unknown hero type {0} hero rank {1}.", heroType, expectedRank);
			KrakenUtility.PromptToRestartGame(string.Format("hero_rank_missing_{0}_{1}", heroType, expectedRank), string.Format(new LocalizedString("Could not find rank information about this dragon ({0}). Please restart the game!"), heroType));
			return;
		}

		if (!userHero.CanRankUp())
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot rank up"), new LocalizedString("Not enough shards"));
			return;
		}

		// Reads the four resource costs from the next rank definition through HERO_PROGRESS_COST,
		// then runs the same confirmation chain as the tier flow.
		OperationContinueCallback startRankUp = () =>
		{
			// Check resource cost.
			// To check against the multiplier costs, they need to be queried through the attribute system.
			AttributeStore attributeStore = AttributeStore.Instance;
			float crystalCost = attributeStore.Query(AttributeType.HERO_PROGRESS_COST, nextRank.costRes1, AttributeContext.NONE,
			                                         AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
			float foodCost = attributeStore.Query(AttributeType.HERO_PROGRESS_COST, nextRank.costRes2, AttributeContext.NONE,
			                                      AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
			float ironCost = attributeStore.Query(AttributeType.HERO_PROGRESS_COST, nextRank.costRes3, AttributeContext.NONE,
			                                      AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
			float cellCost = attributeStore.Query(AttributeType.HERO_PROGRESS_COST, nextRank.costRes4, AttributeContext.NONE,
			                                      AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
			
			ConfirmResources(requestingController, crystalCost, foodCost, ironCost, cellCost, () =>
			{
				ConfirmPoints(requestingController, nextRank.costPoints, new LocalizedString("Buy"), string.Format(new LocalizedString("Complete {0} purchase?"), nextRank.name), () =>
				{
					SendHeroRankCall(requestingController, heroType, expectedRank, true);
				});
			});
		};
		
		// Same shared-timer rule as tier-up: any running tier or rank timer sends the player to
		// speedups instead.
		if (!HeroStore.Instance.IsProgressTimerRunning())
		{
			startRankUp();
		}
		else
		{
			// Check if the tier-up timer is running.
			int tierTimerHeroType = HeroStore.Instance.GetTierTimerHeroType();
			if (tierTimerHeroType > 0)
			{
				HeroTierTimerTracker tracker = (HeroTierTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.HERO_TIER, tierTimerHeroType);
				StoreService.SpeedupStoreLink(tracker, true, 
				                              () =>
				{
					TimerService.RequestHeroTierTimerHelp(requestingController, tracker);
				},
				                              () =>
				{
					InventoryService.HeroTierUpSpeedupLink(tracker);
				},
				                              () =>
				{
					HeroTierSpeedup(requestingController, tracker, startRankUp);
				});
			}
			else
			{
				// Check if the rank-up timer is running.
				int rankTimerHeroType = HeroStore.Instance.GetRankTimerHeroType();
				if (rankTimerHeroType > 0)
				{
					HeroRankTimerTracker tracker = (HeroRankTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.HERO_RANK, rankTimerHeroType);
					StoreService.SpeedupStoreLink(tracker, false, 
					                              () =>
					{
						TimerService.RequestHeroRankTimerHelp(requestingController, tracker);
					},
					                              () =>
					{
						HeroRankSpeedup(requestingController, tracker, startRankUp);
					},
					                              () =>
					{
						HeroRankSpeedup(requestingController, tracker, startRankUp);
					});
				}
				else
				{
					KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot rank up"), new LocalizedString("Another dragon is already powering up!"));
				}
			}
		}
	}

	/// <summary>
	/// Syncs created resources first, then sends RankHero with usePoints. A successful rank call
	/// only stops the indicator; no caller callback runs.
	/// </summary>
	private static void SendHeroRankCall(GameObject requestingController, int heroType, int expectedRank, bool usePoints)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		
		// Call sync created token resource call to avoid errors on server when crafted resources are synced at the same time as relics are equipped.
		ResourceUpdateController.Instance.SyncCreatedResources(
			(data) =>
			{
				HeroManager.RankHero(heroType, expectedRank, usePoints, 
				                     (rankData) =>
				{
					ActivityIndicatorController.StopActivityIndicator(requestingController);
				},
				                     KrakenUtility.GetDefaultFailureCallback(requestingController),
				                     useIndicatorSmall : true);
		}, KrakenUtility.GetDefaultFailureCallback(requestingController), useIndicatorSmall : true);
	}

	/// <summary>
	/// Points speedup for the running rank timer. It needs a model and an owned hero, charges the
	/// tracker's current speedup cost after confirmation, and passes continueCallback on so a
	/// blocked tier-up or rank-up can resume.
	/// </summary>
	public static void HeroRankSpeedup(GameObject requestingController, HeroRankTimerTracker tracker, OperationContinueCallback continueCallback = null)
	{
		HeroRankTimer rankTimer = tracker.Model;
		UserHero userHero = null;
		if (rankTimer != null && HeroStore.Instance.userHeroes.TryGetValue(rankTimer.heroType, out userHero) && userHero != null)
		{
			string heroName = (userHero.HeroRank != null ? userHero.HeroRank.name : new LocalizedString("Unknown Dragon"));
			string description = string.Format(new LocalizedString("Finish ranking up {0} rank {1}"), heroName, rankTimer.expectedValue);						
			// Unlike the tier speedup, no toasts are blocked here, and failures use the default
			// failure callback.
			OperationContinueCallback buyCallback = () =>
			{
				HeroManager.BuyRankSpeedup(rankTimer.heroType, rankTimer.expectedValue,
				                           PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "hero_rank"),
				                           KrakenUtility.GetDefaultFailureCallback(requestingController));
			};
			ConfirmPoints(requestingController, tracker.GetSpeedupCost(), new LocalizedString("Speed Up"), description, buyCallback);
		}
		else
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot speed up"), new LocalizedString("This dragon or rank up is missing!"));
		}
	}
}
