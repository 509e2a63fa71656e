
/*
 * Gives HeroRankTimer models a timer id, which is their heroType, and a factory for
 * HeroRankTimerTracker.
 */
namespace Kraken.Timer
{
    public static class HeroRankTimerExtension
    {
        public static int GetID(this HeroRankTimer model)
        {
            return model.heroType;
        }

        public static AbstractTimerTracker CreateTracker(this HeroRankTimer model, int id)
        {
            return new HeroRankTimerTracker(id, model);
        }
    }
}
