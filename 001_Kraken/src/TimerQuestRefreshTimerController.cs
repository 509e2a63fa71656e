/*
 * Shows the countdown to the next quest refresh on the city or clan tab. StartTimerTracking picks
 * the refresh tracker (always id 0) and observes its state and ticks, and each tick writes the
 * remaining seconds as an abbreviated time span. Disabling or destroying the object removes both
 * observers, and enabling it again re-subscribes with the last view.
 */
using System;
using UnityEngine;
using TMPro;

// Controller used to display the time left until the quests refresh
public class TimerQuestRefreshTimerController : MonoBehaviour
{
	[Header("Timer text")]
	public TextMeshProUGUI counter;

	private AbstractTimerTracker refreshTracker;
	private TimerQuestDialogController.ViewState view;

	private void OnEnable()
	{
		// Skipped until StartTimerTracking has run once, so the enable during Instantiate
		// subscribes nothing.
		if (refreshTracker != null)
		{
			StartTimerTracking(view);
		}
	}

	private void OnDisable()
	{
		StopTimerTracking();
	}

	private void OnDestroy()
	{
		StopTimerTracking();
	}

	public void StartTimerTracking(TimerQuestDialogController.ViewState view)
	{
		this.view = view;

		int id = 0;
		TimerTrackingController timerController = SingletonBehaviour<TimerTrackingController>.Instance;

		if (view == TimerQuestDialogController.ViewState.CityTimerQuests)
		{
			refreshTracker = timerController.GetTracker(TimerType.QUESTING_CITY_DURATION_QUEST_REFRESH, id);
		}
		else if (view == TimerQuestDialogController.ViewState.ClanTimerQuests)
		{
			refreshTracker = timerController.GetTracker(TimerType.QUESTING_CLAN_DURATION_QUEST_REFRESH, id);
		}
		else
		{
			// None has no refresh timer, so nothing is observed and the text is never written.
			refreshTracker = null;
			return;
		}
		refreshTracker.ObserveState(OnTimerStateUpdate, true);
		refreshTracker.ObserveTicks(OnTimerTickUpdate);
	}

	private void StopTimerTracking()
	{
		if (refreshTracker != null)
		{
			refreshTracker.RemoveStateObservation(OnTimerStateUpdate);
			refreshTracker.RemoveTickObservation(OnTimerTickUpdate);
		}
	}

	/// <summary>
	/// Only a running timer redraws the text; other states leave the last value shown.
	/// </summary>
	private void OnTimerStateUpdate(TimerState state)
	{
		if (state == TimerState.STATE_RUNNING)
		{
			OnTimerTickUpdate();
		}
	}

	private void OnTimerTickUpdate()
	{
		if (refreshTracker != null)
		{
			int secondsRemaining = refreshTracker.GetTimeRemaining();
			counter.text = KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(secondsRemaining));
		}
	}
}
