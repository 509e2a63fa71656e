/*
 * Serializable pair of background sprites keyed by an equipment rarity number.
 */
using System;
using UnityEngine;

[Serializable]
public struct EquipmentRevealBackground
{
    public int rarity;
    public Sprite backgroundGradient;
    public Sprite backgroundShadow;
}
