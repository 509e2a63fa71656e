/*
 * Bundles a button's normal sprite, state sprites, color block, per-state offsets, and a material
 * for when it can't be actioned.
 */
using UnityEngine;

namespace UnityEngine.UI
{
	public class ButtonAsset : ScriptableObject
	{
		public Sprite normalSprite;
		[Space]
		public SpriteState spriteState;
		[Space]
		public ColorBlock colors;
		[Space]
		public Vector2 normalOffset;
		public Vector2 highlightedOffset;
		public Vector2 pressedOffset;
		public Vector2 disabledOffset;
		[Space]
		public Material unactionableMaterial;
	}
}
