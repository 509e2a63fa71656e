/*
 * Keeps a badge count for the timers of some timer types. Awake lets the subclass fill
 * trackedTypes; StartObserving then watches each type's timer collection and, through
 * ObserveTrackers, the state of every tracker in it. Either a timer being added or removed or a
 * tracker changing state leads to UpdateBadge. StopObserving drops both kinds of observation.
 * GetBadgeCount reads the trackers' current states on every call instead of keeping running
 * totals.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Badge driver counting the timers of some timer types: finished timers waiting to be collected,
/// unstarted ones, or a free slot when none runs, as the flags say. Subclasses choose the types and
/// flags in UpdateTrackedTypes.
/// </summary>
public abstract class TimerBadgeDriver : AbstractBadgeDriver
{
    /// <summary>
    /// Empty until UpdateTrackedTypes fills it, so a subclass that leaves it empty observes nothing
    /// and counts zero.
    /// </summary>
    protected TimerType[] trackedTypes = new TimerType[0];
    [Tooltip("Count finished timers.")]
    public bool badgeCompletedTimers = true;
    [Tooltip("Count one for any unstarted timer.")]
    public bool badgeOnUnstartedTimers = false;
    [Tooltip("Count every unstarted timer.")]
    public bool badgeAllUnstartedTimers = false;
    [Tooltip("Count one when no timer of a type is running.")]
    public bool badgeOnEmptyTimers = false;
    [Tooltip("Add the counts of all types instead of taking the largest.")]
    public bool sumBadgeCounts = true;

    private readonly HashSet<AbstractTimerTracker> observedTrackers = new HashSet<AbstractTimerTracker>();

    protected override void Awake()
    {
        base.Awake();
        // Runs after base.Awake, so the types are set before StartObserving iterates them.
        UpdateTrackedTypes();
    }

    public abstract void UpdateTrackedTypes();

    public override void StartObserving()
    {
        base.StartObserving();
        foreach (TimerType type in trackedTypes)
        {
            TimerTrackingController.Instance.timers[type].Observe(OnTimersUpdate);
        }
        // Follows the trackers already present; trackers added later are picked up by
        // OnTimersUpdate.
        ObserveTrackers();
    }

    public override void StopObserving()
    {
        base.StopObserving();
        foreach (TimerType type in trackedTypes)
        {
            TimerTrackingController.Instance.timers[type].RemoveObservation(OnTimersUpdate);
        }
        foreach (AbstractTimerTracker tracker in observedTrackers)
        {
            tracker.RemoveStateObservation(OnTrackerState);
        }
        // Clearing makes a later StartObserving subscribe every tracker again instead of skipping
        // ones it would think were still observed.
        observedTrackers.Clear();
    }

    private void OnTimersUpdate()
    {
        // Re-syncs first, so trackers added to or removed from a type are followed from now on.
        ObserveTrackers();
        UpdateBadge();
    }

    /// <summary>
    /// Follows the state of exactly the trackers the tracked types now hold.
    /// </summary>
    private void ObserveTrackers()
    {
        var current = new HashSet<AbstractTimerTracker>();
        foreach (TimerType type in trackedTypes)
        {
            foreach (AbstractTimerTracker tracker in TimerTrackingController.Instance.timers[type].Values)
            {
                current.Add(tracker);
            }
        }
        foreach (AbstractTimerTracker tracker in observedTrackers)
        {
            if (!current.Contains(tracker))
            {
                tracker.RemoveStateObservation(OnTrackerState);
            }
        }
        foreach (AbstractTimerTracker tracker in current)
        {
            if (!observedTrackers.Contains(tracker))
            {
                tracker.ObserveState(OnTrackerState, false);
            }
        }
        // Because current is a set, a tracker listed under two tracked types is observed once.
        observedTrackers.Clear();
        observedTrackers.UnionWith(current);
    }

    private void OnTrackerState(TimerState state)
    {
        // Ignores state callbacks that arrive while the driver is not observing.
        if (observing)
        {
            UpdateBadge();
        }
    }

    /// <summary>
    /// Per type: finished timers (badgeCompletedTimers), unstarted ones (all with
    /// badgeAllUnstartedTimers, else one with badgeOnUnstartedTimers) and one for a type with no
    /// running timer (badgeOnEmptyTimers). The types' counts are added, or the largest is taken.
    /// </summary>
    protected int GetBadgeCount()
    {
        int total = 0;
        foreach (TimerType type in trackedTypes)
        {
            int finished = 0;
            int unstarted = 0;
            int running = 0;
            foreach (AbstractTimerTracker tracker in TimerTrackingController.Instance.timers[type].Values)
            {
                // STATE_IDLE and STATE_CLEANED fall in no bucket, so trackers in those states add
                // nothing.
                switch (tracker.State)
                {
                    case TimerState.STATE_FINISHED:
                        finished++;
                        break;
                    case TimerState.STATE_UNSTARTED:
                        unstarted++;
                        break;
                    case TimerState.STATE_RUNNING:
                    case TimerState.STATE_HELPABLE:
                    case TimerState.STATE_FREE:
                    case TimerState.STATE_INDEFINITE:
                        running++;
                        break;
                }
            }

            int typeCount = 0;
            if (badgeCompletedTimers)
            {
                typeCount += finished;
            }
            if (badgeAllUnstartedTimers)
            {
                typeCount += unstarted;
            }
            else if (badgeOnUnstartedTimers && unstarted > 0)
            {
                typeCount += 1;
            }
            // Unstarted timers do not stop this count, but a finished one does: a type holding
            // only finished timers gets no empty-slot count.
            if (badgeOnEmptyTimers && running == 0 && finished == 0)
            {
                typeCount += 1;
            }

            // Example: type counts 2 and 3 give 5 when summed and 3 otherwise. total starts at 0,
            // so with no tracked types the count is 0.
            total = sumBadgeCounts ? total + typeCount : Mathf.Max(total, typeCount);
        }
        return total;
    }
}
