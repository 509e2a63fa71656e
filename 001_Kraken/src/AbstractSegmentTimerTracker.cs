/*
 * Adds a start moment to a timer tracker. The tracker counts as started only once server time
 * reaches StartTime. While it is unstarted, it schedules a callback that re-reads the stored model
 * at that moment, so the state advances without an outside update.
 */
using UnityEngine;
using System;

using JALMELIO.Utility;
using JALMELIO;

// Abstract class for trackers that have a segment of time that is not visible to the public.
public abstract class AbstractSegmentTimerTracker : AbstractTimerTracker {
    private object hiddenModel;
    protected DateTime startDateTime = DateTime.MaxValue;

    protected AbstractSegmentTimerTracker(int id, TimerType timerType, bool canBeFree, bool canBeSpedUp, bool canBeCollected) : base(id, timerType, canBeFree, canBeSpedUp, canBeCollected) {
    }

    public override bool UpdateModel(object model) {
        this.hiddenModel = model;
        // This must run before base.UpdateModel, because base.UpdateModel's CheckState calls
        // IsStarted and so reads startDateTime. With finish 1000 and duration 300, the start is
        // 700.
        startDateTime = BaseUtility.TimestampToDateTime(StartTime());
        return base.UpdateModel(model);
    }

    public virtual int StartTime() {
        return FinishTime() - GetDuration();
    }

    public override bool IsStarted() {
        DateTime now = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
        return now >= startDateTime;
    }

    protected override bool SetState(TimerState state) {
        bool success = base.SetState(state);

        if(state == TimerState.STATE_UNSTARTED) {
            if(stateTimer != null) {
                SingletonBehaviour<TimerTrackingController>.Instance.CancelScheduledCallback(stateTimer);
                stateTimer = null;
            }
            // Each SetState(UNSTARTED), whether or not the state changed, replaces the pending
            // callback with a new one for StartTime.
            stateTimer = SingletonBehaviour<TimerTrackingController>.Instance.ScheduleCallback(UpdateModelCallback, StartTime(), stateTimer);
        } else {
            // Every other state cancels the pending callback.
            if(stateTimer != null) {
                SingletonBehaviour<TimerTrackingController>.Instance.CancelScheduledCallback(stateTimer);
                stateTimer = null;
            }
        }

        return success;
    }

    public void UpdateModelCallback() {
        UpdateModel(hiddenModel);
    }
}
