/*
 * Renders one pooled activity row. Setup copies an ActivityDatum's icon, texts and badge observer
 * into the views and hands the datum's timer tracker to the progress bar, description timer and
 * button drivers. It also subscribes to the tracker's state so the badge appears when the activity
 * needs attention. Button presses route back to the datum's callbacks, logging an error when one
 * is null. An optional coroutine alternates the title and description, and Destroy undoes the
 * tracker and badge subscriptions and stops that coroutine before the row returns to the pool.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class ActivityMenuItem : PoolableObject {
    #region Views

    [Header("Description Views")]
    public Image icon;
    public Text activityName;
    public Text description;
    public TextTimerDriver descriptionTimerDriver;

    [Header("Progress Bar")]
    public GameObject progressBarContainer;
    public ProgressBarTimerDriver progressBarDriver;

    [Header("Buttons")]
    public ActivityMenuItemButtonStyleTimerDriver button;

    [Header("Badges")]
    public BasicBadgeController badge;

    [Header("Tutorial")]
    public TutorialUIItem rootUIItem;
    public TutorialUIItem hotlinkUIItem;

    #endregion

    public float crossfadeInterval = 3f;
    public float crossfadeTime = 1f;

    /// <summary>
    /// The datum last passed to Setup. The button lambdas read its callbacks at press time, so
    /// changing its fields later changes what the buttons do.
    /// </summary>
    ActivityDatum data;

    public ActivityDatum Data { get { return data; } }

    public AbstractTimerTracker tracker;

    IEnumerator crossfadeCoroutine;

    /// <summary>
    /// Sibling indices captured in Setup. The crossfade swaps them each half cycle so the two texts
    /// exchange draw order.
    /// </summary>
    int activityNameIndex;
    int descriptionIndex;

    /// <summary>
    /// True once this item has subscribed to the current tracker. It is cleared whenever the
    /// tracker is dropped, so ObserveTrackerState subscribes again instead of only refreshing.
    /// </summary>
    bool isObserving;

    public void Setup(ActivityDatum item) {
        // Unsubscribes only when the tracker changes. A repeat Setup with the same tracker keeps
        // its observation, and ObserveTrackerState then just pushes the current state.
        if (tracker != item.Tracker) {
            StopObservingTrackerState();
        }
        data = item;
        tracker = item.Tracker;
        icon.sprite = data.icon;

        badge.ObserveState(data.onBadgeStateUpdate);
        badge.BadgeCount = 0;

        activityNameIndex = activityName.transform.GetSiblingIndex();
        descriptionIndex = description.transform.GetSiblingIndex();

        progressBarContainer.gameObject.SetActive(true);
        progressBarDriver.enabled = true;
        progressBarDriver.Setup(tracker, null);

        // Each wrapper looks up the callback on data when pressed and logs through
        // LogErrorMsgForButtonCallbacks instead of calling a null delegate.
        button.Setup(tracker,
            () => {
                if (data.onStart != null) {
                    data.onStart();
                } else {
                    LogErrorMsgForButtonCallbacks("onStart");
                }
            },
            () => {
                if (data.onHelp != null) {
                    data.onHelp();
                } else {
                    LogErrorMsgForButtonCallbacks("onHelp");
                }
            },
            () => {
                if (data.onSpeedup != null) {
                    data.onSpeedup();
                } else {
                    LogErrorMsgForButtonCallbacks("onSpeedup");
                }
            },
            () => {
                if (data.onFree != null) {
                    data.onFree();
                } else {
                    LogErrorMsgForButtonCallbacks("onFree");
                }
            },
            null,
            () => {
                if (data.onClick != null) {
                    data.onClick();
                } else {
                    LogErrorMsgForButtonCallbacks("onClick");
                }

            },
            data.forceView);

        descriptionTimerDriver.enabled = true;
        descriptionTimerDriver.Setup(tracker, null);

        activityName.text = data.title;
        description.text = data.description;

        // Alpha is reset only when no crossfade is running, so a row set up again mid-crossfade
        // keeps its current fade. Otherwise the title is fully visible and the description hidden.
        if (crossfadeCoroutine == null) {
            description.gameObject.SetActive(true);
            activityName.canvasRenderer.SetAlpha(1.0f);
            description.canvasRenderer.SetAlpha(0.0f);
        }

        // Tutorial names embed the datum title; a title "Forge" gives "ActivityMenuItem-Forge" and
        // "ActivityMenuItem-Forge-HotLink".
        if (TutorialController.RunningInstance != null) {
            if (hotlinkUIItem != null) {
                hotlinkUIItem.SetTutorialItemName(string.Format("ActivityMenuItem-{0}-HotLink", item.title));
            }

            if (rootUIItem != null) {
                rootUIItem.SetTutorialItemName(string.Format("ActivityMenuItem-{0}", item.title));
            }
        }

        ObserveTrackerState();
    }

    void LogErrorMsgForButtonCallbacks(string callbackName) {
        Debug.LogError("ActivityMenuItem - callback: " + callbackName + " is null for activity:" + activityName.text + " desc: "+description.text);
    }

    public void StartCrossFadeTitle() {
        // With an empty description there is nothing to alternate with, so the title stays static.
        if (description.text == string.Empty) {
            return;
        }

        // The null check keeps a second call from starting a parallel coroutine on top of the
        // running one.
        if (crossfadeCoroutine == null) {
            activityName.canvasRenderer.SetAlpha(1.0f);
            description.canvasRenderer.SetAlpha(0.0f);

            crossfadeCoroutine = crossfadeTitleAndDescription();
            StartCoroutine(crossfadeCoroutine);
        }
    }

    public void StopCrossFadeTitle() {
        if (crossfadeCoroutine != null) {
            StopCoroutine(crossfadeCoroutine);
            crossfadeCoroutine = null;
        }
    }

    /// <summary>
    /// Loops without end. Each half waits crossfadeTime plus crossfadeInterval, so with the
    /// defaults of 1 and 3 the title holds for 4 seconds, then the description for 4 seconds. It
    /// ends through StopCrossFadeTitle.
    /// </summary>
    IEnumerator crossfadeTitleAndDescription() {
        var waitTime = crossfadeTime + crossfadeInterval;

        while (true) {
            activityName.CrossFadeAlpha(1.0f, crossfadeTime, false);
            description.CrossFadeAlpha(0.0f, crossfadeTime, false);
            activityName.transform.SetSiblingIndex(activityNameIndex);
            description.transform.SetSiblingIndex(descriptionIndex);

            yield return new WaitForSeconds(waitTime);

            activityName.CrossFadeAlpha(0.0f, crossfadeTime, false);
            description.CrossFadeAlpha(1.0f, crossfadeTime, false);

            activityName.transform.SetSiblingIndex(descriptionIndex);
            description.transform.SetSiblingIndex(activityNameIndex);

            yield return new WaitForSeconds(waitTime);
        }

    }


    /// <summary>
    /// Handles three cases. If already subscribed, it pushes the tracker's current state. If a
    /// tracker exists but is not yet observed, it subscribes. With no tracker, it handles the row
    /// as unstarted, which shows the badge.
    /// </summary>
    void ObserveTrackerState() {
        if (isObserving && tracker != null) {
            OnTrackerStateUpdate(tracker.State);
        } else if (tracker != null) {
            tracker.ObserveState(OnTrackerStateUpdate, true);
            isObserving = true;
        } else {
            OnTrackerStateUpdate(TimerState.STATE_UNSTARTED);
        }
    }

    /// <summary>
    /// With nullifyOriginal, the tracker is also cleared on the datum, so a later Setup with that
    /// same datum starts without it.
    /// </summary>
    void StopObservingTrackerState(bool nullifyOriginal = false) {
        if (tracker != null) {
            tracker.RemoveStateObservation(OnTrackerStateUpdate);
            tracker = null;
            isObserving = false;
        }

        if (nullifyOriginal && data.Tracker != null) {
            data.Tracker = null;
        }
    }

    void OnTrackerStateUpdate(TimerState state) {
        // The badge is hidden first, and each case below decides whether to show it again. A
        // finished timer shows it only if there is an onClick to act on, and any other state
        // leaves it hidden.
        badge.gameObject.SetActive(false);
        switch (state) {
            case TimerState.STATE_UNSTARTED:
                ShowBadge();
                break;
            case TimerState.STATE_FREE:
                ShowBadge();
                break;
            case TimerState.STATE_FINISHED:
                if (data.onClick != null) {
                    ShowBadge();
                }
                break;
            case TimerState.STATE_CLEANED:
                // A cleaned tracker is dropped from both this row and its datum, and the badge
                // stays hidden.
                StopObservingTrackerState(true);
                break;
        }
    }

    void ShowBadge() {
        badge.BadgeCount = 1;
        badge.gameObject.SetActive(true);
    }

    public void OnIconClick() {
        if (data.onIconClick != null) {
            data.onIconClick();
        }
    }

    /// <summary>
    /// Unsubscribes before returning to the pool, so a recycled row gets no state or badge updates
    /// meant for its previous datum.
    /// </summary>
    public override bool Destroy() {
        StopObservingTrackerState();

        badge.BadgeCount = 0;
        badge.RemoveStateObservation(data.onBadgeStateUpdate);
        badge.gameObject.SetActive(false);

        StopCrossFadeTitle();

        return base.Destroy();
    }
}
