/// <summary>
/// User march types start at 200, with 204 not used. NONE = 999999999 still fits in an int.
/// </summary>
public enum MarchType
{
    ALL = 0,
    /// <summary>
    /// A hero's location outside a march carries the site type: its own city (id = user id) or a
    /// land camp it attacks (id = land pve id), as SiteType.USER_CITY and SiteType.LAND_PVE.
    /// </summary>
    CITY = 100,
    LIVE_WORLD = 10001,
    USER_OFFENSIVE_STATIC = 200,
    USER_SCOUTING = 201,
    USER_CASTING = 202,
    USER_DEFENSIVE = 203,
    USER_RESOURCE = 205,
    USER_GATHERING = 206,
    USER_RALLY_JOIN = 207,
    USER_OFFENSIVE_DYNAMIC = 208,
    USER_STATIONING_RALLY_JOIN = 209,
    NONE = 999999999
}
