/*
 * Tracks the time until an Energy model is full, as a countdown that always counts as started. The
 * remaining time is the model's TimeToFull rounded up to whole seconds, and the finish time adds
 * that to the current server timestamp.
 */
using UnityEngine;

public class EnergyTimerTracker : AbstractTimerTracker
{
    private Energy model;

    public EnergyTimerTracker(int id, Energy model)
        : base(id, TimerType.ENERGY, canNotify: false, canSpeedup: false, isCountdownTimer: true, canRequestHelp: false)
    {
        this.UpdateModel(model);
    }

    public Energy Model
    {
        get { return this.model; }
    }

    public override bool UpdateModel(object model)
    {
        this.model = (Energy)model;
        return base.UpdateModel(model);
    }
    
    public override int GetTimeRemaining()
    {
        return (this.model == null) ? 0 : Mathf.CeilToInt(this.model.TimeToFull);
    }

    public override int GetDuration()
    {
        return this.GetTimeRemaining();
    }

    public override bool IsStarted()
    {
        return true;
    }

    public override bool CanBeHelped()
    {
        return false;
    }

    public override int FreeStateTime()
    {
        // Rounds the sum up: a server timestamp of 1000 and a TimeToFull of 12.3 give 1013. With
        // no model it returns 0.
        return (this.model == null) ? 0 : (int)System.Math.Ceiling(TimeSyncStore.Instance.CurrentServerTimestamp + this.model.TimeToFull);
    }

    public override int FinishTime()
    {
        return (this.model == null) ? 0 : (int)System.Math.Ceiling(TimeSyncStore.Instance.CurrentServerTimestamp + this.model.TimeToFull);
    }
}
