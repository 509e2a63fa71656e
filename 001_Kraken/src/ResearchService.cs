/*
 * Sends the player into the research screens, and starts or speeds up research. Each entry point
 * that acts first checks the research unfolding step and shows the locked modal if that step is
 * missing. Starting a research looks up the requirement and its level in the tech tree. It then
 * has the player confirm the attribute-adjusted costs, syncs resources and sends the server
 * purchase. When a research is already running, the player is sent to the speedup store instead,
 * and its purchase choice carries the start on as its continuation. Speedups spend points or items
 * and block the research-complete toast while the request runs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class ResearchService : AbstractPointsService
{
	/// <summary>
	/// Returns true only after it has shown the locked modal, so callers stop at once; false means
	/// the research step is unfolded and the caller may go on.
	/// </summary>
	private static bool ShowMissingResearchUnfoldingModel()
	{
		string step = UnfoldingStep.RESEARCH;
		if (!UnfoldingService.IsUnfolded(step))
		{
			UnfoldingService.ShowMissingUnfoldingModal(
				step, 
				1, 
				/*Cannot Research!*/new LocalizedString("Cannot Research!"),
				/*You'll need to rebuild the University to perform research.*/new LocalizedString("You'll need to rebuild the University to perform research."));
			return true;
		}
		return false;
	}
	
	public static void ResearchLink()
	{
		if (ShowMissingResearchUnfoldingModel())
		{
			return;
		}
		KrakenScreenController.Instance.ShowDialog<ResearchMenuController>();
	}
	
	/// <summary>
	/// Opens the research menu and, when a target is given, stacks the tree dialog for the target's
	/// category on top with the target passed in; a null target behaves like the overload with no
	/// parameters.
	/// </summary>
	public static void ResearchLink(Requirement target)
	{
		if (ShowMissingResearchUnfoldingModel())
		{
			return;
		}
		KrakenScreenController.Instance.ShowDialog<ResearchMenuController>();
		if (target != null)
		{
			KrakenScreenController.Instance.ShowDialog<ResearchTreeDialogController>(target.Category, target);
		}
	}
	
	public static void ResearchLink(bool openOngoingResearch)
	{
		bool openedOngoing = false;
		if (openOngoingResearch)
		{
			Research ongoing = null;
			// Takes the first entry the researches dictionary yields and stops; only whether any
			// research is running matters here, and which entry comes first follows the
			// dictionary's enumeration order.
			foreach (KeyValuePair<int, Research> entry in Singleton<RequirementStore>.Instance.researches)
			{
				ongoing = entry.Value;
				break;
			}
			if (ongoing != null)
			{
				KrakenScreenController.Instance.ShowDialog<ResearchMenuController>();
				KrakenScreenController.Instance.ShowDialog<ResearchTreeDialogController>(
					ongoing.Requirement.Category, true, false);
				openedOngoing = true;
			}
		}
		// Falls back to the plain menu when the flag is false or no research is running; only this
		// fallback applies the unfolding check, which the ongoing path skips.
		if (!openedOngoing)
		{
			ResearchLink();
		}
	}
	
	public static bool ResearchUnfolded(bool respectOverrides=true)
	{
		return UnfoldingService.IsUnfolded(UnfoldingStep.RESEARCH, 1, respectOverrides);
	}
	
	public static bool ResearchAvailable()
	{
		return Singleton<RequirementStore>.Instance.ResearchAvailable();
	}
	
	public static void ResearchStart(GameObject requestingController, int requirementId, int level)
	{
		if (ShowMissingResearchUnfoldingModel())
		{
			return;
		}
		
		Requirement requirement;
		// A requirement or level missing from the local tech tree prompts a restart, with a key
		// built from the ids, e.g. requirement 12 at level 3 gives requirement_missing_12_3.
		if (!Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(requirementId, out requirement))
		{
			KrakenUtility.PromptToRestartGame(
				string.Format("requirement_missing_{0}", requirementId),
				string.Format(
					/*Could not find information about research {0}.  Please restart the game!*/
					new LocalizedString("Could not find information about research {0}.  Please restart the game!"),
					requirementId),
				/*Cannot Research*/new LocalizedString("Cannot Research"));
			return;
		}
		
		RequirementLevel researchLevel;
		if (!requirement.levels.TryGetValue(level, out researchLevel))
		{
			KrakenUtility.PromptToRestartGame(
				string.Format("requirement_missing_{0}_{1}", requirementId, level),
				string.Format(
					/*Could not find information about research {0} level {1}.  Please restart the game!*/
					new LocalizedString("Could not find information about research {0} level {1}.  Please restart the game!"),
					requirementId,
					level),
				/*Cannot Research*/new LocalizedString("Cannot Research"));
			return;
		}
		
		// Deferred start: each of the four level costs is passed through the RESEARCH_COST
		// attribute before ConfirmResources sees them, and the research call inside its callback
		// goes out with usePoints set to true. Kept as a delegate so it can run now or be handed
		// to the speedup purchase below.
		OperationContinueCallback startResearch = delegate
		{
			AttributeStore attributeStore = Singleton<AttributeStore>.Instance;
			float costRes1 = attributeStore.Query(AttributeType.RESEARCH_COST, researchLevel.costRes1);
			float costRes2 = attributeStore.Query(AttributeType.RESEARCH_COST, researchLevel.costRes2);
			float costRes3 = attributeStore.Query(AttributeType.RESEARCH_COST, researchLevel.costRes3);
			float costRes4 = attributeStore.Query(AttributeType.RESEARCH_COST, researchLevel.costRes4);
			ConfirmResources(requestingController, costRes1, costRes2, costRes3, costRes4, delegate
			{
				SendResearchCall(requestingController, requirementId, level, true);
			});
		};
		
		// With nothing in researches the start runs at once; otherwise the running research has to
		// be dealt with first.
		if (Singleton<RequirementStore>.Instance.researches.Count <= 0)
		{
			startResearch.Invoke();
			return;
		}
		
		int researchRequirementId = Singleton<RequirementStore>.Instance.GetResearchRequirementId();
		// A positive id lets the running research's timer tracker be fetched; zero or below falls
		// through to the "already in progress" alert.
		if (researchRequirementId > 0)
		{
			// The speedup store is given three choices: ask the group for help, use a speedup
			// item, or buy a speedup with points; only the purchase choice carries startResearch
			// on as its continuation.
			ResearchTimerTracker tracker = (ResearchTimerTracker)SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.RESEARCH, researchRequirementId);
			Action requestHelpCallback = delegate
			{
				TimerService.RequestResearchTimerHelp(
					requestingController,
					tracker);
			};
			Action useSpeedupCallback = delegate
			{
				InventoryService.ResearchSpeedupLink(tracker);
			};
			Action purchseSpeedupCallback = delegate
			{
				ResearchSpeedup(requestingController, tracker, startResearch);
			};
			
			StoreService.SpeedupStoreLink(
				tracker, 
				true,
				requestHelpCallback,
				useSpeedupCallback,
				purchseSpeedupCallback);
		}
		else
		{
			KrakenScreenController.Instance.ShowAlertModal(
				/*Cannot research*/new LocalizedString("Cannot research"),
				/*Another research is already in progress*/new LocalizedString("Another research is already in progress")
			);
		}
	}
	
	/// <summary>
	/// The purchase is sent only from the success callback of the resource sync, so the sync always
	/// completes before the purchase; the purchase's success callback stops the indicator, and both
	/// failure paths use the default failure handler for the same controller.
	/// </summary>
	private static void SendResearchCall(GameObject requestingController, int requirementId, int level, bool usePoints)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		SingletonBehaviour<ResourceUpdateController>.Instance.SyncCreatedResources(
			delegate(JObject data)
			{
				PurchaseManager.BuyResearch(
					requirementId, level, usePoints,
					delegate(JObject purchaseData)
					{
						ActivityIndicatorController.StopActivityIndicator(requestingController);
					},
					KrakenUtility.GetDefaultFailureCallback(requestingController),
					true);
			},
			KrakenUtility.GetDefaultFailureCallback(requestingController),
			true);
	}
	
	public static void ResearchSpeedup(GameObject requestingController, ResearchTimerTracker tracker, OperationContinueCallback continueCallback=null)
	{
		Research research = tracker.Model;
		
		if (research != null)
		{
			// The tech tree is indexed directly, so research.researchId must be present there or
			// the dictionary indexer throws.
			string technologyName = Singleton<TechTreeStore>.Instance.techTree.requirements[research.researchId].name;
			string detailMessage = string.Format(
				/*Finish researching {0} lv{1}*/new LocalizedString("Finish researching {0} lv{1}"),
				technologyName,
				research.level);
			
			// The ResearchComplete toast is blocked before the points purchase, and both the
			// success and failure callbacks get the same array; ConfirmPoints receives this
			// delegate together with the tracker's speedup cost.
			OperationContinueCallback speedupCallback = delegate
			{
				ToastType[] disabledAlertTypes = new ToastType[]
				{
					ToastType.ResearchComplete
				};
				BeginToastBlocks(disabledAlertTypes);
				
				PointsManager.BuyResearchSpeedup(
					research.researchId, 
					research.level,
					PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "research", disabledAlertTypes),
					OperationFailureRemoteCallback(requestingController, null, disabledAlertTypes),
					true);
			};
			
			ConfirmPoints(requestingController, tracker.GetSpeedupCost(), /*Speed Up*/new LocalizedString("Speed Up"), detailMessage, speedupCallback);
		}
		else
		{
			KrakenScreenController.Instance.ShowAlertModal(
				/*Cannot speed up*/new LocalizedString("Cannot speed up"),
				/*This research is missing!*/new LocalizedString("This research is missing!"));
		}
	}

	public static void ResearchSpeedupToken(GameObject requestingController, ResearchTimerTracker tracker, int itemId, int amount, OperationContinueCallback continueCallback=null)
	{
		// Does nothing once the tracker is cleaned, or when tracker.ID no longer has a research in
		// the store; neither case shows a message or starts the indicator.
		if (tracker.State != TimerState.STATE_CLEANED)
		{
			Research research;
			if (!Singleton<RequirementStore>.Instance.researches.TryGetValue(tracker.ID, out research))
			{
				return;
			}

			ActivityIndicatorController.StartActivityIndicator(requestingController);

			ToastType[] disabledAlertTypes = new ToastType[]
			{
				ToastType.ResearchComplete
			};
			BeginToastBlocks(disabledAlertTypes);

			// Sends the item id, the amount and the tracker's current finish time along with the
			// research id and level; toast blocking works as in the points speedup.
			ItemManager.SpeedupResearch(
				research.researchId,
				research.level,
				itemId,
				amount,
				tracker.FinishTime(),
				PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "research", disabledAlertTypes),
				OperationFailureRemoteCallback(requestingController, null, disabledAlertTypes),
				false);
		}
	}
}
