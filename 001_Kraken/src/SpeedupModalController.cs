/*
 * A modal offering help, speedup or purchase for a running timer. Setup stores the tracker and
 * four callbacks. OnShow checks the tracker state: it either closes at once or fills the title,
 * message and a construction model, research widget or icon by timer type, then wires the timer
 * button to Help, Speedup and Purchase. Speedup and Purchase hide the modal and clear the tracker,
 * then run their callback and clear all callbacks.
 */
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Extension;

public class SpeedupModalController : KrakenModalController {
    #region Member Variables

    [Header("Content")]
    public TMPro.TextMeshProUGUI titleText;
    public TMPro.TextMeshProUGUI contentText;
    public Image contentIcon;

    [Space]
    public Transform buildingPerspectiveTarget;
    public Transform buildingLocation;
    public RectTransform clipRectTransform;
    public ResearchIconWidget researchWidget;

    [Space]
    public ButtonStyleTimerDriver timerButton;

    private AbstractTimerTracker tracker;

    private bool canSpeedupWithToken;

    private System.Action helpCallback;
    private System.Action speedupCallback;
    private System.Action purchaseCallback;
    private System.Action cancelCallback;

    private BuildingController buildingController;

    #endregion

    #region Controller Implementation

    public override void Setup(params object[] args) {
        var argCount = args.Length;

        // Exactly six arguments are required. Otherwise the values from the previous Setup remain.
        if (argCount != 6) {
            Logging.LogError("{0}: 5 parameters expected [(AbstractTimerTracker)tracker, (bool)canSpeedupWithToken, (System.Action) helpCallback, (System.Action) speedupCallback, (System.Action) purchaseCallback, (System.Action) cancelCallback], got {1}",
                             Logging.GetLogPrefix(this), argCount);
            return;
        }

        tracker = (AbstractTimerTracker)args[0];
        canSpeedupWithToken = (bool)args[1];
        helpCallback = (System.Action)args[2];
        speedupCallback = (System.Action)args[3];
        purchaseCallback = (System.Action)args[4];
        cancelCallback = (System.Action)args[5];
    }

    /// <summary>
    /// Asynchronous result of GetSpeedupPrefab. Any previous building instance is destroyed first,
    /// so repeated showings do not stack models.
    /// </summary>
    private void OnPrefabLoaded(GameObject prefab)
    {
        if (prefab != null)
        {
			if (buildingController != null) {
				Destroy(buildingController.gameObject);
				buildingController = null;
			}

			buildingController = Instantiate<GameObject>(prefab).GetComponent<BuildingController>();
			buildingController.SetupForUI(buildingPerspectiveTarget.position, Color.white);
			
			var transform = buildingController.transform;
			// Passing false keeps local values, placing the model relative to buildingLocation.
			transform.SetParent(buildingLocation, false);

            transform.SetToIndentity();
        }
    }

    public override void OnShow() {
        base.OnShow();

        // A missing tracker is handled like a finished one: the modal hides and purchaseCallback
        // runs.
        if (tracker == null) {
            // if we don't have a valid timer, just assume they pressed done or skip
            Purchase();
        }
        else if (tracker.State == TimerState.STATE_IDLE) {
            // if the tracker is idle, just dimiss
            Dismiss();
        }
        else if (tracker.State == TimerState.STATE_FINISHED || tracker.State == TimerState.STATE_CLEANED) {
            // if the tracker is finished just assume they pressed done or skip
            Purchase();
        }
        else {
            // configure the modal based on the information in the timer tracker
            titleText.text = tracker.SpeedupTitle;
            contentText.text = tracker.SpeedupMessage;
            // Construction shows a loaded building model, research shows the research widget, and
            // any other type loads a sprite into contentIcon.
            if (tracker.GetTimerType() == TimerType.CONSTRUCTION) {
                contentIcon.enabled = false;
                researchWidget.gameObject.SetActive(false);
                tracker.GetSpeedupPrefab(this, OnPrefabLoaded);
            }
            else if (tracker.GetTimerType() == TimerType.RESEARCH) {
                contentIcon.enabled = false;
                researchWidget.gameObject.SetActive(true);
                researchWidget.Setup(tracker as ResearchTimerTracker);
            }
            else {
                researchWidget.gameObject.SetActive(false);
                // The icon arrives asynchronously. OnHide cancels pending loads registered under
                // this modal.
                tracker.GetSpeedupIcon(this, delegate(Sprite icon) {
                    contentIcon.sprite = icon;
                });
            }

            // set up the button
            timerButton.Setup(tracker, null, Help, Speedup, Purchase, Purchase, Purchase, canSpeedupWithToken);
        }
    }

    public override void OnHide() {

        // Detaches the timer button from the tracker before the modal goes away.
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
        KrakenScreenController.Instance.HideModal<SpeedupModalController>(false);
        tracker = null;

        // Callbacks are cleared only inside this branch. When cancelCallback is null, the other
        // callbacks stay set.
        if (cancelCallback != null) {
            cancelCallback();
            helpCallback = null;
            speedupCallback = null;
            purchaseCallback = null;
            cancelCallback = null;
        }
    }

    /// <summary>
    /// With a help callback, the modal stays open and no state is cleared, so help can be triggered
    /// again.
    /// </summary>
    public void Help() {
        if (helpCallback != null) {
            helpCallback();
        }
        else {
            KrakenScreenController.Instance.HideModal<SpeedupModalController>(false);
            tracker = null;
            helpCallback = null;
            speedupCallback = null;
            purchaseCallback = null;
            cancelCallback = null;
        }
    }

    /// <summary>
    /// The modal is hidden before the callback runs, so the callback may open other screens.
    /// </summary>
    public void Speedup() {
        KrakenScreenController.Instance.HideModal<SpeedupModalController>(false);
        tracker = null;

        if (speedupCallback != null) {
            speedupCallback();
            helpCallback = null;
            speedupCallback = null;
            purchaseCallback = null;
            cancelCallback = null;
        }
    }

    public void Purchase() {
        KrakenScreenController.Instance.HideModal<SpeedupModalController>(false);
        tracker = null;

        if (purchaseCallback != null) {
            purchaseCallback();
            helpCallback = null;
            speedupCallback = null;
            purchaseCallback = null;
            cancelCallback = null;
        }
    }
    #endregion
}
