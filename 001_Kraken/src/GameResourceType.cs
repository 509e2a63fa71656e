/// <summary>
/// The four resources of a cost (res1..res4), numbered like ResourceType.
/// </summary>
public enum GameResourceType
{
    GOLD = 1,
    FOOD = 2,
    STONE = 3,
    WOOD = 4
}
