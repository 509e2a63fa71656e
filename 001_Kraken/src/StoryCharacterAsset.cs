/*
 * Pairs a story character's name with its assembled quest icon sprite.
 */
using UnityEngine;

public class StoryCharacterAsset : ScriptableObject
{
    public string name;
    [Header("Assembled icon")]
    public Sprite questIcon;
}
