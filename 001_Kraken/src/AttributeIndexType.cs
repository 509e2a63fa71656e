/*
 * Serializable enum of five index types numbered from zero, with NONE as the default.
 */
using System;

[Serializable]
public enum AttributeIndexType
{
    NONE,
    TROOP,
    BIOME,
    PVE_LEVEL,
    HERO_BIOME
}
