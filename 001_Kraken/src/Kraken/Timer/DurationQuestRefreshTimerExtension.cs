/*
 * Builds a duration quest refresh tracker for the given timer type, falling back to
 * DurationQuestStore's current QuestInfo when the model is null.
 */
using UnityEngine;


namespace Kraken.Timer
{
    public static class DurationQuestRefreshTimerExtension
    {
        public static AbstractTimerTracker CreateTracker(DurationQuestInfo model, TimerType timerType, int id)
        {
            if (model == null)
            {
                model = DurationQuestStore.Instance.QuestInfo;
            }
            return new DurationQuestRefreshTimerTracker(id, timerType, model);
        }
    }
}
