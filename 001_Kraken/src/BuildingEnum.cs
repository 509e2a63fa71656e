/// <summary>
/// Building types (Building.type) named by the city action each one offers; the values are
/// Building.BuildingType's, fixed by the data.
/// </summary>
public enum BuildingEnum
{
    STORY = (int)Building.BuildingType.TOWNHALL,
    RESOURCE = (int)Building.BuildingType.RESOURCE,
    RESEARCH = (int)Building.BuildingType.RESEARCH,
    TRAINING = (int)Building.BuildingType.TRAIN,
    HEAL = (int)Building.BuildingType.HEAL,
    HERO = (int)Building.BuildingType.HERO,
    CLAN_CHEST = (int)Building.BuildingType.CLAN,
    CLAN_RALLY = (int)Building.BuildingType.ALLY,
    CLAN_HELP = (int)Building.BuildingType.DEFENCE
}
