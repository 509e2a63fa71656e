/*
 * Binds a quest row's progress bar to the tracker for that quest's active timer, using the city or
 * clan timer type chosen by the view state, and tints the bar and its icon with one color.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimerQuestProgressBarController : MonoBehaviour
{
	public ProgressBarTimerDriver timerDriver;
	public ProgressBarStyleController styleController;
	public Image icon;

	public void Setup(TimerQuestDialogController.ViewState viewState, int questInstanceId)
	{
		if (viewState == TimerQuestDialogController.ViewState.CityTimerQuests)
		{
			AbstractTimerTracker tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.QUESTING_CITY_DURATION_QUEST_ACTIVE, questInstanceId);
			timerDriver.Setup(tracker);
		}
		else if (viewState == TimerQuestDialogController.ViewState.ClanTimerQuests)
		{
			AbstractTimerTracker tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.QUESTING_CLAN_DURATION_QUEST_ACTIVE, questInstanceId);
			timerDriver.Setup(tracker);
		}
		else
		{
			// Any other view state, such as None, gives the driver no tracker at all.
			timerDriver.Setup(null);
		}
	}

	public void SetColor(Color color)
	{
		styleController.SetColorMultiplier(color);
		icon.color = color;
	}
}
