/*
 * Describes one research item's icon: its ring asset, optional mask override, icon and positioned
 * addon sprite, plus two plaques chosen by whether the item is blocked.
 */
using UnityEngine;

public class ResearchItemAsset : ScriptableObject
{
    [Header("Icon Data")]
    public ResearchRingAsset ringAsset;
    [Tooltip("If left null, the default mask for the ring will be used.")]
    public Sprite maskOverride;
    public Sprite icon;

    [Header("Icon Modifier")]
    public Sprite addon;
    public Vector2 addonPosition;

    [Space]
    [Tooltip("Default plaque is used in all cases except for blocked.")]
    public ResearchPlaqueAsset defaultPlaque;
    [Tooltip("Plaque for blocked state.")]
    public ResearchPlaqueAsset blockedPlaque;
}
