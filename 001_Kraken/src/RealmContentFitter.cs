/*
 * Sizes the attached RectTransform to the whole world map each time it is enabled, pivoted at its
 * lower-left corner and placed at the camera offset.
 */
using UnityEngine;
using JALMELIO;

[RequireComponent(typeof(RectTransform))]
public class RealmContentFitter: MonoBehaviour {

	private void OnEnable() {
		var rt = transform as RectTransform;
		var cam = SingletonBehaviour<RealmController>.Instance.cameraController;
		var map = Singleton<RealmStore>.Instance.currentWorldMap;
		var size = new Vector2(map.width * RealmLayoutTileController.TILE_SIZE, map.height * RealmLayoutTileController.TILE_SIZE);

		rt.pivot = Vector2.zero;	
		rt.position = cam.offset;
		rt.sizeDelta = size;
	}
}
