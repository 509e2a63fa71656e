/// <summary>
/// Realm map biomes; Unknown is 0 and Empty is 1.
/// </summary>
public enum RealmMapBiome
{
    Unknown = 0,
    Empty = 1,
    Grasslands = 2,
    Badlands = 3,
    Swamp = 4,
    Tundra = 5,
    Beach = 6,
    Volcanic = 7,
    Water = 8
}
