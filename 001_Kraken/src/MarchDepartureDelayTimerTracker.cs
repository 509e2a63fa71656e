/// <summary>
/// Reuses MarchTimerTracker for the wait before a delayed march leaves, timing from departureTime
/// to sourceTime instead of to arrival.
/// </summary>
public class MarchDepartureDelayTimerTracker : MarchTimerTracker
{
    #region creation

    public MarchDepartureDelayTimerTracker(int id, TimerType timerType, March model)
        : base(id, timerType: timerType, model: model)
    {
    }

    #endregion

    /*
     * Abstract functions
     */

    public override int GetDuration()
    {
        return this.model != null ? this.model.sourceTime - this.model.departureTime : 1;
    }

    public override bool IsStarted()
    {
        // Counts as started only for an outgoing march whose source time differs from its
        // departure time. base.IsStarted runs first and already rules out a null model.
        return base.IsStarted()
            && !this.model.returning
            && !(this.model.sourceTime == this.model.departureTime);
    }

    public override int FreeStateTime()
    {
        return this.model != null ? this.model.sourceTime : 0;
    }

    public override int FinishTime()
    {
        return this.model != null ? this.model.sourceTime : 0;
    }
}
