/*
 * Tracks an active timer quest as a countdown from a TimerQuest model, counting it as started once
 * completionDate is set.
 */
using UnityEngine;

public class QuestTimerTracker : AbstractTimerTracker
{
    private TimerQuest model;

    public QuestTimerTracker(int id, TimerType timerType, TimerQuest model)
        : base(id, timerType, canNotify: false, canSpeedup: false, isCountdownTimer: true, canRequestHelp: false)
    {
        this.UpdateModel(model);
    }

    public override bool UpdateModel(object model)
    {
        this.model = (TimerQuest)model;
        return base.UpdateModel(model);
    }

    public override int GetDuration()
    {
        // The duration comes straight from the quest's duration, or is 1 with no model.
        return this.model != null ? this.model.duration.Value : 1;
    }

    public override bool IsStarted()
    {
        return this.model != null ? this.model.completionDate.HasValue : false;
    }

    public override bool CanBeHelped()
    {
        return false;
    }

    public override int FreeStateTime()
    {
        // Both ends of the timer lie 2 past completionDate. This needs a model with completionDate
        // set, because .Value is read directly.
        return this.model.completionDate.Value + 2;
    }

    public override int FinishTime()
    {
        return this.model.completionDate.Value + 2;
    }
}
