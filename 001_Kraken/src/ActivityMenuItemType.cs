/// <summary>
/// One entry of the activity menu per kind of city activity, in the order the menu lists them.
/// </summary>
public enum ActivityMenuItemType
{
    ACTIVITY_CONSTRUCTION,
    ACTIVITY_EXPLORATION,
    ACTIVITY_RESEARCH,
    ACTIVITY_TROOP_TRAINING,
    ACTIVITY_TROOP_HEALING,
    ACTIVITY_HERO_UPGRADE,
    ACTIVITY_CITY_TIMER_QUEST,
    ACTIVITY_CLAN_TIMER_QUEST
}
