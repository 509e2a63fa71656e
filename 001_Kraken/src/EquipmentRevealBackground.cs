using System;
using BootController.Bootstrap;
using BootController.Mood;
using ConversionFramework;
using Valteren.Main;
using Valteren.UI.View;
using PlayMaker;
using UnityEngine;

[Serializable]
public struct EquipmentRevealBackground
{
    public int rarity;
    public Sprite backgroundGradient;
    public Sprite backgroundShadow;
}
