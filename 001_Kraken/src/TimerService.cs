/*
 * Handles group timer help: it checks whether the player can send or request help, sends helps for
 * one request or for all, and asks the group to help with a running exploration, construction,
 * research, hero tier or hero rank timer. Each request method returns early on a missing tracker
 * or model, or when help cannot be requested. It then starts the activity indicator and calls the
 * server. On success it marks the captured model as help-requested, writes the model back into its
 * store under its key and calls CheckState on the tracker.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using System;

public class TimerService
{
	public static bool CanSendHelp()
	{
		return Singleton<GroupStore>.Instance.isInGroup;
	}
	
	public static bool CanRequestHelp()
	{
		// Both attributes are floored before the check, so 0.9 slots counts as 0; the player must
		// be in a group and have at least one slot and one help.
		int numRequestSlots = Mathf.FloorToInt(Singleton<AttributeStore>.Instance.Query(AttributeType.TIMER_HELP_SLOTS));
		int numHelps = Mathf.FloorToInt(Singleton<AttributeStore>.Instance.Query(AttributeType.TIMER_HELP_AMOUNT));
		return Singleton<GroupStore>.Instance.isInGroup && numRequestSlots > 0 && numHelps > 0;
	}
	
	public static void SendTimerHelps(GameObject requestingController, TimerHelpRequest request, Action<JObject> success=null, Action<JObject, string> failure=null)
	{
		// A null request returns before the indicator starts; otherwise the request's user id, its
		// timer type as an int and its slot go to the server.
		if (request == null)
		{
			return;
		}
		
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		TimerManager.SendTimerHelps(request.userId, (int)request.timerType, request.slot,
          	KrakenUtility.GetDefaultSuccessCallback(requestingController, success),
			KrakenUtility.GetDefaultFailureCallback(requestingController, failure));
	}
	
	public static void SendTimerHelpsAll(GameObject requestingController, Action<JObject> success=null, Action<JObject, string> failure=null)
	{
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		// Sends no request details; the optional success and failure handlers are wrapped by the
		// default callbacks for the controller.
		TimerManager.SendTimerHelpsAll(
			KrakenUtility.GetDefaultSuccessCallback(requestingController, success),
			KrakenUtility.GetDefaultFailureCallback(requestingController, failure));
	}
	
	public static void RequestExplorationTimerHelp(GameObject requestingController, ExplorationTimerTracker tracker)
	{
		if (tracker == null || tracker.Model == null || !CanRequestHelp())
		{
			return;
		}
		
		// The model is captured in a local, so the success handler updates that object even if
		// tracker.Model is reassigned before the reply arrives.
		Exploration exploration = tracker.Model;
		
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		TimerManager.RequestTimerHelps((int)TimerType.EXPLORATION,
            KrakenUtility.GetDefaultSuccessCallback(requestingController,
			delegate(JObject data) 
			{
				exploration.helpRequested = true;
				// The updated model is written back under landId in userExplorations before
				// CheckState is called.
				Singleton<LandStore>.Instance.userExplorations[exploration.landId] = exploration;
				tracker.CheckState();
			}), KrakenUtility.GetDefaultFailureCallback(requestingController));
	}

	public static void RequestConstructionTimerHelp(GameObject requestingController, ConstructionTimerTracker tracker)
	{
		if (tracker == null || tracker.Model == null || !CanRequestHelp())
		{
			return;
		}
		
		Construction construction = tracker.Model;
		
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		TimerManager.RequestTimerHelps((int)TimerType.CONSTRUCTION,
            KrakenUtility.GetDefaultSuccessCallback(requestingController,
			delegate(JObject data) 
			{
				construction.helpRequested = true;
				// Same flow for constructions, stored under landId in userConstructions.
				Singleton<LandStore>.Instance.userConstructions[construction.landId] = construction;
				tracker.CheckState();
			}), KrakenUtility.GetDefaultFailureCallback(requestingController));
	}
	
	public static void RequestResearchTimerHelp(GameObject requestingController, ResearchTimerTracker tracker)
	{
		if (tracker == null || tracker.Model == null || !CanRequestHelp())
		{
			return;
		}
		
		Research research = tracker.Model;
		
		ActivityIndicatorController.StartActivityIndicator(requestingController);
		TimerManager.RequestTimerHelps((int)TimerType.RESEARCH,
            KrakenUtility.GetDefaultSuccessCallback(requestingController,
			delegate(JObject data) 
			{
				research.helpRequested = true;
				// Research models are keyed by researchId in the same researches dictionary that
				// ResearchService reads.
				Singleton<RequirementStore>.Instance.researches[research.researchId] = research;
				tracker.CheckState();
			}), KrakenUtility.GetDefaultFailureCallback(requestingController));
	}
	
	public static void RequestHeroTierTimerHelp(GameObject requestingController, HeroTierTimerTracker tracker)
	{
		if (tracker == null || tracker.Model == null || !CanRequestHelp())
		{
			return;
		}

		HeroTierTimer timer = tracker.Model;

		ActivityIndicatorController.StartActivityIndicator(requestingController);
		TimerManager.RequestTimerHelps((int)TimerType.HERO_TIER,
            KrakenUtility.GetDefaultSuccessCallback(requestingController,
			delegate(JObject data) 
			{
				timer.helpRequested = true;
				// Hero tier and hero rank timers are kept in separate dictionaries, both keyed by
				// heroType.
				Singleton<HeroStore>.Instance.heroTierTimers[timer.heroType] = timer;
				tracker.CheckState();
			}), KrakenUtility.GetDefaultFailureCallback(requestingController));
	}
	
	public static void RequestHeroRankTimerHelp(GameObject requestingController, HeroRankTimerTracker tracker)
	{
		if (tracker == null || tracker.Model == null || !CanRequestHelp())
		{
			return;
		}

		HeroRankTimer timer = tracker.Model;

		ActivityIndicatorController.StartActivityIndicator(requestingController);
		TimerManager.RequestTimerHelps((int)TimerType.HERO_RANK,
            KrakenUtility.GetDefaultSuccessCallback(requestingController,
			delegate(JObject data) 
			{
				timer.helpRequested = true;
				Singleton<HeroStore>.Instance.heroRankTimers[timer.heroType] = timer;
				tracker.CheckState();
			}), KrakenUtility.GetDefaultFailureCallback(requestingController));
	}
}
