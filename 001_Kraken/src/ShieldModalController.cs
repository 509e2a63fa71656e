/*
 * Shows a shield prompt with a title, a message, an optional continue action and the current
 * user's shield-expiry timer. Setup stores these and looks up the tracker. OnShow observes the
 * tracker's state and drives the countdown, and OnHide stops observing.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using System;

public class ShieldModalController : KrakenModalController {
    public TMP_Text title;
    public TMP_Text message;

    public TMP_Text timerLabel;
    public Image timerIcon;
    public TMPTimerDriver timerDriver;

    private System.Action callback;
    private AbstractTimerTracker tracker;

    public override void Setup(params object[] args) {
        // The arguments are read by position: title, then message, then the continue action.
        title.text = args[0].ToString();
        message.text = args[1].ToString();
        callback = args[2] as System.Action;

        tracker = TimerTrackingController.Instance.GetTracker(TimerType.SHIELD_EXPIRY, UserStore.Instance.gameUser.userId);
    }

    public override void OnShow() {
        base.OnShow();

        tracker.ObserveState(OnShieldExpiryStateUpdate, true);
        timerDriver.Setup(tracker, null);
    }

    public override void OnHide() {
        // The tracker is kept on hide, so a modal shown again from under another one observes it
        // again in OnShow.
        if (tracker != null) {
            tracker.RemoveStateObservation(OnShieldExpiryStateUpdate);
        }

        base.OnHide();
    }

    private void OnShieldExpiryStateUpdate(TimerState state) {
        // While the shield timer runs, the countdown and icon replace the label. Any other state
        // shows only the label.
        if (state == TimerState.STATE_RUNNING) {
            timerLabel.gameObject.SetActive(false);
            timerIcon.gameObject.SetActive(true);
            timerDriver.gameObject.SetActive(true);
            timerDriver.Setup(tracker, null);
        } else {
            timerLabel.gameObject.SetActive(true);
            timerIcon.gameObject.SetActive(false);
            timerDriver.gameObject.SetActive(false);
        }
    }

    public void OnCloseClicked() {
        KrakenScreenController.Instance.HideModals();
    }

    public void OnContinueClicked() {
        // The callback is read before HideModals, so the action set by Setup is the one invoked
        // after the modals are hidden.
        var callback = this.callback;
        KrakenScreenController.Instance.HideModals();

        if (callback != null) {
            callback();
        }
    }
}
