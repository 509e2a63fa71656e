/// <summary>
/// Notice kinds. The numbering leaves gaps at 7–8, 15–38, 40 and 49–998, so those numbers cast to
/// unnamed values. IAP_COMPLETE sits alone at 999.
/// </summary>
public enum NoticeType
{
    IMPORTANT_NEWS = 0,
    MESSAGE = 1,
    COMBAT = 2,
    SCOUT = 3,
    ALLY_SOLD = 4,
    ALLY_HIRE = 5,
    ALLY_REFUND = 6,
    GROUP_MESSAGE = 9,
    GROUP_ALERT = 10,
    TROOPS_RECEIVED = 11,
    SPEEDUP_RECEIVED = 12,
    RESOURCES_RECEIVED = 13,
    DEFENDED_CITY_UNDER_ATTACK = 14,
    ALLY_DROP = 39,
    GATHERING = 41,
    SCOUTED = 42,
    OFFENSIVE_REINFORCEMENT = 43,
    DEFENSIVE_REINFORCEMENT = 44,
    DEFENSIVE_REINFORCEMENT_RETURNED = 45,
    RESOURCES_RETURNED = 46,
    CLAN_CHEST_RECEIVED = 47,
    CASTING_RESULT = 48,
    IAP_COMPLETE = 999
}
