
/*
 * Gives Research models a timer id, which is their researchId, and a factory for
 * ResearchTimerTracker.
 */
namespace Kraken.Timer
{
    public static class ResearchTimerExtension
    {
        public static int GetID(this Research model)
        {
            return model.researchId;
        }

        public static AbstractTimerTracker CreateTracker(this Research model, int id)
        {
            return new ResearchTimerTracker(id, model);
        }
    }
}
