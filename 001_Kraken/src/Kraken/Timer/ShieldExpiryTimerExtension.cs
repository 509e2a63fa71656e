
/*
 * Builds the two shield trackers for a UserCity: one counts to shield expiry and the other counts
 * to the end of shield prevention.
 */
namespace Kraken.Timer
{
    public static class ShieldExpiryTimerExtension
    {
        public static AbstractTimerTracker CreateTracker(this UserCity model, int id)
        {
            return new ShieldExpiryTimerTracker(id, model);
        }
        public static AbstractTimerTracker CreatePreventionExpiryTracker(this UserCity model, int id)
        {
            return new ShieldPreventionExpiryTimerTracker(id, model);
        }
    }
}
