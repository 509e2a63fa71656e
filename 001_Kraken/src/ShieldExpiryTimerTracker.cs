/*
 * Counts down to a city's shield expiry from a UserCity model, and is always treated as started.
 */
using UnityEngine;

public class ShieldExpiryTimerTracker : AbstractTimerTracker
{
    private UserCity model;

    public ShieldExpiryTimerTracker(int id, UserCity model)
        : base(id, TimerType.SHIELD_EXPIRY, canNotify: false, canSpeedup: false, isCountdownTimer: true, canRequestHelp: false)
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
        // Remaining seconds are floored and then clamped at zero: 7.9 gives 7, and an expired
        // shield at -5.2 gives 0.
        return (this.model == null) ? 0 : Mathf.Max(Mathf.FloorToInt((float)this.model.timeToShieldExpiry().TotalSeconds), 0);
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
        // The free state and the finish both fall at shieldExpiryTime, or at 0 with no model.
        return (this.model == null) ? 0 : this.model.shieldExpiryTime;
    }

    public override int FinishTime()
    {
        return (this.model == null) ? 0 : this.model.shieldExpiryTime;
    }
}
