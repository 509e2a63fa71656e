/*
 * Counts down to the end of a city's shield prevention from a UserCity model. An indefinite
 * prevention is reported through IsIndefinite and is not treated as started, so its duration and
 * times are 0.
 */
using UnityEngine;

public class ShieldPreventionExpiryTimerTracker : AbstractTimerTracker
{
    private UserCity model;

    public ShieldPreventionExpiryTimerTracker(int id, UserCity model)
        : base(id, TimerType.SHIELD_PREVENTION_EXPIRY, canNotify: false, canSpeedup: false, isCountdownTimer: true, canRequestHelp: false)
    {
        UpdateModel(model);
    }

    public override bool UpdateModel(object model)
    {
        this.model = (UserCity)model;
        return base.UpdateModel(model);
    }

    public override int GetDuration()
    {
        if (this.model == null || this.IsIndefinite())
        {
            return 0;
        }
        // Remaining seconds are floored and clamped at zero, so an expiry that has passed gives 0.
        return Mathf.Max(Mathf.FloorToInt((float)this.model.timeToShieldPreventionExpiry().TotalSeconds), 0);
    }

    public override bool IsIndefinite()
    {
        return this.model != null && this.model.isShieldPreventionIndefinite();
    }

    public override bool IsStarted()
    {
        return this.model != null && !this.IsIndefinite();
    }

    public override bool CanBeHelped()
    {
        return false;
    }

    public override int FreeStateTime()
    {
        // IsStarted guards the .Value read: it is false with no model or with an indefinite
        // prevention.
        return this.IsStarted() ? this.model.shieldPreventionExpiryTime.Value : 0;
    }

    public override int FinishTime()
    {
        return this.IsStarted() ? this.model.shieldPreventionExpiryTime.Value : 0;
    }
}
