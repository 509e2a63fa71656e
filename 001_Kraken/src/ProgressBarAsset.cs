/*
 * Stores one progress bar style: its mask sprite, material, gradient colors, border color, and
 * highlight and overlay opacity. The overlay amount is limited to 0–1 in the Inspector.
 */
using UnityEngine;

public class ProgressBarAsset : ScriptableObject
{
	[Header("Bar Style")]

	[Tooltip("Masking sprite")]
	public Sprite maskSprite;

	[Tooltip("Material")]
	public Material material;

	[Tooltip("Colors for gradient/overlay")]
	public Color[] colors;

	[Tooltip("Color of the outline")]
	public Color borderColor;

	[Tooltip("Opacity of the highlight")]
	public float highlightAlpha;

	[Tooltip("Opacity of overlay texture")]
	[Range(0f, 1f)]
	public float overlayAmount;
}
