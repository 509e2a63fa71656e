/*
 * Drags this camera up and down with the pointer. Screen points are converted to points on a plane
 * CAMERA_HEIGHT ahead, taken relative to the screen center. After release the motion keeps going
 * with inertia that decays. Camera height stays within bounds set from world limits. At a fixed
 * interval, except while the store menu is open, it maps camera height between the two moat
 * heights to a city ambience value.
 */
using UnityEngine;
using JALMELIO.Extension;

public class VerticalSwipeController : MonoBehaviour
{
	public Camera uiCamera;
	public static readonly float CAMERA_ANGLE = -35f;
	public static readonly float CAMERA_HEIGHT = 9f;
	public Vector3 minOffset;
	public Vector3 offset;
	public Vector3 maxOffset;
	public float cameraMinY;
	public float cameraMaxY;
	public float moatTopCameraY;
	public float moatBottomCameraY;

	private bool previousMouseButtonDown = false;
	private Vector3 previousMousePosition;
	private float minSwipeFriction;
	private Vector3 deltaPosition;
	private Vector2 lastCoordinate;
	private Vector3 lastPosition;
	private float lastAmbienceUpdateTime = -1;

	void Awake()
	{
		Vector3 screenBottomRight = new Vector3(Screen.width, Screen.height, 0);

		// The friction floor scales with the main camera's visible world diagonal, so inertia
		// stops at a similar screen rate on any resolution.
		minSwipeFriction = 0.0002f * (Camera.main.ScreenToWorldPoint(screenBottomRight) - Camera.main.ScreenToWorldPoint(Vector3.zero)).magnitude;
		transform.localPosition = new Vector3(transform.localPosition.x, 0, -CAMERA_HEIGHT);
		transform.rotation = Quaternion.Euler(CAMERA_ANGLE, 0, 0);

		offset = ScreenToWorldPoint(new Vector2(Screen.width / 2, Screen.height / 2));
		minOffset = ScreenToWorldPoint(new Vector2(Screen.width / 2, 0));
		maxOffset = ScreenToWorldPoint(new Vector2(Screen.width / 2, Screen.height));

		// The moat heights are moved by the edge offsets, so they are compared against the camera
		// height and not against a screen edge.
		moatTopCameraY += minOffset.y;
		moatBottomCameraY += maxOffset.y;
	}

	public void SetCameraBounds(float cameraMinY, float cameraMaxY)
	{
		// Subtracting the edge offsets keeps the top and bottom screen edges, not the center,
		// within the given world limits.
		this.cameraMaxY = cameraMaxY - maxOffset.y;
		this.cameraMinY = cameraMinY - minOffset.y;
	}

	public void SetCameraTarget(float targetY)
	{
		// This puts the target height at the screen center.
		var cameraDestinationY = targetY - offset.y;

		transform.position = new Vector3(transform.position.x, cameraDestinationY, transform.position.z);
	}

	public Vector2 ScreenToWorldPoint(Vector2 screenPoint)
	{
		Vector3 direction = gameObject.GetComponent<Camera>().ScreenPointToRay(screenPoint).direction;
		// The ray is scaled so its Z step equals CAMERA_HEIGHT, reaching the plane that distance
		// ahead. For example, a direction of (0, 0.5, 0.8) gives (0, 5.625, 9).
		Vector3 worldOffset = direction / direction.z * CAMERA_HEIGHT;

		return transform.position + worldOffset - offset;
	}

	void Update()
	{
		bool mouseTouchUI = false;

		if (Input.GetMouseButton(0))
		{
			Ray ray = uiCamera.ScreenPointToRay(Input.mousePosition);
			// Any 2D collider under the pointer in the UI camera counts as UI and blocks dragging.
			mouseTouchUI = Physics2D.Raycast(ray.origin, ray.direction).collider != null;
		}

		float deltaPositionY = 0;

		if (Input.GetMouseButton(0) && mouseTouchUI == false)
		{
			// The first pressed frame only records the position. The delta is previous minus
			// current, so the view follows the finger.
			if (previousMouseButtonDown)
			{
				deltaPosition = ScreenToWorldPoint(previousMousePosition) - ScreenToWorldPoint(Input.mousePosition);
				deltaPositionY = deltaPosition.y;
			}

			previousMouseButtonDown = true;
			previousMousePosition = Input.mousePosition;
		}
		else
		{
			previousMouseButtonDown = false;
			// Pressing on UI also lands here, so inertia goes on and the drag restarts cleanly
			// afterward.
			if (deltaPosition.y != 0)
			{
				deltaPositionY = deltaPosition.y * 0.9f;

				if (deltaPosition.y > 0)
				{
					// The speed drops by the larger of 10 percent or the friction floor, and stops
					// at zero without reversing. For example, 0.01 with a floor of 0.002 gives
					// 0.008.
					deltaPositionY = Mathf.Min(deltaPositionY, deltaPosition.y - minSwipeFriction);

					if (deltaPositionY < 0)
					{
						deltaPositionY = 0;
					}
				}
				else
				{
					deltaPositionY = Mathf.Max(deltaPositionY, deltaPosition.y + minSwipeFriction);

					if (deltaPositionY > 0)
					{
						deltaPositionY = 0;
					}
				}

				deltaPosition = new Vector3(0, deltaPositionY, 0);
			}
		}

		MakeTranslationY(deltaPositionY);
	}

	public void MakeTranslationY(float translateY)
	{
		if (translateY != 0)
		{
			// The upper bound is checked first. For example, y 4, a max of 5 and a move of 3 give
			// a move of 1.
			if (transform.position.y + translateY > cameraMaxY)
			{
				translateY = cameraMaxY - transform.position.y;
			}
			else if (transform.position.y + translateY < cameraMinY)
			{
				translateY = cameraMinY - transform.position.y;
			}

			transform.Translate(0, translateY, 0, Space.World);
		}
	}

	public void MakeTranslationY(Vector3 from, Vector3 to)
	{
		// Moving from the start point toward the end point shifts the camera the opposite way.
		float translateY = (from - to).y;

		MakeTranslationY(translateY);
	}

	void LateUpdate()
	{
		if (!KrakenScreenController.Instance.IsMenuActive<StoreMenuController>())
		{
			if (Time.time - lastAmbienceUpdateTime >= BackgroundAudioSequenceController.PARAMETER_UPDATE_INTERVAL)
			{
				lastAmbienceUpdateTime = Time.time;

				if (transform.position.y >= moatTopCameraY)
				{
					SingletonBehaviour<BackgroundAudioStateController>.Instance.SetAmbienceCityParams(0f);
				}
				else if (transform.position.y <= moatBottomCameraY)
				{
					SingletonBehaviour<BackgroundAudioStateController>.Instance.SetAmbienceCityParams(1f);
				}
				else
				{
					// The value runs linearly from 0 at the top to 1 at the bottom. For example, a
					// top of 10, a bottom of 2 and y 6 give 0.5.
					float ambienceValue = (moatTopCameraY - transform.position.y) / (moatTopCameraY - moatBottomCameraY);

					SingletonBehaviour<BackgroundAudioStateController>.Instance.SetAmbienceCityParams(ambienceValue);
				}
			}
		}
	}
}
