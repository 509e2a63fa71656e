/// <summary>
/// Building types (Building.type, an int) by the building's name in the city; the values are
/// Building.BuildingType's, fixed by the data.
/// </summary>
public static class BuildingTypeEnum
{
    public const int TOWN_HALL = (int)Building.BuildingType.TOWNHALL;
    public const int GOLD_MINE = (int)Building.BuildingType.RESOURCE;
    public const int UNIVERSITY = (int)Building.BuildingType.RESEARCH;
    public const int TRAINING_PIT = (int)Building.BuildingType.TRAIN;
    public const int HOSPITAL = (int)Building.BuildingType.HEAL;
    public const int DRAGON_SPIRE = (int)Building.BuildingType.HERO;
    public const int CLAN_TAVERN = (int)Building.BuildingType.CLAN;
    public const int WARRITORIUM = (int)Building.BuildingType.ALLY;
    public const int TOWNWALL = (int)Building.BuildingType.DEFENCE;
}
