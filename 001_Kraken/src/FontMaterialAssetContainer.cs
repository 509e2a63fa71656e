/*
 * Groups the materials for title and body text, each in plain, outlined and numbered outline
 * variants, with a shadow variant only for body text.
 */
using UnityEngine;

public class FontMaterialAssetContainer : ScriptableObject
{
    [Header("Title")]
    public Material title;
    public Material titleOutline;
    public Material titleOutline5;
    public Material titleOutline6;
    public Material titleOutlineBuffed;

    [Header("Text")]
    public Material text;
    public Material textOutline;
    public Material textOutline5;
    public Material textOutline6;
    public Material textShadow;
}
