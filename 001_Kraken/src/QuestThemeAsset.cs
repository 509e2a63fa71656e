/*
 * Bundles the frame, banner and background sprites for one quest theme.
 */
using UnityEngine;

public class QuestThemeAsset : ScriptableObject
{
	public Sprite frame;
	public Sprite banner;
	public Sprite background;
}
