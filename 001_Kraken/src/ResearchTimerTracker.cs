/*
 * Tracks a research timer from a Research model, with speedup text that names the research
 * requirement from the tech tree and shows the research level. The duration runs from startDate to
 * completionDate. Help can be requested, speedup tokens are allowed, and the free state begins a
 * configured period before completion.
 */
using UnityEngine;

public class ResearchTimerTracker : AbstractTimerTracker
{
    #region members

    protected Research model;

    #endregion

    public ResearchTimerTracker(int id, Research model)
        : base(id, TimerType.RESEARCH)
    {
        this.UpdateModel(model);
    }

    public Research Model
    {
        get { return this.model; }
    }

    public override bool UpdateModel(object model)
    {
        this.model = (Research)model;

        if (this.model != null)
        {
            Requirement requirement;
            TechTreeStore.Instance.techTree.requirements.TryGetValue(this.model.researchId, out requirement);

            // Any non-null model resets SpeedupIcon to null before the base update runs.
            SpeedupIcon = null;
        }

        return base.UpdateModel(model);
    }

    public override object[] GetSpeedupFormatParameters()
    {
        if (this.model != null)
        {
            // GetValueOrNull gives null for an unknown researchId, so the name falls back to the
            // localized Unknown.
            Requirement requirement = TechTreeStore.Instance.techTree.requirements.GetValueOrNull(model.researchId);
            return new object[] { requirement != null ? requirement.name : (string)new LocalizedString("Unknown"), this.model.level };
        }

        return new object[] { new LocalizedString("Unknown"), "1" };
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
        return !this.model.helpRequested && TimerService.CanRequestHelp();
    }

    public override int FreeStateTime()
    {
        // With a FREE_SPEEDUP_PERIOD of 300 and completion at 5000, the free state starts at 4700.
        int freePeriodSeconds = (int)AttributeStore.Instance.Query(AttributeType.FREE_SPEEDUP_PERIOD);
        return this.model.completionDate - freePeriodSeconds;
    }

    public override int FinishTime()
    {
        return this.model.completionDate;
    }

    public override bool CanUseSpeedupTokens()
    {
        return true;
    }
}
