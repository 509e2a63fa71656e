/*
 * Collects the grassland generation inputs as serialized data: five prop sets, two decal sets, one
 * noise-map offset, and density, size and count values. Inspector headers group these into
 * general, forest and flower-field sections. The class holds no behaviour, and its initializers
 * only seed new instances before saved values replace them.
 */
using UnityEngine;

/// <summary>
/// This is a wrapper class for the criteria needed to generate a grassland tile.
/// </summary>
[System.Serializable]
public class GrasslandSettings
{
    [Header("Props")]
    public PropSet terrainFeatures;
    public PropSet trees;
    public PropSet largeProps;
    public PropSet mediumProps;
    public PropSet smallProps;

    [Header("Decals")]
    public PropSet flowerPatches;
    public PropSet forestShadows;

    /// <summary>
    /// This is the only noise offset in this class, and it starts at (0,0).
    /// </summary>
    [Tooltip("Every biome should have a unique origin point on the noise map, to prevent undesired continuity between biomes.")]
    public Vector2 sharpNoiseMapOffset;

    [Space]
    [Tooltip("The frequence with which terrain features will spawn.")]
    [Range(0, 1)] public float terrainFeatureDensity = 0.002f;
    [Tooltip("The frequence with which random small props will spawn.")]
    [Range(0, 1)] public float detailDensity = 0.01f;
    [Tooltip("The number of props that will spawn around trees and terrain features.")]
    public IntRange subPropQuantity = new IntRange(0, 3);

    [Header("Forests")]
    [Tooltip("The size of forests on a scale from 0 to 1. Specifically this refers to what values on the noise map will be considered forest.")]
    [Range(0.0f, 2.0f)] public float forestSize = 0.5f;
    [Tooltip("The chance of spawning a tree, in a forest zone. This is not a straight % chance, areas with a higher noise map value will have denser trees.")]
    [Range(0.001f, 1)] public float treeDensity = 0.2f;
    [Tooltip("The % chance of spawning each extra shadow around a tree. Every tree will always spawn one shadow underneath.")]
    [Range(0.0f, 1)] public float shadowDensity = 0.1f;

    [Header("Flower Fields")]
    [Tooltip("The size of fields on a scale from 0 to 1. Specifically this refers to what values on the noise map will be considered field. This is the inverse of forest size")]
    [Range(0.0f, 2.0f)] public float fieldSize = 0.5f;
    [Tooltip("The chance of spawning a flower patch, in a field zone. This is not a straight % chance, areas with a lower noise map value will have denser flowers.")]
    [Range(0, 1)] public float flowerDensity = 0.1f;
}
