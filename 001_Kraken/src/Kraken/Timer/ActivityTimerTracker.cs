/*
 * Tracks an Activity from being scheduled or started until its end, with no free stage, no speedup
 * cost and no help. The extension builds a tracker from an Activity.
 */
using UnityEngine;
using UnityEngine.Events;


using JALMELIO;
using Kraken.Timer;

// Timer tracker for Activity Timers
public class ActivityTimerTracker : AbstractTimerTracker {
    private Activity model;
    /// <summary>
    /// Six arguments bind to the positional base constructor, so free, speedup, finished state and
    /// tutorial tracking are all off.
    /// </summary>
    public ActivityTimerTracker(int id, TimerType timerType, Activity model) : base(id, timerType, false, false, false, false) {
        UpdateModel(model);
    }

    public override bool UpdateModel(object model) {
        this.model = (Activity)model;
        return base.UpdateModel(model);
    }

    public override int GetDuration() {
        if(model != null) {
            // A scheduled activity lasts until its scheduled time, measured from now; a started
            // one spans its recorded start to its end.
            if(model.IsScheduled) {
                return (int)(model.ScheduledDateTime.Value - Singleton<TimeSyncStore>.Instance.CurrentServerTime).TotalSeconds;
            } else if(model.IsStarted) {
                return model.endTime.Value - model.startTime.Value;
            }
        }
        return 1;
    }

    public override bool IsStarted() {
        return model != null && (model.IsScheduled || model.IsStarted);
    }

    public override bool CanBeHelped() {
        return false;
    }

    public override bool IsDynamicSpeedupCost() {
        return false;
    }

    public override int GetSpeedupCost() {
        return 0;
    }

    public override int FreeStateTime() {
        if(model == null) {
            return 0;
        }
        // Free and finish are the same moment: the end time once started, else the scheduled time,
        // else 0. Because CheckState tests finish first, the FREE state is never shown.
        return model.IsStarted && model.endTime.HasValue ? model.endTime.Value : (model.IsScheduled ? model.scheduledTime.Value : 0);
    }
    public override int FinishTime() {
        if(model == null) {
            return 0;
        }
        return model.IsStarted && model.endTime.HasValue ? model.endTime.Value : (model.IsScheduled ? model.scheduledTime.Value : 0);
    }
}

namespace Kraken.Timer {
    public static class ActivityTimerExtension {
        static public AbstractTimerTracker CreateTracker(this Activity model, TimerType timerType, int id) {
            return new ActivityTimerTracker(id, timerType, model);
        }
    }
}
