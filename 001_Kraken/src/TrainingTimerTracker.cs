/// <summary>
/// Tracks troop training from a TroopTraining model, with speedup allowed and notification off. The
/// duration is completionDate minus startDate, or 1 with no model. Both the free state time and the
/// finish time equal completionDate, with no free period subtracted.
/// </summary>
public class TrainingTimerTracker : AbstractTimerTracker
{
    private TroopTraining model;

    public TrainingTimerTracker(int id, TroopTraining model)
        : base(id, TimerType.TRAINING, canNotify: false, canSpeedup: true)
    {
        this.UpdateModel(model);
    }

    public TroopTraining Model
    {
        get { return this.model; }
    }

    public override bool UpdateModel(object model)
    {
        this.model = (TroopTraining)model;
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
