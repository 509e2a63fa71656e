/// <summary>
/// Realm component kinds; the values jump from 5 to 10 for site reinforcement.
/// </summary>
public enum RealmComponentType
{
    TROOP = 1,
    DRAGON = 2,
    SPELL = 3,
    RESOURCE = 4,
    INJURED_TROOP = 5,
    SITE_REINFORCEMENT_CAP = 10,
    SITE_REINFORCEMENT_SIZE = 11
}
