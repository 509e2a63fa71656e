/*
 * Names the body and activity slots an experience unit can fill and its two kinds. It also defines
 * inspector-editable pairs that tie a slot to a sprite or to localized text.
 */
using System;
using UnityEngine;

/// <summary>
/// Body slots use 1 to 5 and activity slots start at 10.
/// </summary>
public enum ExperienceUnitSlot
{
    NONE = 0,
    HEAD = 1,
    BELLY = 2,
    WINGS = 3,
    TAIL = 4,
    FEET = 5,
    RESEARCH = 10,
    BUILDING = 11,
    HEALING = 12, 
    TRAINING = 13,
    EXPLORING = 14,
    CRAFTING = 15
}

public enum ExperienceUnitType
{
    NONE = 0,
    EQUIPMENT = 1,
    DRAGONSTONE = 2,
}

[Serializable]
public struct EquipmentSpriteMapping
{
    public ExperienceUnitSlot slot;
    public Sprite sprite;
}

[Serializable]
public struct EquipmentStringMapping
{
    public ExperienceUnitSlot slot;
    public LocalizedString text;
}
