/*
 * Stores the swamp generation inputs as serialized data: eight prop sets and three decal sets, one
 * noise-map offset, and chances, zone sizes and count ranges. Inspector headers group these into
 * detail, lily pad, feature, tree and ridge sections. There is no logic here. The initializers are
 * defaults that saved Inspector values override.
 */
using UnityEngine;

/// <summary>
/// This defines the baseline settings for the rules and randomization of generating a tile in the swamp realm.
/// </summary>
[System.Serializable]
public class SwampSettings
{
    [Header("Props")]
    public PropSet trees;
    public PropSet stumps;
    public PropSet roots;
    public PropSet tallPlants;
    public PropSet smallPlants;
    public PropSet reeds;
    public PropSet ridgeFeatures;
    public PropSet grassTufts;

    [Header("Decals")]
    public PropSet lilyPads;
    public PropSet ridgeFalloff;
    public PropSet grassPatches;

    /// <summary>
    /// Starts at (0,0) and has no range limit in the Inspector.
    /// </summary>
    [Tooltip("Every biome should have a unique origin point on the noise map, to prevent undesired continuity between biomes.")]
    public Vector2 sharpNoiseMapOffset;

    [Space]
    [Tooltip("The % chance of random small prop clusters spawning.")]
    [Range(0, 1)] public float detailDensity = 0.04f;
    [Tooltip("The number of props that will spawn in detail prop clusters.")]
    public IntRange detailClusterQuantity = new IntRange(1, 3);

    [Header("Lily Pads")]
    [Tooltip("The size of lilypad zones on a scale from 0 to 1. Specifically this refers to what values on the noise map will be considered a lilypad zone.")]
    [Range(0.0f, 1.0f)] public float lilyPadZoneSize = 0.6f;
    [Tooltip("The chance of spawning a lilypad, in a lilypad zone. This is not a straight % chance, areas with a higher noise map value will have denser lilypads.")]
    [Range(0, 1)] public float lilyPadDensity = 0.3f;
    [Tooltip("Near ridge and tundra falloff, lilypad chances will be reduced by this % amount.")]
    [Range(0, 1)] public float lilyPadFalloff = 0.5f;

    [Header("Features")]
    [Tooltip("The % chance of a tree or ridge feature spawning.")]
    [Range(0, 1)] public float featureDensity = 0.4f;
    [Tooltip("The number of plants that will spawn around a feature..")]
    public IntRange plantQuantity = new IntRange(2, 8);
    [Tooltip("How spread out the plants around a feature will be. This is a factor of the plant radius. So a value of 5, means up to 5 times the plant radius away.")]
    [Range(1, 15)] public float plantSpread = 5.0f;

    [Header("Tree Features")]
    [Tooltip("The % chance of spawning an extra stump next to a tree.")]
    [Range(0, 1)] public float extraStumpChance = 0.1f;
    [Tooltip("The number of root props that will spawn around a tree.")]
    public IntRange rootQuantity = new IntRange(0, 2);

    /// <summary>
    /// The blank line after this Header has no effect, because the header still attaches to
    /// ridgeFeatureChance below.
    /// </summary>
    [Header("Ridges")]

    [Tooltip("The % chance that any given feature will be a ridge feature.")]
    [Range(0, 1)] public float ridgeFeatureChance = 0.05f;
    [Tooltip("The size of grassy patches on a scale from 0 to 1. Specifically this refers to what values on the noise map will be considered grassy.")]
    [Range(0.0f, 1.0f)] public float ridgeGrassSize = 0.6f;
    [Tooltip("The % chance of a grass patch spawning in the grazzy zone.")]
    [Range(0, 1)] public float ridgeGrassDensity = 0.6f;
    [Tooltip("The number of props that spawn in clusters on top of grass patches.")]
    public IntRange ridgePropQuantity = new IntRange(2, 4);
    [Tooltip("The % chance of spawning fall off props around the swamp cliffs.")]
    [Range(0, 1)] public float ridgeFalloffDensity = 1;
}
