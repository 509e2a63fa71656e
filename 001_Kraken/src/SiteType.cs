/// <summary>
/// Site kinds; LAND_PVE at 10001 sits apart from the 100s.
/// </summary>
public enum SiteType
{
    USER_CITY = 100,
    WORLD_PVE = 101,
    RESOURCE_NODE = 102,
    WONDER_MAJOR = 110,
    WONDER_SUB = 111,
    LAND_PVE = 10001
}
