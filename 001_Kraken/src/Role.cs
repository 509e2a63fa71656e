/// <summary>
/// Group roles: OWNER is 1, PENDING is 4, and the ranked roles run from 110 to 140.
/// </summary>
public enum Role
{
    OWNER = 1,
    VP_OF_CONQUEST = 110,
    SIEGE_SUPERVISOR = 120,
    ASSISTANT_PILLAGER = 130,
    JUNIORY_ASSOCIATE_PEON = 140,
    PENDING = 4
}
