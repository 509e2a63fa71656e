/*
 * Two trackers share one CompetitionInstance. CompetitionTimerTracker covers the progression phase
 * from its start date to its end date. CompetitionCooldownTimerTracker covers the time up to the
 * cooldown end plus a random delay. Both count as started once the model's started flag is set,
 * cannot turn free or be helped, and treat a missing end date as int.MaxValue, which keeps the
 * finish out of reach; the extensions create either tracker and read the instance id.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System;

using JALMELIO.Extension;
using JALMELIO.Utility;
using JALMELIO;

using UnityEngine;

using ActionMap = System.Collections.Generic.Dictionary<string, System.Delegate>;

using Kraken.Timer;

// Timer Tracker for Competition Timers
// Segmented Timer
public class CompetitionTimerTracker : AbstractSegmentTimerTracker {
    private CompetitionInstance model;

    public CompetitionTimerTracker(int id, CompetitionInstance model) : base(id, TimerType.COMPETITION, false, false, false) {
        UpdateModel(model);
        CheckState();
    }

    public CompetitionInstance Model {
        get { return model; }
    }

    public override bool UpdateModel(object model) {
        this.model = (CompetitionInstance)model;
        return base.UpdateModel(model);
    }

    // Utilities -------------------------------------------
    public override int GetDuration() {
        if(model == null) {
            return 1;
        }
        return model.progressionEndDate.HasValue ? model.progressionEndDate.Value - model.progressionStartDate : int.MaxValue;
    }
    public override bool IsStarted() {
        // Replaces the segment base's time check, so startDateTime only decides when the start
        // callback is scheduled.
        return model != null && model.started;
    }
    public override bool CanBeHelped() {
        return false;
    }

    // Override here is a little confusing but it is correct
    public override int StartTime() {
        // Without an end date, the segment base would compute int.MaxValue minus int.MaxValue,
        // which is 0. Returning progressionStartDate keeps the scheduled start right in either
        // case.
        return model != null ? model.progressionStartDate : int.MaxValue;
    }
    public override int FreeStateTime() {
        // Free equals finish, so FREE is never shown.
        return !model.progressionEndDate.HasValue ? int.MaxValue : model.progressionEndDate.Value;
    }
    public override int FinishTime() {
        return !model.progressionEndDate.HasValue ? int.MaxValue : model.progressionEndDate.Value;
    }

    protected override bool IsNotifyingTicksForState(TimerState timerState) {
        // Decided by the tracker's current state rather than the argument: unstarted or finished
        // means ticks are notified.
        if(state == TimerState.STATE_UNSTARTED || state == TimerState.STATE_FINISHED) {
            return true;
        }
        return base.IsNotifyingTicksForState(timerState);
    }
}

public class CompetitionCooldownTimerTracker : AbstractTimerTracker {
    public const float MAX_DELAY_TIME = 15.0f;

    private CompetitionInstance model;
    int delayTime;

    public CompetitionCooldownTimerTracker(int id, CompetitionInstance model) : base(id, TimerType.COMPETITION_COOLDOWN, false, false, false, false) {
        UpdateModel(model);
        // Drawn after the first UpdateModel, so the dates computed during construction lack the
        // delay until the model is updated again. The product is truncated to whole seconds from 0
        // up to 15.
        delayTime = (int)(UnityEngine.Random.value * MAX_DELAY_TIME);
    }

    public override bool UpdateModel(object model) {
        this.model = (CompetitionInstance)model;
        return base.UpdateModel(model);
    }

    // Utilities -------------------------------------------
    public override int GetDuration() {
        if(model != null) {
            if(model.cooldownEndDate.HasValue) {
                // With progressionStartDate 1,000, cooldownEndDate 5,000 and a delay of 7, the
                // duration is 4,007 seconds.
                return (model.cooldownEndDate.Value + delayTime) - model.progressionStartDate;
            }
            return int.MaxValue;
        }
        return 1;
    }
    public override bool IsStarted() {
        return model != null && model.started;
    }
    public override bool CanBeHelped() {
        return false;
    }
    public override int FreeStateTime() {
        return !model.cooldownEndDate.HasValue ? int.MaxValue : model.cooldownEndDate.Value + delayTime;
    }
    public override int FinishTime() {
        return !model.cooldownEndDate.HasValue ? int.MaxValue : model.cooldownEndDate.Value + delayTime;
    }
}

namespace Kraken.Timer {
    public static class CompetitionTimerExtension {
        static public int GetID(this CompetitionInstance model) {
            return model.instanceId;
        }

        static public AbstractTimerTracker CreateTracker(this CompetitionInstance model, int id) {
            return new CompetitionTimerTracker(id, model);
        }
        static public AbstractTimerTracker CreateCooldownTracker(this CompetitionInstance model, int id) {
            return new CompetitionCooldownTimerTracker(id, model);
        }
    }
}
