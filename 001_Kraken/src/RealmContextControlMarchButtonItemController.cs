/*
 * Shows recall and speedup buttons only for the player's own march when no site is selected.
 * RefreshButtons reads the march's returning, recallable and speedable flags and schedules itself
 * again with Invoke for the march's arrival time on the server clock. Setup and OnDisable cancel
 * pending refreshes first, so a new target or a hidden row keeps no stale timer.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RealmContextControlMarchButtonItemController : RealmContextControlItemController {
	public GradientButton recallButton;
	public GradientButton speedupButton;

	private void OnDisable() {
		CancelInvoke("RefreshButtons");
	}

	public override void Setup(RealmContextControlController parent) {
		InternalSetup(parent);

		CancelInvoke("RefreshButtons");

		if ((parent.site == null) && (parent.march != null) && parent.march.OwnedByMe) {
			this.gameObject.SetActive(true);
			RefreshButtons();
		} else {
			this.gameObject.SetActive(false);
		}
	}

	private void RefreshButtons() {
		if (parent.march == null) {
			return;
		}

		recallButton.gameObject.SetActive(!parent.march.returning);
		recallButton.Actionable = parent.march.recallable;
		speedupButton.Actionable = parent.march.speedable;

		// Seconds until arrival: a march due 30 s after the current server time refreshes again in
		// 30 s; zero or negative means no further refresh.
		float ttl = (float)(parent.march.DestinationDateTime - Singleton<TimeSyncStore>.Instance.CurrentServerTime).TotalSeconds;
		if (ttl > 0f) {
			Invoke("RefreshButtons", ttl);
		}
	}

	private void OnMarchArrival() {
		recallButton.Actionable = false;
		speedupButton.Actionable = false;
	}

	public void OnRecallButtonClicked() {
		WorldService.RecallUserMarchCall(parent.gameObject, parent.march);
	}

	public void OnSpeedupButtonClicked() {
		WorldService.SpeedupUserMarchCall(parent.gameObject, parent.march, (data) => {
			ActivityIndicatorController.StopActivityIndicator(parent.gameObject);
			AudioController.Instance.PlayInterfaceSpeedupCompleted("march");
		});
	}
}
