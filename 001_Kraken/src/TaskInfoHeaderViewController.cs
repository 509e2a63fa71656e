/*
 * Shows a section header for the task dialog: either a centered plain title, or a right-aligned
 * title with an icon and a countdown driven by a timer tracker's ticks. Setup moves the tick
 * observation to the new tracker, and OnEnable and OnDisable add and remove it, so the countdown
 * only updates while the header is active.
 */
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Utility;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TaskInfoHeaderViewController : MonoBehaviour {

	public Text headerText;
	public Image headerIcon;
	public Text timerText;

	private AbstractTimerTracker tracker;

	public void Setup(string header, AbstractTimerTracker timerTracker) {
		if (tracker != null) {
			tracker.RemoveTickObservation(OnTickUpdate);
		}

		tracker = timerTracker;
		if (timerTracker != null) {
			tracker.ObserveTicks(OnTickUpdate);
		}
		
		if (timerTracker == null) {
			headerText.text = header;
			headerText.alignment = TextAnchor.MiddleCenter;

			headerIcon.gameObject.SetActive(false);
			timerText.gameObject.SetActive(false);
		} else {
			headerText.text = header;
			headerText.alignment = TextAnchor.MiddleRight;

			headerIcon.gameObject.SetActive(true);
			timerText.gameObject.SetActive(true);
		}
	}

	private void OnEnable() {
		if (tracker != null) {
			tracker.ObserveTicks(OnTickUpdate);
		}
	}

	private void OnDisable() {
		if (tracker != null) {
			tracker.RemoveTickObservation(OnTickUpdate);
		}
	}
	
	/// <summary>
	/// Negative remaining time is clamped to zero, so an overdue refresh shows a zero countdown.
	/// </summary>
	public void OnTickUpdate() {
		if (tracker != null) {
			int timeRemaining = Math.Max(0, tracker.GetTimeRemaining());
			
			timerText.text = KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(timeRemaining));
		} else {
			Logging.LogError("Tick Update Called on TaskInfoHeaderViewController without a timer tracker instance.");
		}
	}
}
