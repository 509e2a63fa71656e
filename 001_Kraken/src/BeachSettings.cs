using UnityEngine;

/// <summary>
/// This defines the baseline settings for the rules and randomization of generating a tile in the beach realm.
/// </summary>
[System.Serializable]
public class BeachSettings
{
    [Header("Props")]
    public PropSet bones;

    [Tooltip("The % chance of spawning a bone prop.")]
    [Range(0, 1)] public float boneDensity = 0.015f;
}
