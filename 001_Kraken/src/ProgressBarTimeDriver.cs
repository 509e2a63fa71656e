/*
 * Drives a ProgressBarStyleController as a countdown toward a completion timestamp, using the
 * server time from TimeSyncStore. Setup switches to the running state, configures the bar's range
 * as the total duration in seconds, and starts the Updateloop coroutine. Each pass of the
 * coroutine sets the bar's remainder to the seconds left. When no time is left, the coroutine
 * switches to the stopped state, which shows a full bar, and then invokes onComplete. Because
 * coroutines end when the object is deactivated, OnEnable restarts the loop for any state other
 * than stopped.
 */
using UnityEngine;
using System;
using System.Collections;

[RequireComponent(typeof(ProgressBarStyleController))]
public class ProgressBarTimeDriver : MonoBehaviour {

	public enum ProgressBarTimeDriverState {
		STATE_STOPPED, STATE_RUNNING, STATE_FREE
	}
		
	DateTime completionDateTime;
	int totalDuration;
	Action onComplete;
	ProgressBarTimeDriverState state;

	ProgressBarStyleController progressBar;
	ProgressBarStyleEnum progressBarStyle;

	void Awake() {
		progressBar = GetComponent<ProgressBarStyleController>();
		// The style found at Awake is kept so the stopped and running states can restore it after
		// the free state switches the bar to purple.
		progressBarStyle = progressBar.style; 
	}

	void OnEnable() {
		if (state != ProgressBarTimeDriverState.STATE_STOPPED && gameObject.activeInHierarchy) {
			StartCoroutine("Updateloop");
		}
	}
		
	public void Setup(int startDate, int completionDate, Action onComplete = null) {

		SetState (ProgressBarTimeDriverState.STATE_RUNNING);

		this.onComplete = onComplete;

		completionDateTime = BaseUtility.TimestampToDateTime (completionDate);
		// Keeps the range at least 1 second, so equal start and completion timestamps give a range
		// of 0 to 1 rather than 0 to 0.
		totalDuration = Mathf.Max (completionDate - startDate, 1);

		progressBar.Setup (0, totalDuration);

		if (gameObject.activeInHierarchy) {
			StartCoroutine("Updateloop");
		}
	}

	public void SetupEmpty() {

		// Assigned directly rather than through SetState, so no restyle or full fill happens. The
		// bar is looked up lazily in case this runs before Awake.
		state = ProgressBarTimeDriverState.STATE_STOPPED;
		if (progressBar == null) {
			progressBar = GetComponent<ProgressBarStyleController>();
		}
		progressBar.Setup (1);
		progressBar.SetProgressNormalized (0);

	}

	public void SetState(ProgressBarTimeDriverState state) {

		// Style changes apply only on an actual transition, but the new state is stored either
		// way.
		if (state != this.state) {
			switch (state) {
			case ProgressBarTimeDriverState.STATE_STOPPED:
				progressBar.SetStyle (progressBarStyle, progressBar.background);
				progressBar.SetProgressNormalized (1f);
				break;
			case ProgressBarTimeDriverState.STATE_RUNNING:
				progressBar.SetStyle (progressBarStyle, progressBar.background);
				break;
			case ProgressBarTimeDriverState.STATE_FREE:
				progressBar.SetStyle (ProgressBarStyleEnum.PROGRESS_BAR_STYLE_PURPLE, progressBar.background);
				break;
			}
		}

		this.state = state;
	}

	IEnumerator Updateloop() {

		int secondsLeft = 0;
		do {

			// Ends the loop when the object is hidden or the driver is stopped. OnEnable or Setup
			// starts a new loop later.
			if (gameObject.activeInHierarchy == false || state == ProgressBarTimeDriverState.STATE_STOPPED) {
				// Yield loop
				yield break;
			}

			DateTime currentTime = TimeSyncStore.Instance.CurrentServerTime;
			TimeSpan timeLeft = completionDateTime - currentTime;
			// The cast truncates toward zero, so 0.9 s left becomes 0 and completes on this pass.
			secondsLeft = (int)timeLeft.TotalSeconds;

			if (secondsLeft > 0) {

				progressBar.SetRemainder(secondsLeft);

			}
			else if (state != ProgressBarTimeDriverState.STATE_STOPPED) {

				// Stopping fills the bar to 1 before onComplete runs. The state check prevents a
				// second completion.
				SetState(ProgressBarTimeDriverState.STATE_STOPPED);

				if (onComplete != null) {
					onComplete();
				}

			}


			//Wait longer while far from the ending
			//and wait less in the last 5 minutes so the UI updates faster.
			yield return new WaitForSeconds(secondsLeft > 300f ? 1f : 0.5f);
			
		}
		while (secondsLeft > 0);
		yield break;
	}
}
