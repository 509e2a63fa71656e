/*
 * A reduced speedup modal that offers only purchase. Setup takes a tracker and a
 * PurchaseButtonCallback. OnShow dismisses at once for a null, idle, finished or cleaned tracker,
 * and otherwise wires the timer button. Purchase hides the modal and runs the callback once.
 */
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;

public class SpeedupModalTempForPlaytestController : KrakenModalController {
    #region Member Variables

    public ButtonStyleTimerDriver timerButton;

    private AbstractTimerTracker tracker;

    private PurchaseButtonCallback purchaseCallback;

    #endregion

    #region Controller Implementation

    public override void Setup(params object[] args) {
        var argCount = args.Length;

        // Exactly two arguments are required. Otherwise the previous tracker and callback remain.
        if (argCount != 2) {
            Logging.LogError("{0}: 2 parameters expected [(AbstractTimerTracker)tracker, (PurchaseButtonCallback) purchaseCallback], got {1}",
                             Logging.GetLogPrefix(this), argCount);
            return;
        }

        tracker = (AbstractTimerTracker)args[0];
        purchaseCallback = (PurchaseButtonCallback)args[1];
    }


    public override void OnShow() {
        base.OnShow();

        if (tracker == null) {
            Dismiss();
        }
        else if (tracker.State == TimerState.STATE_IDLE) {
            // if the tracker is idle, just dimiss
            Dismiss();
        }
        else if (tracker.State == TimerState.STATE_FINISHED || tracker.State == TimerState.STATE_CLEANED) {
            Dismiss();
        }
        else {
            // set up the button
            timerButton.Setup(tracker, null, null, Purchase, Purchase, Dismiss, Dismiss, false);
        }
    }

    public override void OnHide() {

        // Unwires the timer button so it no longer refers to the tracker.
        timerButton.Setup(null, null, null, null, null, null, null, false);

        if (tracker != null) {
            tracker.CancelIconLoading(this);
        }

        base.OnHide();
    }
    #endregion

    #region Action Functions

    public void OnCloseButtonClicked() {
        Dismiss();
    }

    public void Dismiss() {
        KrakenScreenController.Instance.HideModal<SpeedupModalTempForPlaytestController>(false);
        // Dismiss keeps purchaseCallback. Only Purchase or the next Setup replaces it.
        tracker = null;
    }
  
    public void Purchase() {
        KrakenScreenController.Instance.HideModal<SpeedupModalTempForPlaytestController>(false);
        tracker = null;

        if (purchaseCallback != null) {
            purchaseCallback();
            // Cleared after invoking, so each Setup's callback runs at most once.
            purchaseCallback = null;
        }
    }
    #endregion
}
