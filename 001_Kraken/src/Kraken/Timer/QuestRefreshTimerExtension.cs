/*
 * Builds a quest refresh tracker, falling back to QuestStore's current questInfo when no model is
 * passed.
 */
using UnityEngine;


namespace Kraken.Timer
{
    public static class QuestRefreshTimerExtension
    {
        public static AbstractTimerTracker CreateTracker(QuestInfo model, TimerType timerType, int id)
        {
            if (model == null)
            {
                model = QuestStore.Instance.questInfo;
            }
            return new QuestRefreshTimerTracker(id, timerType, model);
        }
    }
}
