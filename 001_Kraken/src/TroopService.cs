/*
 * Handles the player actions for training and healing troops, and works out per-troop stats and
 * attribute values. Each public action first checks its unfolding step. If the step is missing, it
 * shows the locked modal and stops. Otherwise it works out costs from AttributeStore queries and
 * asks for resource or points confirmation through inherited helpers. Only then does the send path
 * sync created resources and call PurchaseManager. Speedups open toast blocks before their request
 * and pass the same toast types to both the success and failure callbacks. GetTroopStats picks a
 * stat row by the troop's unlocked level, and GetTroopAttribute layers general, per-troop and
 * ability bonuses on that row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class TroopService : AbstractPointsService 
{
	#region TRAINING
	/// <summary>
	/// Returns true when training is locked, after showing the locked modal, so callers just
	/// return. It checks with overrides respected, and the modal itself reads the config overrides
	/// to choose its wording.
	/// </summary>
	private static bool ShowMissingTrainingUnfoldingModel()
	{
		string key = UnfoldingStep.TRAINING;
		if (!UnfoldingService.IsUnfolded(key)) {
			UnfoldingService.ShowMissingUnfoldingModal(key, 1, new LocalizedString("Cannot Train!"), new LocalizedString("You'll need to rebuild the Training Pit to train troops."));
			return true;
		}
		return false;
	}

	/// <summary>
	/// Pass false to ignore config overrides and read only the tech tree and the player's stored
	/// level.
	/// </summary>
	public static bool TrainingUnfolded(bool respectOverrides = true)
	{
		return UnfoldingService.IsUnfolded(UnfoldingStep.TRAINING, 1, respectOverrides);
	}

	/// <summary>
	/// True only when the troop cap is strictly greater than the current troop count and the
	/// training cap is positive. For example, a cap of 100 with 100 troops returns false.
	/// </summary>
	public static bool TrainingAvailable()
	{
		return Singleton<AttributeStore>.Instance.Query(AttributeType.TROOP_CAP, 0, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null) > Singleton<TroopStore>.Instance.GetTroopCount() &&
			Singleton<AttributeStore>.Instance.Query(AttributeType.TRAINING_CAP, 0, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null) > 0;
	}

	public static void TrainingLink()
	{
		TrainingLink(true);
	}

	/// <summary>
	/// The flag is forwarded to the dialog, and the parameterless overload passes true.
	/// </summary>
	public static void TrainingLink(bool scrollToTrainingTroop)
	{
		if (ShowMissingTrainingUnfoldingModel()) {
			return;
		}
		KrakenScreenController.Instance.ShowDialog<TroopTrainingDialogController>(scrollToTrainingTroop);
	}

	/// <summary>
	/// Hides all open screens, then navigates to the first TRAIN building that has a positive
	/// target land id. The loop breaks after that one, so later buildings are never tried. If no
	/// building resolves to land, nothing is shown after the screens are hidden.
	/// </summary>
	public static void TrainingPitLink()
	{
		KrakenScreenController.Instance.HideAll();

		List<Building> buildings = Singleton<TechTreeStore>.Instance.BuildingsForBuildingType(global::Building.BuildingType.TRAIN);
		foreach (Building building in buildings) {
			int landId = LandService.GetTargetLandId(building);
			if (landId > 0) {
				// This runs after navigation, so the land controller can be looked up in the
				// loaded city layout. The null checks skip the click if the layout or land is not
				// there yet.
				SingletonBehaviour<NavigationController>.Instance.NavigateToCity(null, () => {
					if (SingletonBehaviour<CityLayoutController>.Instance != null && SingletonBehaviour<CityLayoutController>.Instance.GetLandController(landId) != null) {
						SingletonBehaviour<CityLayoutController>.Instance.OnLandClicked(landId);
						// Checks without overrides, so an override can allow the pit to be
						// selected while the dialog stays closed.
						if (TrainingUnfolded(false)) {
							KrakenScreenController.Instance.ShowDialog<TroopTrainingDialogController>();
						}
					}
				});
				break;
			}
		}
	}

	public static void TrainTroops(GameObject requestingController, Troop troop, int amount, ObserverCallback onComplete = null, Action<JObject, string> onFailure = null)
	{
		if (ShowMissingTrainingUnfoldingModel()) {
			return;
		}

		Resource food = Singleton<ResourceStore>.Instance.displayedResources[1];
		Resource lumber = Singleton<ResourceStore>.Instance.displayedResources[2];
		AttributeTarget target = Singleton<AttributeStore>.Instance.GetAttributeTarget(troop);
		// The base cost is the troop's per-unit resource times the amount, and it is then modified
		// by TRAINING_COST attributes for this troop id. The float result is truncated to int. For
		// example, res1 = 10 and amount = 5 give a base of 50 before modifiers.
		int costFood = (int) Singleton<AttributeStore>.Instance.QuerySingleIndexed(AttributeType.TRAINING_COST, troop.res1 * amount, AttributeContext.NONE, target, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troop.id);
		int costLumber = (int) Singleton<AttributeStore>.Instance.QuerySingleIndexed(AttributeType.TRAINING_COST, troop.res2 * amount, AttributeContext.NONE, target, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troop.id);

		// The order is sent only from the confirm callback, so declining the confirmation sends
		// nothing. Points are never used on this path.
		ConfirmResources(requestingController, costFood, costLumber, 0, 0, () => {
			SendTrainTroops(requestingController, troop, amount, false, onComplete, onFailure);
		});
	}

	/// <summary>
	/// Reads the troop and training caps at send time and passes them to the purchase along with
	/// the order. This means they reflect any attribute changes since the dialog opened.
	/// </summary>
	private static void SendTrainTroops(GameObject requestingController, Troop troop, int amount, bool usePoints, ObserverCallback onComplete = null, Action<JObject, string> onFailure = null)
	{
		ulong troopCap = (ulong) Singleton<AttributeStore>.Instance.Query(AttributeType.TROOP_CAP, 0, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
		ulong trainingCap = (ulong) Singleton<AttributeStore>.Instance.Query(AttributeType.TRAINING_CAP, 0, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);

		ActivityIndicatorController.StartActivityIndicator(requestingController);
		// Created resources are synced before the purchase, so the server sees current resource
		// totals. Both the sync and the purchase use failure handlers built from the same
		// controller and onFailure.
		SingletonBehaviour<ResourceUpdateController>.Instance.SyncCreatedResources(data => {
			PurchaseManager.BuyTroops(troop.id, amount, usePoints, troopCap, trainingCap, response => {
				// The indicator is stopped here only on success, and onComplete runs after it.
				ActivityIndicatorController.StopActivityIndicator(requestingController);
				if (onComplete != null) {
					onComplete();
				}
			}, KrakenUtility.GetDefaultFailureCallback(requestingController, onFailure));
		}, KrakenUtility.GetDefaultFailureCallback(requestingController, onFailure));
	}

	public static void TrainingSpeedup(GameObject requestingController, TrainingTimerTracker tracker)
	{
		// The first training entry with a positive amount is used only to build the confirmation
		// text. The purchase itself is not tied to that entry.
		TroopTraining training = null;
		foreach (TroopTraining troopTraining in Singleton<TroopStore>.Instance.troopTrainings.Values) {
			if (troopTraining.amount > 0) {
				training = troopTraining;
				break;
			}
		}

		if (training != null) {
			String description = String.Format(new LocalizedString("Finish training {0}"), training.ToString());
			// Deferred until the player confirms the points cost. The toast blocks are opened just
			// before the request, and the same array goes to both callbacks so they can be matched
			// on success or failure.
			OperationContinueCallback continueCallback = () => {
				ToastType[] toastTypes = { ToastType.TroopTrainingComplete };
				BeginToastBlocks(toastTypes);
				PointsManager.BuyTroopTrainingSpeedup(PointsOperationSuccessRemoteCallback(requestingController, () => {
					AudioController.Instance.PlayInterfaceSpeedupCompleted("troop_training");
				}, "troop_training", toastTypes), OperationFailureRemoteCallback(requestingController, null, toastTypes));
			};
			// The points cost comes from the timer tracker, not from the training entry found
			// above.
			ConfirmPoints(requestingController, tracker.GetSpeedupCost(), new LocalizedString("Speed Up"), description, continueCallback);
		} else {
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Empty Training Queue"), new LocalizedString("There aren't any troops training!"));
		}
	}

	public static void TrainingSpeedupToken(GameObject requestingController, TrainingTimerTracker tracker, int itemId, int amount, OperationContinueCallback continueCallback = null)
	{
		// A cleaned timer means there is nothing to speed up, so the method returns silently with
		// no alert.
		if (tracker.State == TimerState.STATE_CLEANED) {
			return;
		}

		// Reads only the first entry in dictionary order and ignores any entries after it.
		int count = 0;
		foreach (TroopTraining troopTraining in Singleton<TroopStore>.Instance.troopTrainings.Values) {
			count = troopTraining.amount;
			break;
		}

		if (count > 0) {
			ActivityIndicatorController.StartActivityIndicator(requestingController);
			ToastType[] toastTypes = { ToastType.TroopTrainingComplete };
			BeginToastBlocks(toastTypes);
			// The tracker's finish time goes with the item request. continueCallback runs through
			// the shared success wrapper with the troop_training tag.
			ItemManager.SpeedupTroopTraining(itemId, amount, tracker.FinishTime(), PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "troop_training", toastTypes), OperationFailureRemoteCallback(requestingController, null, toastTypes), false);
		} else {
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Empty Training Queue"), new LocalizedString("There aren't any troops training!"));
		}
	}
	#endregion

	#region HEALING
	/// <summary>
	/// Mirrors the training check: it returns true after showing the hospital-locked modal, so
	/// callers can bail out.
	/// </summary>
	private static bool ShowMissingHealingUnfoldingModel()
	{
		string key = UnfoldingStep.HEALING;
		if (!UnfoldingService.IsUnfolded(key)) {
			UnfoldingService.ShowMissingUnfoldingModal(key, 1, new LocalizedString("Cannot Heal!"), new LocalizedString("You'll need to rebuild the Hospital to heal troops."));
			return true;
		}
		return false;
	}

	public static bool HealingUnfolded(bool respectOverrides = true)
	{
		return UnfoldingService.IsUnfolded(UnfoldingStep.HEALING, 1, respectOverrides);
	}

	/// <summary>
	/// True if any city injured troop entry has a positive count. An empty dictionary gives false.
	/// </summary>
	public static bool HealingAvailable()
	{
		bool available = false;
		foreach (ulong amount in Singleton<TroopStore>.Instance.cityInjuredTroops.Values) {
			if (amount > 0) {
				available = true;
				break;
			}
		}
		return available;
	}

	/// <summary>
	/// Looks up the energy entry stored under key 2, and a missing entry means energy healing is
	/// unavailable.
	/// </summary>
	public static bool EnergyHealingAvailable()
	{
		Energy energy = Singleton<ResourceStore>.Instance.userEnergy.GetValueOrNull(2);
		if (energy == null) {
			return false;
		}
		int amount = energy.DisplayedAmount;

		bool available = false;
		foreach (KeyValuePair<int, ulong> kvp in Singleton<TroopStore>.Instance.cityInjuredTroops) {
			if (kvp.Value > 0) {
				Troop troop = Singleton<TechTreeStore>.Instance.techTree.troops[kvp.Key];
				TroopStats stats = GetTroopStats(troop);
				// Needs enough energy to cover at least one unit's attack stat. For example, 30
				// energy against an attack of 12 floors to 2 and passes, while an attack of 40
				// floors to 0 and fails.
				if (Mathf.Floor(amount / stats.attack) > 0) {
					available = true;
					break;
				}
			}
		}
		return available;
	}

	/// <summary>
	/// Opens the hospital dialog without the scroll argument, unlike the overload below.
	/// </summary>
	public static void HealingLink()
	{
		if (ShowMissingHealingUnfoldingModel()) {
			return;
		}
		KrakenScreenController.Instance.ShowDialog<TroopHospitalDialogController>();
	}

	public static void HealingLink(bool scrollToHealingTroop)
	{
		if (ShowMissingHealingUnfoldingModel()) {
			return;
		}
		KrakenScreenController.Instance.ShowDialog<TroopHospitalDialogController>(scrollToHealingTroop);
	}

	/// <summary>
	/// A given troop heals only that troop for the given amount. With a null troop, every entry in
	/// the city injured troops is copied into a new dictionary. The copy means the request holds
	/// the counts as read now.
	/// </summary>
	public static void HealTroops(GameObject requestingController, Troop troop = null, ulong amount = 0, bool useEnergy = false, ObserverCallback onComplete = null, Action<JObject, string> onFailure = null)
	{
		if (ShowMissingHealingUnfoldingModel()) {
			return;
		}

		Dictionary<int, ulong> troops = new Dictionary<int, ulong>();
		if (troop != null) {
			troops[troop.id] = amount;
		} else {
			foreach (KeyValuePair<int, ulong> kvp in Singleton<TroopStore>.Instance.cityInjuredTroops) {
				troops[kvp.Key] = kvp.Value;
			}
		}

		if (!useEnergy) {
			int costFood = 0;
			int costLumber = 0;

			// This reuses the troop parameter as the loop variable, so after the loop it no longer
			// holds the caller's troop.
			foreach (KeyValuePair<int, ulong> kvp in troops) {
				troop = Singleton<TechTreeStore>.Instance.techTree.troops[kvp.Key];
				AttributeTarget target = Singleton<AttributeStore>.Instance.GetAttributeTarget(troop);
				// The per-unit healing resource times the injured count is the base for the
				// HEALING_COST modifiers, and each troop's cost is added to the totals. For
				// example, healingRes1 = 4 with 10 injured gives a base of 40.
				costFood += (int) Singleton<AttributeStore>.Instance.QuerySingleIndexed(AttributeType.HEALING_COST, (uint) troop.healingRes1 * kvp.Value, AttributeContext.NONE, target, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troop.id);
				costLumber += (int) Singleton<AttributeStore>.Instance.QuerySingleIndexed(AttributeType.HEALING_COST, (uint) troop.healingRes2 * kvp.Value, AttributeContext.NONE, target, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troop.id);
			}

			ConfirmResources(requestingController, costFood, costLumber, 0, 0, () => {
				SendHealTroops(requestingController, troops, false, false, onComplete, onFailure);
			});
		} else {
			// Energy healing skips resource confirmation and sends straight away with useEnergy
			// set.
			SendHealTroops(requestingController, troops, false, true, onComplete, onFailure);
		}
	}

	/// <summary>
	/// Follows the same sync-then-purchase order as SendTrainTroops, but sends the whole troop
	/// dictionary in one request.
	/// </summary>
	private static void SendHealTroops(GameObject requestingController, Dictionary<int, ulong> troops, bool usePoints, bool useEnergy, ObserverCallback onComplete = null, Action<JObject, string> onFailure = null)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		SingletonBehaviour<ResourceUpdateController>.Instance.SyncCreatedResources(data => {
			PurchaseManager.HealTroops(troops, usePoints, useEnergy, response => {
				ActivityIndicatorController.StopActivityIndicator(requestingController);
				if (onComplete != null) {
					onComplete();
				}
			}, KrakenUtility.GetDefaultFailureCallback(requestingController, onFailure));
		}, KrakenUtility.GetDefaultFailureCallback(requestingController, onFailure));
	}

	public static void HealingSpeedup(GameObject requestingController, HealingTimerTracker tracker)
	{
		TroopHealing healing = null;
		// The first healing entry with a positive amount only supplies the description. If there
		// is none, the empty-hospital alert is shown.
		foreach (TroopHealing troopHealing in Singleton<TroopStore>.Instance.troopHealings.Values) {
			if (troopHealing.amount > 0) {
				healing = troopHealing;
				break;
			}
		}

		if (healing != null) {
			String description = String.Format(new LocalizedString("Finish healing {0}"), healing.ToString());
			// Toast blocks for healing completion are opened when the player confirms, before the
			// points purchase.
			OperationContinueCallback continueCallback = () => {
				ToastType[] toastTypes = { ToastType.TroopHealingComplete };
				BeginToastBlocks(toastTypes);
				PointsManager.BuyTroopHealingSpeedup(PointsOperationSuccessRemoteCallback(requestingController, () => {
					AudioController.Instance.PlayInterfaceSpeedupCompleted ("troop_healing");
				}, "troop_healing", toastTypes), OperationFailureRemoteCallback(requestingController, null, toastTypes));
			};
			ConfirmPoints(requestingController, tracker.GetSpeedupCost(), new LocalizedString("Speed Up"), description, continueCallback);
		} else {
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Empty Hospitals"), new LocalizedString("None of your troops are injured!"));
		}
	}

	public static void HealingSpeedupToken(GameObject requestingController, HealingTimerTracker tracker, int itemId, int amount, OperationContinueCallback continueCallback = null)
	{
		if (tracker.State == TimerState.STATE_CLEANED) {
			return;
		}

		// Sums every healing entry, so any positive amount lets the token speedup go ahead.
		ulong count = 0;
		foreach (TroopHealing troopHealing in Singleton<TroopStore>.Instance.troopHealings.Values) {
			count += troopHealing.amount;
		}
		
		if (count > 0) {
			ActivityIndicatorController.StartActivityIndicator(requestingController);
			ToastType[] toastTypes = { ToastType.TroopHealingComplete };
			BeginToastBlocks(toastTypes);
			// Sends the item use with the tracker's finish time. The indicator started above is
			// handed to the shared success and failure wrappers along with the controller.
			ItemManager.SpeedupTroopHealing(itemId, amount, tracker.FinishTime(), PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "troop_healing", toastTypes), OperationFailureRemoteCallback(requestingController, null, toastTypes), false);
		} else {
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Empty Hospitals"), new LocalizedString("None of your troops are injured!"));
		}
	}
	#endregion

	/// <summary>
	/// The unlocked level comes from LEVEL_UNLOCK attributes for this troop id and is floored at 1.
	/// A query result of 0 therefore reads stats[1] instead of stats[0].
	/// </summary>
	public static TroopStats GetTroopStats(Troop troop)
	{
		int level = (int) Singleton<AttributeStore>.Instance.QuerySingleIndexed(AttributeType.LEVEL_UNLOCK, 0, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troop.id);
		level = Mathf.Max(level, 1); // In case we back out an unlock somewhere, this shouldn't throw a nasty error
		return troop.stats[level];
	}

	/// <summary>
	/// The base value is the matching stat times amount. Attribute types other than attack,
	/// defence, load and march speed keep a base of 0.
	/// </summary>
	public static float GetTroopAttribute(Troop troop, AttributeType attribute, float amount, AttributeContext context = AttributeContext.NONE, List<int> heroTypes = null, IndexedAttributeTarget[] indexedTargets = null, int? biome = null)
	{
		AttributeTarget target = AttributeTarget.TROOPS;
		TroopStats stats = GetTroopStats(troop);
		float baseValue = 0;
		if (attribute == AttributeType.ATTACK) {
			baseValue = stats.attack;
		} else if (attribute == AttributeType.DEFENCE) {
			baseValue = stats.defence;
		} else if (attribute == AttributeType.LOAD) {
			baseValue = stats.load;
		} else if (attribute == AttributeType.MARCH_SPEED) {
			baseValue = stats.marchSpeed;
		}

		// Queried with a base of 1, so subtracting 1 leaves the bonus as a fraction. For example,
		// a result of 1.25 gives 0.25, which is then scaled by DATA_PERCENTAGE_BASE.
		// indexedTargets lets per-troop modifiers join this query.
		float bonus = Singleton<AttributeStore>.Instance.Query(attribute, 1, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, null, indexedTargets) - 1;
		// The ABILITY_POWER bonus for this troop, as a fraction. It scales both the bonus and the
		// affix ability values below.
		float baseAbilityBonus = Singleton<AttributeStore>.Instance.QuerySingleIndexed(AttributeType.ABILITY_POWER, 1, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troop.id) - 1;
		
		float abilityBonus = stats.GetAbility(attribute, context, AttributeModifier.BONUS, biome);
		float abilityBonusBonus = baseAbilityBonus * AttributeUtility.DATA_PERCENTAGE_BASE;
		float modAbility = AttributeUtility.ApplyBonus(abilityBonus, 0, abilityBonusBonus, 0, false);
		
		// The affix ability ends up as the flat term: it is scaled by ability power, multiplied by
		// amount, and passed as the flat argument to the final ApplyBonus.
		float affixAbility = stats.GetAbility(attribute, context, AttributeModifier.AFFIX, biome);
		float affixAbilityBonus = baseAbilityBonus * AttributeUtility.DATA_PERCENTAGE_BASE;
		float modAffixAbility = AttributeUtility.ApplyBonus(affixAbility, 0, affixAbilityBonus, 0, false);

		float baseAttribute = amount * baseValue;
		// The percentage applied to the base is the boosted ability bonus plus the scaled general
		// bonus.
		float totalBonusPercent = modAbility + bonus * AttributeUtility.DATA_PERCENTAGE_BASE;
		return AttributeUtility.ApplyBonus(baseAttribute, 0, totalBonusPercent, amount * modAffixAbility, false);
	}

	public static float GetTroopAttributeSingle(Troop troop, AttributeType attribute, float amount = 1, AttributeContext context = AttributeContext.NONE, List<int> heroTypes = null, int? biome = null)
	{
		// Wraps the troop id as a PER_TROOP indexed target, so the general bonus query in
		// GetTroopAttribute also counts modifiers aimed at this one troop.
		IndexedAttributeTarget[] indexedTargets = new IndexedAttributeTarget[] { new IndexedAttributeTarget() {
			target = AttributeTarget.PER_TROOP, index = troop.id
		} };
		return GetTroopAttribute(troop, attribute, amount, context, heroTypes, indexedTargets, biome);
	}
}
