/// <summary>
/// Tracks an exploration from its Exploration model, with speedup text that names the land being
/// explored. The duration is completionDate minus startDate, and the free state begins a configured
/// period before completion.
/// </summary>
public class ExplorationTimerTracker : AbstractTimerTracker
{
    private Exploration model;

    public ExplorationTimerTracker(int id, Exploration model)
        : base(id, TimerType.EXPLORATION)
    {
        this.UpdateModel(model);
    }
    public Exploration Model
    {
        get { return this.model; }
    }

    public override bool UpdateModel(object model)
    {
        this.model = (Exploration)model;
        return base.UpdateModel(model);
    }
    
    public override object[] GetSpeedupFormatParameters()
    {
        return new object[] { new LocalizedString("Land"), LandStore.Instance.GetFormattedExplorationLandID() };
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
        // Help is offered only when none has been requested for this exploration and TimerService
        // allows help requests.
        return !this.model.helpRequested && TimerService.CanRequestHelp();
    }

    public override int FreeStateTime()
    {
        // The free period comes from the FREE_SPEEDUP_PERIOD attribute: a completion at 5000 with
        // a 300-second period gives 4700.
        int freePeriodSeconds = (int)AttributeStore.Instance.Query(AttributeType.FREE_SPEEDUP_PERIOD);
        return this.model.completionDate - freePeriodSeconds;
    }

    public override int FinishTime()
    {
        return this.model.completionDate;
    }
}
