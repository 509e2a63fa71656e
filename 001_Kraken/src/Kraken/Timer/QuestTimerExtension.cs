/*
 * Builds a quest countdown tracker. With no model, it finds the quest in QuestStore by id,
 * choosing the quest class from the timer type: city timer, clan timer, realm or story.
 */
using UnityEngine;


namespace Kraken.Timer
{
    public static class QuestTimerExtension
    {
        public static AbstractTimerTracker CreateTracker(TimerQuest model, TimerType timerType, int id)
        {
            QuestStore store = QuestStore.Instance;

            // A timer type outside these four leaves the model null, and the tracker is built
            // anyway without any logging.
            if (model == null)
            {
                if (timerType == TimerType.QUESTING_CITY_TIMER_QUEST_ACTIVE)
                {
                    model = store.FindQuest<CityTimerQuest>(id);
                }
                else if (timerType == TimerType.QUESTING_CLAN_TIMER_QUEST_ACTIVE)
                {
                    model = store.FindQuest<ClanTimerQuest>(id);
                }
                else if (timerType == TimerType.QUESTING_REALM_QUEST_ACTIVE)
                {
                    model = store.FindQuest<RealmQuest>(id);
                }
                else if (timerType == TimerType.QUESTING_STORY_QUEST_ACTIVE)
                {
                    model = store.FindQuest<StoryQuest>(id);
                }
            }
            return new QuestTimerTracker(id, timerType, model);
        }
    }
}
