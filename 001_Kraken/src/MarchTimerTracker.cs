/// <summary>
/// Tracks a march from its March model, which is exposed through a public property that subclasses
/// also use. Speedup is enabled with a fixed cost read from the model rather than a dynamic one,
/// and the march ends at arrivalTime.
/// </summary>
public class MarchTimerTracker : AbstractTimerTracker
{
    #region properties

    public March model { get; private set; }

    #endregion

    public MarchTimerTracker(int id, TimerType timerType, March model)
        : base(id, timerType: timerType, canNotify: false, canSpeedup: true, isCountdownTimer: false, canRequestHelp: false)
    {
        this.UpdateModel(model);
    }

    /*
     * Abstract functions
     */

    public override bool UpdateModel(object model)
    {
        this.model = (March)model;
        return base.UpdateModel(model);
    }

    public override int GetDuration()
    {
        if (this.model == null)
        {
            return 1;
        }
        else if (this.model.isRallyInitiator && this.model.delayed && !this.model.returning)
        {
            return this.model.arrivalTime - this.model.sourceTime;
        }
        else
        {
            return this.model.arrivalTime - this.model.departureTime;
        }
    }

    public override bool IsStarted()
    {
        // A stationing march is not treated as running.
        return this.model != null && !this.model.isStationing;
    }

    public override bool CanBeHelped()
    {
        return false;
    }

    public override bool IsDynamicSpeedupCost()
    {
        return false;
    }

    public override int GetSpeedupCost()
    {
        return this.model != null ? this.model.speedupCost : 0;
    }

    public override int FreeStateTime()
    {
        return this.model != null ? this.model.arrivalTime : 0;
    }

    public override int FinishTime()
    {
        return this.model != null ? this.model.arrivalTime : 0;
    }
}
