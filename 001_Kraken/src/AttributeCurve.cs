/*
 * Serializable curve mapping integer levels to float values under one id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class AttributeCurve
{
    public int curveId;
    public Dictionary<int, float> levels;
}
