/*
 * Places the city dragon just off the left or right edge of the camera view and shows it, or hides
 * it when despawn is set, then finishes the action at once. The viewport ray is cast at the plane
 * z = -2, and the spawn point is jittered outward and vertically; if the ray misses, the position
 * falls back to (-2,0,-2) or (6,0,-2).
 */
using UnityEngine;
using HutongGames.PlayMaker;

public class CityDragonSpawnBehaviour : CityDragonBehaviour {
	public FsmBool despawn;

	public override void OnEnter() {
		if (!despawn.IsNone && despawn.Value) {
			Controller.SetVisible(false);
		} else {
			float x = Random.Range(0f, 1f) > 0.5f ? (-0.5f) : 1.5f;
			float y = Random.Range(0.1f, 0.5f);
			Camera cityCamera = SingletonBehaviour<NavigationController>.Instance.cityCameraController.cityCamera;
			Ray ray = cityCamera.ViewportPointToRay(new Vector3(x, y, 1));
			float rayDistance;
			Plane plane = new Plane(new Vector3(0, 0, -1), new Vector3(0f, 0f, -2f));
			Vector3 targetPosition;
			if (plane.Raycast(ray, out rayDistance)) {
				targetPosition = ray.GetPoint(rayDistance);
				float displacement = Random.Range(0.5f, 1f);
				float displacementy = Random.Range(-1f, 1f);
				targetPosition.x += displacement * x;
				targetPosition.y += displacementy;
			} else {
				targetPosition = new Vector3(x * 4f, 0, -2f);
			}
			GOTransform.position = targetPosition;
			Controller.SetVisible(true);
		}
		base.Finish ();
	}
}
