/*
 * Styles one research plaque with a sprite, text and outline colors, and an outline that is on by
 * default.
 */
using UnityEngine;

public class ResearchPlaqueAsset : ScriptableObject
{
	[Header("Plaque Data")]
	public Sprite plaque;
	public Color textColor;
	public Color outlineColor;
	public bool isOutline = true;
}
