/// <summary>
/// Rarity of an experience unit (ExperienceUnit.rarity); any other value shows as common.
/// </summary>
public enum ExperienceUnitRarity
{
    EXP_RARE = 2,
    EXP_EPIC = 3
}
