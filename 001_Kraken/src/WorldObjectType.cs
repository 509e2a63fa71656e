/// <summary>
/// Site object types of the world objects whose instance data is fetched on its own.
/// </summary>
public static class WorldObjectType
{
    public const int WorldPveObject = (int)SiteType.WORLD_PVE;
    public const int WorldNodeObject = (int)SiteType.RESOURCE_NODE;
}
