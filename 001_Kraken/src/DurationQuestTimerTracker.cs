/// <summary>
/// Tracks an active duration quest as a countdown timer, reading its length and completion time
/// from a DurationQuest model that UpdateModel swaps in. The quest counts as started once its
/// startDate is set.
/// </summary>
public class DurationQuestTimerTracker : AbstractTimerTracker
{
    private DurationQuest model;

    public DurationQuestTimerTracker(int id, TimerType timerType, DurationQuest model)
        : base(id, timerType, canNotify: false, canSpeedup: false, isCountdownTimer: true, canRequestHelp: false)
    {
        this.UpdateModel(model);
    }

    public override bool UpdateModel(object model)
    {
        this.model = (DurationQuest)model;
        return base.UpdateModel(model);
    }

    public override int GetDuration()
    {
        return this.model != null ? this.model.duration.Value : 0;
    }

    public override bool IsStarted()
    {
        return this.model != null ? this.model.startDate.HasValue : false;
    }

    public override bool CanBeHelped()
    {
        return false;
    }

    public override int FreeStateTime()
    {
        // Reads completionDate.Value directly, so it needs a model whose completionDate is set.
        return this.model.completionDate.Value;
    }

    public override int FinishTime()
    {
        return this.model.completionDate.Value;
    }
}
