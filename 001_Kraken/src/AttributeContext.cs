/*
 * Serializable enum of attribute contexts, each member except UNKNOWN tagged with an
 * AttributeHelper attribute that takes a string prefix, other members of this same enum, or both.
 * Single contexts pass NONE as their one related value, compound ones such as PVP_ATTACKER pass
 * their two parts, and POWER_ALL passes four power contexts with no prefix. Only UNKNOWN has an
 * explicit value, so each later member numbers upward from it in declaration order, and inserting
 * a member mid-list renumbers all that follow.
 */
using System;

[Serializable]
public enum AttributeContext
{
    /// <summary>
    /// Zero is the default for an unset field and carries no AttributeHelper; NONE follows as 1.
    /// </summary>
    UNKNOWN = 0,
    [AttributeHelper("")]
    NONE,
    [AttributeHelper("PVP_", AttributeContext.NONE)]
    PVP,
    [AttributeHelper("PVE_", AttributeContext.NONE)]
    PVE,
    [AttributeHelper("ATTACKER_", AttributeContext.NONE)]
    ATTACKER,
    [AttributeHelper("DEFENDER_", AttributeContext.NONE)]
    DEFENDER,
    /// <summary>
    /// Compound members list their two component contexts, and the prefix joins the two component
    /// prefixes, as PVP_ plus ATTACKER_.
    /// </summary>
    [AttributeHelper("PVP_ATTACKER_", AttributeContext.PVP, AttributeContext.ATTACKER)]
    PVP_ATTACKER,
    [AttributeHelper("PVP_DEFENDER_", AttributeContext.PVP, AttributeContext.DEFENDER)]
    PVP_DEFENDER,
    [AttributeHelper("PVE_ATTACKER_", AttributeContext.PVE, AttributeContext.ATTACKER)]
    PVE_ATTACKER,
    [AttributeHelper("PVE_DEFENDER_", AttributeContext.PVE, AttributeContext.DEFENDER)]
    PVE_DEFENDER,
    /// <summary>
    /// Shares the ATTACKER_ prefix with ATTACKER, as MARCH_DEFENDER shares DEFENDER_ with DEFENDER,
    /// though each is a distinct value.
    /// </summary>
    [AttributeHelper("ATTACKER_", AttributeContext.NONE)]
    MARCH_ATTACKER,
    [AttributeHelper("DEFENDER_", AttributeContext.NONE)]
    MARCH_DEFENDER,
    [AttributeHelper("SCOUTING_", AttributeContext.NONE)]
    MARCH_SCOUTING,
    [AttributeHelper("CASTING_", AttributeContext.NONE)]
    MARCH_CASTING,
    [AttributeHelper("RESOURCE_", AttributeContext.NONE)]
    MARCH_RESOURCE,
    [AttributeHelper("GATHERING_", AttributeContext.NONE)]
    MARCH_GATHERING,
    [AttributeHelper("RARITY1_", AttributeContext.NONE)]
    LOOT_RARITY1,
    [AttributeHelper("RARITY2_", AttributeContext.NONE)]
    LOOT_RARITY2,
    [AttributeHelper("RARITY3_", AttributeContext.NONE)]
    LOOT_RARITY3,
    [AttributeHelper("RARITY4_", AttributeContext.NONE)]
    LOOT_RARITY4,
    [AttributeHelper("RARITY5_", AttributeContext.NONE)]
    LOOT_RARITY5,
    [AttributeHelper("RESEARCH_", AttributeContext.NONE)]
    POWER_RESEARCH,
    [AttributeHelper("BUILDING_", AttributeContext.NONE)]
    POWER_BUILDING,
    [AttributeHelper("EQUIPMENT_", AttributeContext.NONE)]
    POWER_EQUIPMENT,
    [AttributeHelper("DRAGON_", AttributeContext.NONE)]
    POWER_DRAGON,
    [AttributeHelper(AttributeContext.POWER_RESEARCH, AttributeContext.POWER_BUILDING, AttributeContext.POWER_EQUIPMENT, AttributeContext.POWER_DRAGON)]
    POWER_ALL,
    [AttributeHelper("RES1_", AttributeContext.NONE)]
    RES1,
    [AttributeHelper("RES2_", AttributeContext.NONE)]
    RES2,
    [AttributeHelper("RES3_", AttributeContext.NONE)]
    RES3,
    [AttributeHelper("RES4_", AttributeContext.NONE)]
    RES4,
    [AttributeHelper("JEWEL_", AttributeContext.NONE)]
    JEWEL,
    [AttributeHelper("SPECIAL_", AttributeContext.NONE)]
    SPECIAL
}
