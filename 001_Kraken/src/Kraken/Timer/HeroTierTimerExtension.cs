
/*
 * Gives HeroTierTimer models a timer id, which is their heroType, and a factory for
 * HeroTierTimerTracker.
 */
namespace Kraken.Timer
{
    public static class HeroTierTimerExtension
    {
        public static int GetID(this HeroTierTimer model)
        {
            return model.heroType;
        }

        public static AbstractTimerTracker CreateTracker(this HeroTierTimer model, int id)
        {
            return new HeroTierTimerTracker(id, model);
        }
    }
}
