/// <summary>
/// Quest kinds. The DURATION names share 6 and 7 with the TIMER names, so each pair compares equal.
/// </summary>
public enum QuestType
{
    NON_QUEST = 0,
    CITY_QUEST = 1,
    REALM_QUEST = 3,
    STORY_QUEST = 4,
    CITY_TIMER_QUEST = 6,
    CLAN_TIMER_QUEST = 7,
    CITY_DURATION_QUEST = 6,
    CLAN_DURATION_QUEST = 7
}
