/*
 * Routes the player's city-land actions: it opens building and combat dialogs, moves to the city
 * view and selects a land, and decides whether building or clearing is possible. It starts
 * construction, upgrade, destruction and exploration, and sorts lands and picks one for a
 * building. Each start action checks availability and whether another timer already holds the
 * slot. If both are fine, it asks the player to confirm the attribute-scaled resource cost. It
 * then syncs resources and calls CityManager. If the slot is busy, it opens the speedup store
 * instead, and paying points there re-runs the original action.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The unqualified ConfirmResources, ConfirmPoints, BeginToastBlocks, remote-callback builders and
/// assetStore used below are not declared in this class, so they come through
/// AbstractPointsService.
/// </summary>
public class LandService : AbstractPointsService
{
	public static void BuildingDetailLink(int landId)
	{
		// The dialog takes its arguments as an untyped object array, so their order and count are
		// the contract with the dialog: one land id here, while BuildingUpgradeLink adds a flag
		// and an optional building id.
		KrakenScreenController.Instance.ShowDialog< BuildingActionDialogController >(new object[]
		{
			landId
		});
	}
	
	public static void BuildingUpgradeLink(int landId, int? overrideBuildingId = null)
	{
		// The override id is added as a third element only when it has a value, so the dialog gets
		// two or three arguments and never a null third entry.
		if(overrideBuildingId.HasValue)
		{
			KrakenScreenController.Instance.ShowDialog< BuildingActionDialogController >(new object[]
			{
				landId,
				true,
				overrideBuildingId
			});
		}
		else
		{
			KrakenScreenController.Instance.ShowDialog< BuildingActionDialogController >(new object[]
			{
				landId,
				true
			});
		}
	}
	
	public static void LandPveAttackLink(Land land)
	{
		// The land itself must be non-null, because its landPve is read here and passed with the
		// LAND mode.
		KrakenScreenController.Instance.ShowDialog< PvePreviewDialogController >(new object[]
		{
			PvePreviewDialogController.Mode.LAND,
			land.landPve
		});
	}

	public static void BuildingPreviewLink(int buildingId, int buildingLevel)
	{
		// Opens a modal with an explicit id and level, so the details of any level can be shown
		// without a matching user building.
		KrakenScreenController.Instance.ShowModal< BuildingDetailsModalController >(new object[]
		{
			buildingId,
			buildingLevel
		});
	}

	public static void ConstructionLink()
	{
		// Prioritize navigating to/displaying any construction in progress
		int landId = LandStore.Instance.GetConstructionLandID();
		// Land ids of zero or below mean no land was found, so the constructable land is only
		// looked up when no construction is running.
		if(landId <= 0)
		{
			// Fallback to first available land for construction
			landId = LandStore.Instance.GetConstructableLandId();
		}
		if(landId > 0)
		{
			// Navigation runs first and the land is selected in its callback. If the layout or
			// that land's controller is still missing at that point, the selection is skipped
			// without any message.
			NavigationController.Instance.NavigateToCity(null, delegate()
			{
				// Data may not be loaded yet
				if (CityLayoutController.Instance != null
					&& CityLayoutController.Instance.GetLandController(landId) != null)
				{
					CityLayoutController.Instance.OnLandClicked(landId);
				}
			});
		}
	}
	
	public static void ConstructableLink()
	{
		int landId = LandStore.Instance.GetConstructableLandId();
		// Unlike ConstructionLink, the layout and land controller are checked before navigating,
		// so nothing happens at all, not even navigation, when the layout isn't loaded.
		if (landId > 0 && CityLayoutController.Instance != null
			&& CityLayoutController.Instance.GetLandController(landId) != null)
		{
			NavigationController.Instance.NavigateToCity(null, delegate()
			{
				CityLayoutController.Instance.OnLandClicked(landId);
			});
		}
	}
	
	public static bool CityCombatAvailable()
	{
		// The result doesn't depend on any state; it is always true.
		return true;
	}
	
	public static bool ConstructionAvailable()
	{
		return LandStore.Instance.ConstructionAvailable();
	}
	
	public static bool ConstructionAvailableByLand(int landId)
	{
		List<Building> constructableBuildings = TechTreeStore.Instance.ConstructableBuildingsForLand(landId);
		// Stops at the first building whose constructability is available. An empty list, or one
		// with no available building, gives false.
		foreach (Building building in constructableBuildings)
		{
			BuildingConstructability constructability = building.GetConstructability(landId);
			if (constructability.available)
			{
				return true;
			}
		}

		return false;
	}

	public static bool ConstructionDisplayedByLand(int landId)
	{
		// Only enforced lands are filtered, using the same test as ConstructionAvailableByLand;
		// every other land counts as displayed even when nothing can be built on it.
		if (TechTreeStore.Instance.isEnforcedLand(landId))
		{
			List<Building> constructableBuildings = TechTreeStore.Instance.ConstructableBuildingsForLand(landId);
			foreach (Building building in constructableBuildings)
			{
				BuildingConstructability constructability = building.GetConstructability(landId);
				if (constructability.available)
				{
					return true;
				}
			}
			return false;
		}
		return true;
	}
	
	public static void ConstructionStart(GameObject requestingController, int landId, int buildingId)
	{
		// Deferred so it can run either at once or after a points speedup clears the running
		// construction. Costs are read when it runs, not when it is created.
		OperationContinueCallback startConstruction = delegate()
		{
			// New buildings always start at level 1, so the level-1 stats supply the cost. Each of
			// the four resources is scaled by the CONSTRUCTION_COST attribute before the player
			// confirms it.
			BuildingStats buildingStats = TechTreeStore.Instance.techTree.buildings[buildingId].stats[1];
			AttributeStore attributes = AttributeStore.Instance;
			float res1 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.costRes1);
			float res2 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.costRes2);
			float res3 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.costRes3);
			float res4 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.costRes4);

			ConfirmResources (requestingController, res1, res2, res3, res4, delegate () {

				SendBuildCall (requestingController, landId, buildingId, true);

			}, null);

		};

		BuildingConstructability constructability = BuildingConstructability.Get(landId, buildingId);
		int constructionLandId = LandStore.Instance.GetConstructionLandID ();
		// There are three outcomes. If the building is available and no land is under
		// construction, it starts now. If it is unavailable, an alert with the building's level-1
		// sprite is shown. If it is available but another land is building, the speedup store
		// opens for that land's timer.
		if(constructability.available && constructionLandId <= 0)
		{
			startConstruction();
		}
		else if(!constructability.available)
		{
			KrakenScreenController.Instance.ShowAlertModalAsync(new LocalizedString("Can't Construct"), new LocalizedString("Missing requirements"), (caller, OnIconUpdate) => assetStore.GetCityBuildingSpriteAsync(caller, buildingId, 1, OnIconUpdate));
		}
		else
		{		
			// Only let one building be under construction at a time
			ConstructionTimerTracker tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, constructionLandId);
			// The store gets three choices: ask for help, use inventory speedup items, or pay
			// points. Only the points choice passes startConstruction on, so the new build begins
			// once the paid speedup succeeds.
			StoreService.SpeedupStoreLink(tracker, true, 
				() => { TimerService.RequestConstructionTimerHelp(requestingController, tracker); },
				() => { InventoryService.ConstructionSpeedupLink(tracker); },
				() => { ConstructionSpeedup(requestingController, tracker, startConstruction); },
				null
			);
		}
	}
	
	private static void SendBuildCall(GameObject requestingController, int landId, int buildingId, bool usePoints)
	{
		// The indicator started here is stopped only in the inner success callback; on either
		// failure, the default failure callback built for the same controller takes over.
		ActivityIndicatorController.StartActivityIndicator(requestingController);

		// Wrap this asynchronous call to make sure that there are enough resources to cover the construction cost.
		ResourceUpdateController.Instance.SyncCreatedResources(delegate(JObject data)
		{
			// Runs only after SyncCreatedResources succeeds, so the server sees the up-to-date
			// resources before the cost is charged. Level 1 marks a new building.
			CityManager.StartBuildingConstruction(landId, buildingId, 1, usePoints, delegate(JObject purchaseData)
			{
				VillageController.Instance.AssignBuilder(landId);

				// Hide the modal before showing the construction popup, which will animate resources visually
				KrakenScreenController.Instance.HideDialogs();
				// The dialogs are already hidden when the land is reselected, so the construction
				// view isn't covered. OnLandClicked gets false as its second argument here.
				CityLayoutController.Instance.OnLandClicked(landId, false);

				ActivityIndicatorController.StopActivityIndicator(requestingController);
				AudioController.Instance.PlayInterfaceCityConstructionStarted ();
				
			}, KrakenUtility.GetDefaultFailureCallback(requestingController));
		}, KrakenUtility.GetDefaultFailureCallback(requestingController));
	}
	
	public static void ConstructionUpgrade(GameObject requestingController, int landId, JALMELIO.Observation.ObserverCallback onComplete = null)
	{
		UserBuilding userBuilding = LandStore.Instance.lands[landId].userBuilding;
		// The target is always one level above the current one; for example, a building at level 3
		// reads stats[4] and asks the server for level 4.
		int nextLevel = userBuilding.level + 1;

		OperationContinueCallback startUpgrade = delegate()
		{
			// The tech-tree building entry is keyed by the user building's levelRegenUnitId, and
			// the cost comes from the stats of the next level.
			BuildingStats buildingStats = TechTreeStore.Instance.techTree.buildings[userBuilding.levelRegenUnitId].stats[nextLevel];
			AttributeStore attributes = AttributeStore.Instance;
			float res1 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.costRes1);
			float res2 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.costRes2);
			float res3 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.costRes3);
			float res4 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.costRes4);

			ConfirmResources(requestingController, res1, res2, res3, res4, delegate()
			{
				SendUpgradeCall(requestingController, landId, userBuilding.levelRegenUnitId, nextLevel, true, onComplete);

			}, null);
		};

		// Availability is checked for the next level, while the alert below shows the sprite of
		// the current level.
		BuildingConstructability constructability = BuildingConstructability.Get(landId, userBuilding.levelRegenUnitId, nextLevel);
		int constructionLandId = LandStore.Instance.GetConstructionLandID ();
		if(constructability.available && constructionLandId <= 0)
		{
			startUpgrade();
		}
		else if(!constructability.available)
		{	
			KrakenScreenController.Instance.ShowAlertModalAsync(new LocalizedString("Can't Upgrade"), new LocalizedString("Missing requirements"), (caller, OnIconUpdate) => assetStore.GetCityBuildingSpriteAsync(caller, userBuilding.levelRegenUnitId, userBuilding.level, OnIconUpdate));
		}
		else
		{
			ConstructionTimerTracker tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, constructionLandId);
			// Same speedup-store routing as ConstructionStart; the points choice re-runs
			// startUpgrade after the running construction is finished.
			StoreService.SpeedupStoreLink(tracker, true, 
				() => { TimerService.RequestConstructionTimerHelp(requestingController, tracker); },
				() => { InventoryService.ConstructionSpeedupLink(tracker); },
				() => { ConstructionSpeedup(requestingController, tracker, startUpgrade); },
				null
			);
		}
	}

	private static void SendUpgradeCall(GameObject requestingController, int landId, int buildingId, int level, bool usePoints, JALMELIO.Observation.ObserverCallback onComplete)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		
		// Wrap this asynchronous call to make sure that there are enough resources to cover the construction cost.
		ResourceUpdateController.Instance.SyncCreatedResources(delegate(JObject data)
		{
			// Upgrades use the same server call as new construction, with the target level in
			// place of 1.
			CityManager.StartBuildingConstruction(landId, buildingId, level, usePoints, delegate(JObject upgradeData)
			{
				AudioController.Instance.PlayInterfaceCityUpgrade ();

				VillageController.Instance.AssignBuilder(landId);

				ActivityIndicatorController.StopActivityIndicator(requestingController);
				// onComplete is optional and runs only after the server success, after the builder
				// is assigned and the indicator is stopped.
				if(onComplete != null)
				{
					onComplete();
				}
				
			}, KrakenUtility.GetDefaultFailureCallback(requestingController));
		}, KrakenUtility.GetDefaultFailureCallback(requestingController));
	}
	
	public static void DestructionStart(GameObject requestingController, int landId, JALMELIO.Observation.ObserverCallback onComplete = null)
	{
		UserBuilding userBuilding = LandStore.Instance.lands[landId].userBuilding;

		OperationContinueCallback startDestruction = delegate()
		{
			BuildingStats buildingStats = null;
			// TryGetValue guards against a current level that the tech tree has no stats for.
			// Without those stats there is no destroy cost to show, so the action stops there.
			if(TechTreeStore.Instance.techTree.buildings[userBuilding.levelRegenUnitId].stats.TryGetValue(userBuilding.level, out buildingStats))
			{
				AttributeStore attributes = AttributeStore.Instance;
				// Destruction charges the destroyCost fields, which are still scaled by the
				// CONSTRUCTION_COST attribute.
				float res1 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.destroyCostRes1);
				float res2 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.destroyCostRes2);
				float res3 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.destroyCostRes3);
				float res4 = attributes.Query(AttributeType.CONSTRUCTION_COST, buildingStats.destroyCostRes4);

				ConfirmResources(requestingController, res1, res2, res3, res4, delegate()
				{
					SendDestroyBuildingCall(requestingController, landId, userBuilding.levelRegenUnitId, true, onComplete);
				}, null);
			}
			else
			{
				// The key is built from the building id and level; for example, building 12 at
				// level 3 gives "building_missing_12_3". The player is then asked to restart.
				KrakenUtility.PromptToRestartGame(string.Format("building_missing_{0}_{1}", userBuilding.levelRegenUnitId, userBuilding.level), new LocalizedString("Current building level data does not exist.  Please restart the game!"), new LocalizedString("Cannot Destroy"));
			}
		};

		// Destructability is judged by land alone. The shared construction slot is still checked,
		// so destruction also waits behind a running construction.
		BuildingDestructability destructability = BuildingDestructability.Get(landId);
		int constructionLandId = LandStore.Instance.GetConstructionLandID ();
		if(destructability.available && constructionLandId <= 0)
		{
			startDestruction();
		}
		else if(!destructability.available)
		{	
			KrakenScreenController.Instance.ShowAlertModalAsync(new LocalizedString("Can't Destroy"), new LocalizedString("Missing requirements"), (caller, OnIconUpdate) => assetStore.GetCityBuildingSpriteAsync(caller, userBuilding.levelRegenUnitId, userBuilding.level, OnIconUpdate));
		}
		else
		{
			ConstructionTimerTracker tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, constructionLandId);
			StoreService.SpeedupStoreLink(tracker, true, 
				() => { TimerService.RequestConstructionTimerHelp(requestingController, tracker); }, 
				() => { InventoryService.ConstructionSpeedupLink(tracker); },
				() => { ConstructionSpeedup(requestingController, tracker, startDestruction); },
				null);
		}
	}

	private static void SendDestroyBuildingCall(GameObject requestingController, int landId, int buildingId, bool usePoints, JALMELIO.Observation.ObserverCallback onComplete)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		
		// Wrap this asynchronous call to make sure that there are enough resources to cover the construction cost.
		ResourceUpdateController.Instance.SyncCreatedResources(delegate(JObject data)
		{
			// Destruction is sent as a construction to level 0 through the same server call used
			// for building and upgrading.
			CityManager.StartBuildingConstruction(landId, buildingId, 0, usePoints, delegate(JObject destroyData)
			{
				VillageController.Instance.AssignBuilder(landId);

				ActivityIndicatorController.StopActivityIndicator(requestingController);
				if(onComplete != null)
				{
					onComplete();
				}
				
			}, KrakenUtility.GetDefaultFailureCallback(requestingController));
		}, KrakenUtility.GetDefaultFailureCallback(requestingController));
		
	}
	
	public static void ConstructionSpeedup(GameObject requestingController, ConstructionTimerTracker tracker, OperationContinueCallback continueCallback = null)
	{
		// A tracker that is already cleaned is ignored: no confirmation, no call, and
		// continueCallback never runs.
		if(tracker.State != TimerState.STATE_CLEANED)
		{
			int landId = tracker.ID;
			string message = string.Format(new LocalizedString("Finish construction at land {0}"), landId);
			// The server call is deferred until the player confirms the points cost shown by
			// ConfirmPoints, which uses the tracker's current speedup cost.
			OperationContinueCallback callManager = delegate()
			{
				ActivityIndicatorController.StartActivityIndicator(requestingController);
				ToastType[] toastTypes = new ToastType[] { ToastType.ConstructionComplete };
				// Toasts of the ConstructionComplete type are blocked before the request. The same
				// array goes to both the success and failure callbacks.
				BeginToastBlocks(toastTypes);
				// continueCallback is passed into the success callback. This is how
				// ConstructionStart, ConstructionUpgrade and DestructionStart continue their own
				// action after a paid speedup.
				CityManager.SpeedupBuildingConstruction(landId, PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "construction", toastTypes), OperationFailureRemoteCallback(requestingController, null, toastTypes));
			};
			ConfirmPoints(requestingController, tracker.GetSpeedupCost(), new LocalizedString("Speed Up"), message, callManager);
		}
	}
	
	public static void ConstructionSpeedupToken(GameObject requestingController, ConstructionTimerTracker tracker, int itemId, int amount, OperationContinueCallback continueCallback = null)
	{
		if(tracker.State != TimerState.STATE_CLEANED)
		{
			ActivityIndicatorController.StartActivityIndicator(requestingController);
			ToastType[] toastTypes = new ToastType[] { ToastType.ConstructionComplete };
			BeginToastBlocks(toastTypes);
			// The token variant skips any confirmation. It sends the item id, the amount and the
			// tracker's finish time, with false as the last argument.
			CityManager.SpeedupBuildingConstructionToken(tracker.ID, itemId, amount, tracker.FinishTime(), PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "construction", toastTypes), OperationFailureRemoteCallback(requestingController, null, toastTypes), false);
		}
	}

	public static bool GetExploreCosts(int landId, out long costRes1, out long costRes2, out long costRes3, out long costRes4, out long costPoints, out long costTime)
	{
		// The method returns true when every resource and points cost is zero. The time cost is
		// returned but plays no part in that result.
		bool zeroCosts = true;
		costRes1 = 0;
		costRes2 = 0;
		costRes3 = 0;
		costRes4 = 0;
		costPoints = 0;
		costTime = 0;
		// A land with no tech-tree details keeps all outputs at zero, so the method returns true.
		LandDetail landDetails = TechTreeStore.Instance.techTree.landDetails.GetValueOrNull (landId);
		if (landDetails != null) 
		{
			// Each value is scaled by its attribute and then cast to long, which drops the
			// fraction; for example, a scaled 150.9 becomes 150.
			costRes1 = (long)AttributeStore.Instance.Query(AttributeType.EXPLORING_COST, landDetails.costRes1);
			costRes2 = (long)AttributeStore.Instance.Query(AttributeType.EXPLORING_COST, landDetails.costRes2);
			costRes3 = (long)AttributeStore.Instance.Query(AttributeType.EXPLORING_COST, landDetails.costRes3);
			costRes4 = (long)AttributeStore.Instance.Query(AttributeType.EXPLORING_COST, landDetails.costRes4);
			costPoints = (long)AttributeStore.Instance.Query(AttributeType.EXPLORING_COST, landDetails.costPoints);
			costTime = (long)AttributeStore.Instance.Query (AttributeType.EXPLORING_TIMER, landDetails.costTime);
			zeroCosts = (costRes1 == 0) && (costRes2 == 0) && (costRes3 == 0) && (costRes4 == 0) && (costPoints == 0);
		}
		return (zeroCosts);
	}

	public static bool GetExploreCosts(int land_id, out int costRes1, out int costRes2, out int costRes3, out int costRes4, out int costPoints, out int costTime)
	{
		long _costRes1, _costRes2, _costRes3, _costRes4, _costPoints, _costTime;
		// Calls the long overload and narrows each value with an explicit int cast; the zero-cost
		// result is passed through unchanged.
		var rc = GetExploreCosts(land_id, out _costRes1, out _costRes2, out _costRes3, out _costRes4, out _costPoints, out _costTime);
		costRes1 = (int)_costRes1;
		costRes2 = (int)_costRes2;
		costRes3 = (int)_costRes3;
		costRes4 = (int)_costRes4;
		costPoints = (int)_costPoints;
		costTime = (int)_costTime;
		return rc;
	}

	public static void ExplorationLink()
	{
		// Prioritize navigating to/displaying any exploration in progress
		int landId = LandStore.Instance.GetExplorationLandID();
		// A running exploration takes priority. Otherwise the first explorable land is used, and
		// if there is neither, nothing happens.
		if(landId > 0)
		{
			NavigationController.Instance.NavigateToCity(null, delegate()
			{
				CityLayoutController.Instance.OnLandClicked(landId);
			});
		}
		else
		{
			// Fallback to first available land for exploration
			landId = LandStore.Instance.GetExplorableLandId();
			if (landId > 0)
			{
				NavigationController.Instance.NavigateToCity(null, delegate() 
				{ 
					CityLayoutController.Instance.OnLandClicked(landId); 
				});
			}
		}
	}

	public static bool ExplorationAvailable()
	{
		int landId = LandStore.Instance.GetExplorableLandId();
		// Availability depends only on there being an explorable land id, not on free slots or
		// costs.
		return landId > 0;
	}
	
	public static void ExplorationStart(GameObject requestingController, int landId)
	{
		long exploreCostRes1, exploreCostRes2, exploreCostRes3, exploreCostRes4, _exploreCostPoints, _exploreCostTime;
		LandService.GetExploreCosts (landId, out exploreCostRes1, out exploreCostRes2,
			out exploreCostRes3, out exploreCostRes4, out _exploreCostPoints, out _exploreCostTime);
		// Lands without tech-tree details can't be explored, so an alert is shown and no
		// confirmation or call follows.
		if (!TechTreeStore.Instance.techTree.landDetails.ContainsKey (landId)) {
			KrakenScreenController.Instance.ShowAlertModal (
				new LocalizedString ("Can't clear corpses!"),
				new LocalizedString ("No further lands can be cleared"),
				null, null, null);
			return;
		}
		AttributeStore attributes = AttributeStore.Instance;
		OperationContinueCallback startExploration = delegate()
		{
			// Uses the long costs computed above, which are already scaled by EXPLORING_COST; the
			// points and time costs are not passed to ConfirmResources.
			ConfirmResources(requestingController, exploreCostRes1, exploreCostRes2, exploreCostRes3, exploreCostRes4, delegate()
			{
				SendBuyLandCall (requestingController, landId, true);
			}, null);
		};

		// When every exploration slot from the config is in use, the player is sent to speed up
		// the running exploration instead of starting a new one.
		if(LandStore.Instance.explorationCount >= KrakenConfig.Instance.explorationSlots)
		{
			// Only let one piece of land be explored at a time
			int explorationLandId = LandStore.Instance.GetExplorationLandID ();
			// Slots are full but no exploring land id was found, so no tracker can be offered and
			// a plain alert is shown.
			if (explorationLandId > 0) {
				ExplorationTimerTracker tracker = (ExplorationTimerTracker)TimerTrackingController.Instance.GetTracker (TimerType.EXPLORATION, explorationLandId);
				StoreService.SpeedupStoreLink (tracker, true, 
					() => {
					TimerService.RequestExplorationTimerHelp (requestingController, tracker);
				}, 
					() => { InventoryService.ExplorationSpeedupLink (tracker);
				}, 
					() => {
					ExplorationSpeedup (requestingController, tracker, startExploration);
				}, 
					null);
			} else {
				KrakenScreenController.Instance.ShowAlertModal (
					new LocalizedString ("Can't clear corpses!"),
					new LocalizedString ("You are already clearing a piece of land"),
					null, null, null);
			}
		}
		else
		{
			startExploration();
		}
	}
		
	private static void SendBuyLandCall(GameObject requestingController, int landId, bool usePoints)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);

		// Wrap this asynchronous call to make sure that there are enough resources to cover the construction cost.
		ResourceUpdateController.Instance.SyncCreatedResources(delegate(JObject data)
		{
			// Runs after the resource sync succeeds. On success it only stops the indicator and
			// plays the sound; any failure goes to the default failure callback.
			CityManager.StartLandExploration(landId, usePoints, delegate(JObject successData)
			{
				ActivityIndicatorController.StopActivityIndicator(requestingController);
				AudioController.Instance.PlayInterfaceCityExplore();

			}, KrakenUtility.GetDefaultFailureCallback(requestingController));
		}, KrakenUtility.GetDefaultFailureCallback(requestingController));
	}

	public static void ExplorationSpeedup(GameObject requestingController, ExplorationTimerTracker tracker, OperationContinueCallback continueCallback = null)
	{
		// The message names the land by LandStore's formatted exploration id, while the server
		// request uses tracker.ID.
		string message = string.Format(new LocalizedString("Finish clearing land {0}"), LandStore.Instance.GetFormattedExplorationLandID ());
		OperationContinueCallback callManager = delegate()
		{
			ToastType[] toastTypes = new ToastType[] { ToastType.ExploreComplete };
			BeginToastBlocks(toastTypes);
			// The result is wired like a construction speedup: ExploreComplete toasts are blocked,
			// and continueCallback runs through the success callback, which lets ExplorationStart
			// retry after paying.
			CityManager.SpeedupLandExploration(tracker.ID, PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "exploration", toastTypes), OperationFailureRemoteCallback(requestingController, null, toastTypes));
		};
		ConfirmPoints(requestingController, tracker.GetSpeedupCost(), new LocalizedString("Speed Up"), message, callManager);
	}
		
	public static void ExplorationSpeedupToken(GameObject requestingController, ExplorationTimerTracker tracker, int itemId, int amount, OperationContinueCallback continueCallback = null)
	{
		// Cleaned trackers are ignored. Otherwise the item id, amount and finish time are sent
		// without any confirmation step.
		if(tracker.State != TimerState.STATE_CLEANED)
		{
			ActivityIndicatorController.StartActivityIndicator(requestingController);
			ToastType[] toastTypes = new ToastType[] { ToastType.ExploreComplete };
			BeginToastBlocks(toastTypes);
			CityManager.SpeedupLandExplorationToken(tracker.ID, itemId, amount, tracker.FinishTime(), PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "exploration", toastTypes), OperationFailureRemoteCallback(requestingController, null, toastTypes), false);
		}
	}
	
	public static void ExplorationRewardCollect(GameObject requestingController, int landId, OperationContinueCallback successCallback = null)
	{
		UserLandState userLandState;
		// Drops are collected only from a land whose user state exists and is COLLECTABLE. In any
		// other case nothing is sent and successCallback is never called.
		if(LandStore.Instance.userLandStates.TryGetValue(landId, out userLandState) && userLandState.state == LandState.COLLECTABLE)
		{
			ActivityIndicatorController.StartActivityIndicator(requestingController);
			
			CityManager.CollectLandDrops(landId, OperationSuccessRemoteCallback(requestingController, successCallback), KrakenUtility.GetDefaultFailureCallback(requestingController));
		}
	}

	public static int LandStateComparison(CityLayoutLandController x, CityLayoutLandController y)
	{
		// AVAILABLE lands always sort first. Within one state, higher land ids come first; for
		// example, lands 9 and 5 in the same state sort as 9, then 5. Other differing states sort
		// by descending enum value.
		if (x.State == y.State) {
			return y.landId.CompareTo (x.landId); // Sort in reverse of purchase order
		} else if (x.State == CityLayoutLandController.OwnedState.AVAILABLE) {
			return -1;
		} else if (y.State == CityLayoutLandController.OwnedState.AVAILABLE) {
			return 1;
		} else {
			return y.State.CompareTo(x.State);
		}
	}

	public static int LandStateComparisonReversedStateOrder(CityLayoutLandController x, CityLayoutLandController y)
	{
		// Identical to LandStateComparison except that differing non-AVAILABLE states sort by
		// ascending enum value.
		if (x.State == y.State) {
			return y.landId.CompareTo (x.landId); // Sort in reverse of purchase order
		} else if (x.State == CityLayoutLandController.OwnedState.AVAILABLE) {
			return -1;
		} else if (y.State == CityLayoutLandController.OwnedState.AVAILABLE) {
			return 1;
		} else {
			return x.State.CompareTo(y.State);
		}
	}

	/// <summary>
	/// Reads LandStore's live map each time, so the lookups below always see the current building
	/// placement.
	/// </summary>
	private static Dictionary<int, List<UserBuildingLocation>> buildingTypeLocation { get { return LandStore.Instance.BuildingOnLand; } }

	public static int GetTargetLandId(Building currentBuilding, bool canTargetExisting = true, bool includeUnclaimedLand = false)
	{
		// Stays -1 when no land qualifies, which tells callers there is no target.
		int targetLandId = -1;
		int candidateLandId = -1;
		Land targetLand;
		// If an existing building of this type exists, then prefer it and upgrade it first
		if (canTargetExisting && buildingTypeLocation.ContainsKey(currentBuilding.id))
		{
			// Only return the highest level building of its type since we aren't properly handling multiple town centers
			return buildingTypeLocation[currentBuilding.id].Aggregate((b1, b2) => b1.Level > b2.Level ? b1 : b2).landId;
		}
		// No existing building, so check for any pre-selected building locations or continue an existing construction with this building on the land
		if(LandStore.Instance.GetConstructionLand(out targetLand, out candidateLandId)
			&& targetLand.construction.Building.id == currentBuilding.id)
		{
			// A construction already running for this same building takes priority over any fixed
			// location or free land.
			targetLandId= candidateLandId;
		}
		else if(currentBuilding.HasSpecificBuildLocation(out candidateLandId))
		{
			int firstMatchingLandId = -1;
			// If this building can only appear on a set location that resprouts after destruction, then wait until that
			// specific location resprouts and return it
			if(LandStore.Instance.TryGetLandId(out firstMatchingLandId, x => (x.State == CityLayoutLandController.OwnedState.AVAILABLE || x.State == CityLayoutLandController.OwnedState.UNEXPLORED) && x.landId == candidateLandId || (x.State == CityLayoutLandController.OwnedState.CONSTRUCTED && x.currentBuildingLevel.HasValue && x.currentBuildingLevel.Value == 0 && x.landId == candidateLandId), LandStateComparison))
			{
				// The candidate must match one of those states; otherwise targetLandId stays -1
				// and no other land is tried.
				targetLandId = firstMatchingLandId;
			}
			else
			{
				// If the specific location has been claimed by a different building, then return no land condition
			}
		}
		// Lastly, if no target was found so far, and nothing could respawn, then default to any park or wilderness land
		else if (LandStore.Instance.TryGetLandId(out candidateLandId, x => (x.State == CityLayoutLandController.OwnedState.AVAILABLE 
			|| x.State == CityLayoutLandController.OwnedState.COLLECTABLE || x.State == CityLayoutLandController.OwnedState.PVE_YES_HIDEOUT 
			|| x.State == CityLayoutLandController.OwnedState.PVE_NO_HIDEOUT || x.State == CityLayoutLandController.OwnedState.PVE_DYING 
			|| x.State == CityLayoutLandController.OwnedState.PVE_FIGHTING || x.State == CityLayoutLandController.OwnedState.PVE_WON 
			|| x.State == CityLayoutLandController.OwnedState.UNEXPLORED || x.State == CityLayoutLandController.OwnedState.EXPLORING) 
			&& TechTreeStore.Instance.ConstructableBuildingsForLand (x.landId).Contains(currentBuilding), LandStateComparison))
		{
			targetLandId = candidateLandId;
		}
		return targetLandId;
	}
}
