/*
 * Builds a duration quest countdown tracker. When no model is passed, it looks the quest up in
 * DurationQuestStore by id, under the city or clan quest type that matches the timer type.
 */
using JALMELIO.Utility;


namespace Kraken.Timer
{
    public static class DurationQuestTimerExtension
    {
        public static AbstractTimerTracker CreateTracker(DurationQuest model, TimerType timerType, int id)
        {
            DurationQuestStore store = DurationQuestStore.Instance;

            if (model == null)
            {
                if (timerType == TimerType.QUESTING_CITY_DURATION_QUEST_ACTIVE)
                {
                    model = store.FindQuest(QuestType.CITY_TIMER_QUEST, id);
                }
                else if (timerType == TimerType.QUESTING_CLAN_DURATION_QUEST_ACTIVE)
                {
                    model = store.FindQuest(QuestType.CLAN_TIMER_QUEST, id);
                }
                else
                {
                    // Any other timer type is logged as an error, and a tracker is still built
                    // around the null model.
                    Logging.LogError("Invalid duration quest timer type " + timerType.ToString());
                }
            }
            return new DurationQuestTimerTracker(id, timerType, model);
        }
    }
}
