/*
 * Describes a research ring's sprites, radius and offset, and its materials for the default,
 * blocked and locked states.
 */
using UnityEngine;

public class ResearchRingAsset : ScriptableObject
{
    [Header("Ring Data")]
    public Sprite ring;
    public Sprite mask;
    public float radius;
    public Vector2 offset;
    public Material defaultMaterial;
    public Material blockedMaterial;
    public Material lockedMaterial;
}
