
/*
 * Adds a factory that wraps an Exploration model in an ExplorationTimerTracker with the given id.
 */
namespace Kraken.Timer
{
    public static class ExplorationTimerExtension
    {
        public static AbstractTimerTracker CreateTracker(this Exploration model, int id)
        {
            return new ExplorationTimerTracker(id, model);
        }
    }
}
