/*
 * Only holds a serialized reference to a TextMesh Pro sprite asset.
 */
using UnityEngine;
using TMPro;

public class LoadTMPSpriteAsset : MonoBehaviour {

	public TMP_SpriteAsset spriteAsset;
}
