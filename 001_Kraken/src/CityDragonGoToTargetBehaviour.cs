/*
 * PlayMaker action that flies the dragon toward its combat land's building, or toward the land
 * itself when no building location is set. It can first place the dragon off screen at an angle
 * that fans out by combat index. It then tweens the dragon at a fixed speed to a point short of
 * the target, turns the model to its flying yaw, and finishes when the path tween completes. With
 * no land it finishes at once.
 */
using DG.Tweening;
using HutongGames.PlayMaker;
using UnityEngine;

public class CityDragonGoToTargetBehaviour : CityDragonBehaviour
{
	public FsmBool spawnOffscreen;
	public FsmFloat travelSpeed;
	public FsmFloat startingAngle;
	public FsmFloat angleIncrement;
	public FsmFloat distanceToTarget;
	public FsmFloat distanceToTargetVariance;

	public override void OnEnter()
	{
		int targetLandId = Controller.targetLandId;
		CityLayoutLandController landController = 
			SingletonBehaviour<CityLayoutController>.Instance.GetLandController(targetLandId);

		if (landController != null)
		{
			Vector3 targetPoint = landController.buildingLocation != null ? 
				landController.buildingLocation.position : landController.transform.position;
			// The target is moved 0.75 back in Z, and the spawn plane and path then use that
			// depth.
			targetPoint.z -= 0.75f;

			if (spawnOffscreen.Value)
			{
				bool leftSided = targetPoint.x <= 0;
				float viewportAngle = startingAngle.Value + angleIncrement.Value * Controller.combatIndex;

				if (leftSided)
				{
					// Targets on the left side mirror the angle, so the dragons fan out from the
					// left. For example, a start of 20, an increment of 10 and combat index 2 give
					// 40, or 140 on the left.
					viewportAngle = 180 - viewportAngle;
				}

				// The point lies on a circle of radius 0.55 around the viewport center. At 0
				// degrees that is (1.05, 0.5), just past the right edge.
				Vector3 viewportPoint = Quaternion.AngleAxis(viewportAngle, Vector3.forward) 
					* (Vector3.right * 0.55f) + Vector3.right * 0.5f + Vector3.up * 0.5f;

				Camera onScreenCamera = SingletonBehaviour<NavigationController>.Instance.cityCameraController.cityCamera;
				Ray ray = onScreenCamera.ViewportPointToRay(viewportPoint);
				Plane zPlane = new Plane(Vector3.back, new Vector3(0, 0, targetPoint.z));
				float hitDistance;
				Vector3 spawnPosition;

				// When the ray misses the plane, a fixed fallback is used: 4 units to either side,
				// with height spread by combat index.
				if (zPlane.Raycast(ray, out hitDistance))
				{
					spawnPosition = ray.GetPoint(hitDistance);
				}
				else
				{
					int offsetDirection = leftSided ? -4 : 4;

					spawnPosition = new Vector3(offsetDirection, Controller.combatIndex - 3, targetPoint.z);
				}

				GOTransform.localPosition = spawnPosition;
			}

			Vector3 towardsNormal = targetPoint - GOTransform.localPosition;
			float distance = towardsNormal.magnitude;
			float endDistance = distanceToTarget.Value + Random.Range(-distanceToTargetVariance.Value, distanceToTargetVariance.Value);
			// The destination lies on the line to the target, endDistance short of it. For
			// example, a distance of 10 and an endDistance of 2 give a flight of 8 units.
			Vector3 targetDestination = GOTransform.localPosition + towardsNormal / distance * (distance - endDistance);

			Vector3[] points = new Vector3[] { targetDestination };
			// SetSpeedBased makes travelSpeed a speed rather than a duration. The look-ahead turns
			// the dragon along the path.
			GOTransform.DOPath(points, travelSpeed.Value, PathType.Linear, PathMode.TopDown2D, 10)
				.SetSpeedBased()
				.SetLookAt(0.001f)
				.OnComplete(Finish);
			// Earlier tweens on the model are killed so they do not fight this rotation.
			AnimationTransform.DOKill();
			Vector3 flyRotation = AnimationTransform.localEulerAngles;
			flyRotation.y = 62.0f;
			AnimationTransform.DOLocalRotate(flyRotation, 0.75f, RotateMode.Fast);
		}
		else
		{
			Finish();
		}
	}
}
