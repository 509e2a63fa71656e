
namespace Kraken.Timer
{
    public static class TrainingTimerExtension
    {
        public static int GetID(this TroopTraining model)
        {
            // The troop id serves as the tracker id.
            return model.troopId;
        }

        public static AbstractTimerTracker CreateTracker(this TroopTraining model, int id)
        {
            return new TrainingTimerTracker(id, model);
        }
    }
}
