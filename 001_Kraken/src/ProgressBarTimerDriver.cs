/*
 * Subscribes to an AbstractTimerTracker's tick and state notifications while the component is
 * enabled, and turns them into calls on the sibling ProgressBarStyleController. Setup swaps
 * trackers, always unsubscribing from the old one first. OnStateUpdate picks a style for the new
 * state and then reuses OnTickUpdate to fill the bar. OnTickUpdate only re-ranges the bar when the
 * duration changes, using shownDuration, where -1 means the range must be set again. runningStyle
 * is the style the bar had when it was first cached, and it is restored for running and empty
 * states.
 */
using System;
using UnityEngine;

using JALMELIO.Observation;

/// <summary>
/// Fills a progress bar with a tracker's elapsed share of its duration, the bar's own time display
/// showing the time left, and styles it per timer state: yellow while running, green while help
/// can be asked, purple once free or finished. A finished timer shows a full bar with
/// finishedOverride as its text, when set.
/// </summary>
[RequireComponent(typeof(ProgressBarStyleController))]
public class ProgressBarTimerDriver : MonoBehaviour
{
    [NonSerialized]
    public LocalizedString finishedOverride = null;

    protected ProgressBarStyleController progressBar;
    protected AbstractTimerTracker tracker;
    protected string textFormat;

    private ProgressBarStyleEnum runningStyle;
    /// <summary>
    /// -1 never equals a real duration, because OnTickUpdate clamps durations to at least 1, so -1
    /// forces the next tick to call progressBar.Setup.
    /// </summary>
    private int shownDuration = -1;

    void Awake()
    {
        CacheProgressBar();
    }

    /// <summary>
    /// Both Awake and Setup call this, so whichever runs first caches the bar. The null check turns
    /// later calls into no-ops, which keeps runningStyle as the first style seen rather than a
    /// green or purple a state has set since.
    /// </summary>
    private void CacheProgressBar()
    {
        if (progressBar == null)
        {
            progressBar = GetComponent<ProgressBarStyleController>();
            runningStyle = progressBar.style;
            progressBar.displayType = ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_TIME;
        }
    }

    #region Unity API - Observation
    void OnEnable()
    {
        // Setup also calls OnEnable directly, so the hierarchy check stops it from subscribing
        // while the object is inactive. Without a tracker there is nothing to observe.
        if (this.gameObject.activeInHierarchy && this.tracker != null)
        {
            this.tracker.ObserveTicks(new ObserverCallback(OnTickUpdate));
            this.tracker.ObserveState(new TimerStateCallback(OnStateUpdate), true);
        }
    }

    void OnDisable()
    {
        if (this.tracker != null)
        {
            // These are new delegate objects. They can still match the ones added in OnEnable,
            // because C# delegates compare equal by method and target.
            this.tracker.RemoveStateObservation(new TimerStateCallback(OnStateUpdate));
            this.tracker.RemoveTickObservation(new ObserverCallback(OnTickUpdate));
        }
    }
    #endregion

    #region Setup
    /// <summary>
    /// A textFormat writes the bar's text as that format of the time left ("{0} left"); without
    /// one the bar shows its own value. A null tracker empties the bar, with no time shown.
    /// </summary>
    public void Setup(AbstractTimerTracker tracker = null, string textFormat = null)
    {
        CacheProgressBar();
        this.textFormat = textFormat;

        // For a different tracker, unsubscribe from the old one before dropping it so its
        // callbacks stop reaching this bar. Passing the same tracker again skips every branch
        // below, so only textFormat changes.
        if (this.tracker != null && this.tracker != tracker)
        {
            OnDisable();
            this.tracker = null;
        }

        if (this.tracker == null && tracker != null)
        {
            this.tracker = tracker;
            shownDuration = -1;
            // Subscribe only while the component is enabled; otherwise OnEnable subscribes later,
            // when the component is turned on.
            if (enabled)
            {
                OnEnable();
            }
        }
        else if (tracker == null)
        {
            // Also reached right after the old tracker is dropped, so clearing the tracker always
            // leaves an empty bar.
            ShowEmpty();
        }
    }
    #endregion

    private void ShowEmpty()
    {
        shownDuration = -1;
        progressBar.SetTextOverride(string.Empty);
        progressBar.SetStyle(runningStyle, progressBar.background);
        progressBar.Setup(0f, 1f);
        progressBar.SetProgressNormalized(0f);
    }

    #region Observation Callbacks
    public void OnTickUpdate()
    {
        if (tracker == null || !tracker.IsStarted())
        {
            return;
        }

        // Clamped to at least 1 so that a zero or negative duration still gives a usable range: a
        // duration of 0 gives a bar from 0 to 1.
        int duration = Mathf.Max(tracker.GetDuration(), 1);
        if (duration != shownDuration)
        {
            shownDuration = duration;
            progressBar.Setup(0f, duration);
        }

        int remaining = tracker.GetTimeRemaining();
        // A finished timer always shows a full bar, whatever time is left.
        if (tracker.State == TimerState.STATE_FINISHED)
        {
            progressBar.SetProgressNormalized(1f);
            return;
        }

        if (textFormat != null)
        {
            progressBar.SetTextOverride(string.Format(textFormat, KrakenUtility.FormatTimeSpan(TimeSpan.FromSeconds(remaining))));
        }
        // Capped at the duration so that, for example, 120 s left on a 100 s timer stays at the
        // bar's 100 maximum.
        progressBar.SetRemainder(Mathf.Min(remaining, duration));
    }

    public void OnStateUpdate(TimerState state)
    {
        switch (state)
        {
            case TimerState.STATE_CLEANED:
                // Setup(null) both unsubscribes from the cleaned tracker and shows the empty bar.
                Setup(null);
                break;
            case TimerState.STATE_UNSTARTED:
            case TimerState.STATE_IDLE:
                ShowEmpty();
                break;
            case TimerState.STATE_HELPABLE:
                progressBar.ClearTextOverride();
                progressBar.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_GREEN, progressBar.background);
                OnTickUpdate();
                break;
            case TimerState.STATE_FREE:
                progressBar.ClearTextOverride();
                progressBar.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_PURPLE, progressBar.background);
                OnTickUpdate();
                break;
            case TimerState.STATE_FINISHED:
                progressBar.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_PURPLE, progressBar.background);
                if (finishedOverride != null)
                {
                    progressBar.SetTextOverride(finishedOverride);
                }
                progressBar.Setup(0f, 1f);
                // The range has just been forced to 0..1, so shownDuration is reset; if a later
                // tick comes, it re-ranges the bar to the real duration.
                shownDuration = -1;
                progressBar.SetProgressNormalized(1f);
                break;
            // Any other state counts as running, so the bar gets back the style it started with.
            default:
                progressBar.ClearTextOverride();
                progressBar.SetStyle(runningStyle, progressBar.background);
                OnTickUpdate();
                break;
        }
    }
    #endregion
}
