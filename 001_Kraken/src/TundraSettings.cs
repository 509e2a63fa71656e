/*
 * Defines the tundra generation inputs as serialized data: seven prop sets and two decal sets, one
 * noise-map offset, and chances and count ranges. Inspector headers group these into
 * terrain-feature, forest and ice-flow sections. The class has no methods, and saved Inspector
 * values replace the defaults shown.
 */
using UnityEngine;

/// <summary>
/// This defines the baseline settings for the rules and randomization of generating a tile in the tundra realm.
/// </summary>
[System.Serializable]
public class TundraSettings
{ 
    [Header("Props")]
    public PropSet trees;
    public PropSet largeGlacierFeatures;
    public PropSet smallGlacierFeatures;
    public PropSet largeIceSlabs;
    public PropSet smallIceSlabs;
    public PropSet largeIceSpikes;
    public PropSet smallIceSpikes;

    [Header("Decals")]
    public PropSet snowBanks;
    public PropSet iceFlowFalloff;

    /// <summary>
    /// Starts at (0,0), like the offsets in the other biome settings.
    /// </summary>
    [Tooltip("Every biome should have a unique origin point on the noise map, to prevent undesired continuity between biomes.")]
    public Vector2 sharpNoiseMapOffset;

    [Header("Terrain Features")]
    [Tooltip("The % chance of spawning a chunk of glacier.")]
    [Range(0, 1)] public float glacierFeatureDensity = 0.015f;
    [Tooltip("The number of extra glaciers that will spawned next to a glacier feature.")]
    public IntRange glacierOffshootQuantity = new IntRange(0, 1);

    /// <summary>
    /// With no new Header, the snow bank fields stay under the Terrain Features section.
    /// </summary>
    [Tooltip("The % chance of spawning a snow bank cluster.")]
    [Range(0, 1)] public float snowBankDensity = 0.07f;
    [Tooltip("The number of decals in a snow bank cluster.")]
    public IntRange snowBankClusterQuantity = new IntRange(3, 8);

    [Header("Forests")]
    [Tooltip("The size of forests on a scale from 0 to 1. Specifically this refers to what values on the noise map will be considered forest.")]
    [Range(0.0f, 2.0f)] public float forestSize = 0.5f;
    [Tooltip("The chance of spawning a tree, in a forest zone. This is not a straight % chance, areas with a higher noise map value will have denser trees.")]
    [Range(0.001f, 1)] public float treeDensity = 0.08f;

    [Header("Ice Flow")]
    [Tooltip("The % chance of spawning a cluster of ice shards, in the ice flow area.")]
    [Range(0, 1)] public float shardClusterDensity = 0.08f;
    [Tooltip("The number of shards in a cluster.")]
    public IntRange shardClusterQuantity = new IntRange(3, 5);

    /// <summary>
    /// No Header precedes this field, so the Inspector lists it under Ice Flow.
    /// </summary>
    [Tooltip("The % chance of spawning a ice flow decal in areas around the tundra. (Which currently means in swamp areas)")]
    [Range(0, 1)] public float falloffDensity = 0.6f;
}
