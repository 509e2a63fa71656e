/*
 * Plays a dialog's close-button sounds. The close sound plays on press, and the release cue is
 * delayed so it lands at least 20 ms after the press.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using System.Collections;

public class GenericDialogSoundEffectController : MonoBehaviour {
	/// <summary>
	/// Measured in milliseconds, compared against the time since PlayCloseButtonDown.
	/// </summary>
	private const int CLOSE_BUTTON_UP_MIN_CUE_TIME = 20;

	/// <summary>
	/// MinValue makes a release without an earlier press count as long past, so the cue plays at
	/// once.
	/// </summary>
	private DateTime lastCloseButtonDownPlayed = DateTime.MinValue;

	public void PlayCloseButtonDown(BaseEventData data) {
		AudioController.Instance.PlayInterfaceGenericClose();
		lastCloseButtonDownPlayed = DateTime.Now;
	}

	public void PlayCloseButtonUp(BaseEventData data) {
		double timeSinceButtonDown = (DateTime.Now - lastCloseButtonDownPlayed).TotalMilliseconds;
		// For example, a release 5 ms after the press waits (20 - 5) / 1000 = 0.015 s, with the
		// delay run on the shared CoroutineRunner rather than on this component.
		if (timeSinceButtonDown >= CLOSE_BUTTON_UP_MIN_CUE_TIME) {
			AudioController.Instance.TriggerCueInterfaceGenericClose();
		} else {
			// playing the cue too soon after the down button causes the "close" and "up" to become the same sound
			SingletonBehaviour<CoroutineRunner>.Instance.StartCoroutine(InternalPlayCloseButtonUp((float)(CLOSE_BUTTON_UP_MIN_CUE_TIME - timeSinceButtonDown)/1000));
		}
	}

	private IEnumerator InternalPlayCloseButtonUp (float waitSeconds) {
		yield return new WaitForSeconds(waitSeconds);
		AudioController.Instance.TriggerCueInterfaceGenericClose();
	}
}
