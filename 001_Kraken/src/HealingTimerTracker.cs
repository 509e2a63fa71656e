/// <summary>
/// Tracks troop healing from a TroopHealing model, with speedup allowed and notification off. The
/// duration is completionDate minus startDate, or 1 with no model. Both the free state time and the
/// finish time equal completionDate, with no free period subtracted as it is in the trackers that
/// query FREE_SPEEDUP_PERIOD.
/// </summary>
public class HealingTimerTracker : AbstractTimerTracker
{
    private TroopHealing model;

    public HealingTimerTracker(int id, TroopHealing model)
        : base(id, TimerType.HEALING, canNotify: false, canSpeedup: true)
    {
        this.UpdateModel(model);
    }

    public TroopHealing Model
    {
        get { return this.model; }
    }

    public override bool UpdateModel(object model)
    {
        this.model = (TroopHealing)model;
        return base.UpdateModel(model);
    }

    public override int GetDuration()
    {
        return this.model != null ? this.model.completionDate - this.model.startDate : 1;
    }

    public override bool IsStarted()
    {
        return this.model != null;
    }

    public override bool CanBeHelped()
    {
        return false;
    }

    public override int FreeStateTime()
    {
        return model.completionDate;
    }

    public override int FinishTime()
    {
        return model.completionDate;
    }
}
