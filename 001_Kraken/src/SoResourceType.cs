/// <summary>
/// GOLD, FOOD and STONE share the values 1–3 in both enums, but value 4 differs between them.
/// </summary>
public enum ResourceType
{
    GOLD = 1,
    FOOD = 2,
    STONE = 3,
    EVENT = 4
};

public enum ExtendedResourceType
{
    JEWEL = 0,
    GOLD = 1,
    FOOD = 2,
    STONE = 3,
    VILLAGER = 4,
}
