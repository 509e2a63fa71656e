/// <summary>
/// Targets that attributes can apply to. AttributeHelper annotates each one with a name prefix, a
/// list of other targets, or both. The single targets form a chain. Each TROOP_TYPE and
/// TROOP_FORMATION value lists TROOPS, TROOPS lists TROOPS_AND_HERO, and that lists GENERAL, whose
/// prefix is empty. UNKNOWN has no annotation.
/// </summary>
public enum AttributeTarget
{
    UNKNOWN = 0,
    [AttributeHelper("")] GENERAL = 1,
    [AttributeHelper("MARCH_", new object[] {AttributeTarget.GENERAL})] TROOPS_AND_HERO = 2,
    [AttributeHelper("TROOP_", new object[] {AttributeTarget.TROOPS_AND_HERO})]
    TROOPS = 3,
    [AttributeHelper("TROOP_TYPE1_", new object[] {AttributeTarget.TROOPS})] TROOP_TYPE1 = 4,
    [AttributeHelper("TROOP_TYPE2_", new object[] {AttributeTarget.TROOPS})] TROOP_TYPE2 = 5,
    [AttributeHelper("TROOP_FORMATION1_", new object[] {AttributeTarget.TROOPS})] TROOP_FORMATION1 = 6,
    [AttributeHelper("TROOP_FORMATION2_", new object[] {AttributeTarget.TROOPS})] TROOP_FORMATION2 = 7,
    [AttributeHelper("TROOP_FORMATION3_", new object[] {AttributeTarget.TROOPS})] TROOP_FORMATION3 = 8,
    /// <summary>
    /// The PER_ entries give a prefix but list no other targets.
    /// </summary>
    [AttributeHelper("PER_TROOP_")] PER_TROOP = 9,
    [AttributeHelper("PER_BIOME_")] PER_BIOME = 10,
    [AttributeHelper("PER_PVE_LEVEL_")] PER_PVE_LEVEL = 11,
    [AttributeHelper("PER_HERO_BIOME_")] PER_HERO_BIOME = 12,
    /// <summary>
    /// Combined targets 13 to 18 give no prefix, only their troop type and formation; for example,
    /// TROOP_TYPE2_FORMATION3 lists TROOP_TYPE2 and TROOP_FORMATION3.
    /// </summary>
    [AttributeHelper(new object[] {AttributeTarget.TROOP_TYPE1, AttributeTarget.TROOP_FORMATION1})]
    TROOP_TYPE1_FORMATION1 = 13,
    [AttributeHelper(new object[] {AttributeTarget.TROOP_TYPE1, AttributeTarget.TROOP_FORMATION2})]
    TROOP_TYPE1_FORMATION2 = 14,
    [AttributeHelper(new object[] {AttributeTarget.TROOP_TYPE1, AttributeTarget.TROOP_FORMATION3})]
    TROOP_TYPE1_FORMATION3 = 15,
    [AttributeHelper(new object[] {AttributeTarget.TROOP_TYPE2, AttributeTarget.TROOP_FORMATION1})]
    TROOP_TYPE2_FORMATION1 = 16,
    [AttributeHelper(new object[] {AttributeTarget.TROOP_TYPE2, AttributeTarget.TROOP_FORMATION2})]
    TROOP_TYPE2_FORMATION2 = 17,
    [AttributeHelper(new object[] {AttributeTarget.TROOP_TYPE2, AttributeTarget.TROOP_FORMATION3})]
    TROOP_TYPE2_FORMATION3 = 18,
}

/// <summary>
/// A default instance has target UNKNOWN, index 0 and a null multiplier.
/// </summary>
public struct IndexedAttributeTarget
{
    public AttributeTarget target;
    public int index;

    public int? multiplier;
}
