/*
 * Binds a progress bar to the timer of one land and tints the bar and its icon together.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;


public class BuildingProgressBarController : MonoBehaviour
{

	public ProgressBarTimerDriver timerDriver;
	public ProgressBarStyleController styleController;
	public Image icon;

	public void Setup(int landId)
	{
		// The order sets precedence: a land with both a construction and an exploration shows the
		// construction timer, because only the first non-null activity is used.
		if (Singleton<LandStore>.Instance.lands [landId].construction != null) {
			var tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.CONSTRUCTION, landId);
			timerDriver.Setup(tracker);
		} else if (Singleton<LandStore>.Instance.lands [landId].exploration != null) {
			var tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.EXPLORATION, landId);
			timerDriver.Setup(tracker);
		} else if (Singleton<LandStore>.Instance.lands [landId].landCombat != null) {
			var tracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.CITY_COMBAT, landId);
			timerDriver.Setup(tracker);
		}else {
			// The land has no active timer, so the driver is set up without a tracker.
			timerDriver.Setup();
		}
		
	}

	public void SetColor(Color color)
	{
		styleController.SetColorMultiplier(color);
		icon.color = color;
	}

}
