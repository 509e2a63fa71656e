
/*
 * Gives TroopHealing models a timer id, which is the troopId or 0 when it is unset, and a factory
 * for HealingTimerTracker.
 */
namespace Kraken.Timer
{
	public static class HealingTimerExtension
	{
        public static int GetID(this TroopHealing model)
        {
            return model.troopId.HasValue ? model.troopId.Value : 0;
        }

        public static AbstractTimerTracker CreateTracker(this TroopHealing model, int id)
		{
            return new HealingTimerTracker(id, model);
		}
	}
}
