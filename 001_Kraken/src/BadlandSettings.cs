/*
 * Holds the tunable inputs for badlands tile generation as plain serialized data: prop and decal
 * sets, two noise-map offsets, and density, size and count values. The class has no behaviour.
 * Unity serializes its public fields into whatever asset or component holds an instance. Values
 * saved there replace the initializers below, which only seed new instances.
 */
using UnityEngine;

/// <summary>
/// This defines the baseline settings for the rules and randomization of generating a tile in the badlands realm.
/// </summary>
[System.Serializable]
public class BadlandSettings
{
    /// <summary>
    /// Header only groups fields in the Inspector and has no runtime effect; all eight prop sets
    /// that follow are shown under this label.
    /// </summary>
    [Header("Props")]
    public PropSet largeRockFeatures;
    public PropSet smallRockFeatures;
    public PropSet smallRocks;
    public PropSet tinyRocks;
    public PropSet bones;
    public PropSet cacti;
    public PropSet palmTrees;
    public PropSet grassTufts;

    /// <summary>
    /// Decal sets use the same PropSet type as the props above, so the Props and Decal split exists
    /// only in the Inspector grouping.
    /// </summary>
    [Header("Decal")]
    public PropSet cracks;
    public PropSet mesaFalloff;
    public PropSet grassPatches;

    /// <summary>
    /// No new Header precedes this field, so the Inspector shows it under the Decal section. The
    /// vector has no range limit and starts at (0,0).
    /// </summary>
    [Tooltip("Every biome should have a unique origin point on the noise map, to prevent undesired continuity between biomes.")]
    public Vector2 sharpNoiseMapOffset;
    /// <summary>
    /// This is a second, separate offset, also starting at (0,0), so the two noise maps can be
    /// shifted independently.
    /// </summary>
    [Tooltip("The badlands uses both noise maps to generate it's props.")]
    public Vector2 smoothNoiseMapOffset;

    /// <summary>
    /// Range limits only the Inspector slider. Code that assigns the field directly is not clamped
    /// to 0 to 1.
    /// </summary>
    [Tooltip("The frequence with which random small props will spawn.")]
    [Space]
    [Range(0, 1)] public float detailDensity = 0.0005f;

    [Header("Oasis")]
    [Tooltip("The size of jungle on a scale from 0 to 1. Jungle only spawns adjacent to swamp and water. Specifically this refers to what values on the noise map will be considered jungle.")]
    [Range(0.0f, 2.0f)] public float jungleSize = 0.5f;
    [Tooltip("The chance of spawning a tree, in a palm forest zone. This is not a straight % chance, areas with a higher noise map value will have denser trees.")]
    [Range(0.001f, 1)] public float treeDensity = 0.005f;
    [Tooltip("The chance of spawning grass, in a palm forest zone. This is not a straight % chance, areas with a higher noise map value will have denser grass.")]
    [Range(0.0f, 1)] public float jungleGrassDensity = 0.3f;
    [Tooltip("The chance of spawning grass when immediately adjace to swamp or water.")]
    [Range(0.0f, 1)] public float coastGrassDensity = 0.8f;
    [Tooltip("The number of props that spawn around jungle trees, and in clusters on grass.")]
    public IntRange junglePropQuantity = new IntRange(1, 3);

    [Header("Canyons")]
    [Tooltip("The % chance of spawning cracks in the lower levels of the badlands.")]
    [Range(0, 1)] public float cracksDensity = 0.02f;
    [Tooltip("The width of rock formation lines. Specifically this refersto what values of the noise map will be valid for rock formations to spawn on.")]
    [Range(0.0f, 1)] public float rockFormationSize = 0.14f;
    [Tooltip("The % chance of a rock feature spawning in the rock formation zone.")]
    [Range(0, 1)] public float rockFeatureDensity = 0.2f;
    [Tooltip("The number of props that can spawn around rock features.")]
    public IntRange rockFeatureSubPropQuantity = new IntRange(0, 2);
    [Tooltip("The % chance of smaller props spawning in the rock formation zone.")]
    [Range(0, 1)] public float rockFormationPropDensity = 0.1f;
    [Tooltip("The number of props that will spawn in prop clusters in the rock formation zone.")]
    public IntRange rockFormationClusterQuantity = new IntRange(1, 3);

    [Header("Mesa")]
    [Tooltip("The % chance of spawning fall off props around the badland cliffs.")]
    [Range(0, 1)] public float mesaFalloffDensity = 0.5f;
    [Tooltip("The % chance of prop clusters spawning on top of cliffs.")]
    [Range(0, 1)] public float mesaPropDensity = 0.05f;
    [Tooltip("The number of props that will spawn in prop clusters on top of cliffs.")]
    public IntRange mesaClusterQuantity = new IntRange(1, 3);
}
