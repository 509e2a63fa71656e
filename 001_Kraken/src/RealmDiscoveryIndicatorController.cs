/*
 * Drives one indicator: it keeps realm tile coordinates and, on every camera move or zoom,
 * projects them into the parent's rect and clamps points outside the padded border along the line
 * from the rect centre. Crossing that border fires the Animator's Enter or Exit trigger, the arrow
 * turns toward the true projected point, and an optional label shows the travel time from the view
 * centre. Static indicators skip all camera tracking and are placed once by SetPosition. OnClick
 * navigates to the realm, centres the camera on the object and may open its context menu.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using JALMELIO;
using JALMELIO.UI;

public class RealmDiscoveryIndicatorController : PoolableUIObject {
	/// <summary>
	/// Added to y after clamping, so the indicator sits this far above the computed point.
	/// </summary>
	const float DEFAULT_OFFSET_Y = 120f;
	/// <summary>
	/// Seconds between coming on screen and firing Enter, unless ImmediateEnter is set.
	/// </summary>
	static readonly float ENTER_ANIM_DELAY = 2f;

	/// <summary>
	/// True after the first Setup; Reset leaves it set, so a pooled indicator re-enabled by
	/// OnEnable is refreshed.
	/// </summary>
	bool setup;

	public Image icon;

	public Image arrow;
	public RectTransform arrowTransform;

	public GameObject distanceContainer;
	public TMP_Text distanceLabel;

	[HideInInspector]
	public IRealmDiscoveryIndicatorParent parent;

	float coordX;
	float coordY;
	RealmObject realmObject;
	/// <summary>
	/// Static indicators take their coordinates as an anchored position and ignore the camera;
	/// Reset leaves this flag as it was.
	/// </summary>
	bool isStatic;
	float offsetY;

	/// <summary>
	/// One-shot flag consumed by SetTriggerEnter; Reset clears it.
	/// </summary>
	public bool ImmediateEnter { get; protected set; }

	public RealmObject RealmObject {
		get { return realmObject; }
	}

	public Animator animator;

	/// <summary>
	/// Last on/off-screen state, so triggers fire only on a change.
	/// </summary>
	protected bool isOnScreen = false;

	public UICollider uiCollider;

	Transform _transformCache;
	public Transform CachedTransform {
		get {
			if (_transformCache == null) {
				_transformCache = transform;
			}
			return _transformCache;
		}
	}

	/// <summary>
	/// Stores the target, refreshes the position at once, and for static indicators sets the
	/// anchored position directly from x, y and offsetY.
	/// </summary>
	public virtual void Setup(float x, float y, Sprite sprite, RealmObject obj,
		bool displayDistance = false, bool immediateEnterIfOnScreen = false, bool isStatic = false, float offsetY = DEFAULT_OFFSET_Y) {
		coordX = x;
		coordY = y;
		icon.sprite = sprite;
		realmObject = obj;
		this.isStatic = isStatic;
		this.offsetY = offsetY;

		distanceContainer.SetActive(displayDistance);

		ImmediateEnter = immediateEnterIfOnScreen;

		setup = true;
		// For a static indicator this returns immediately, so SetPosition below does the placing.
		OnCameraViewUpdate();

		if (isStatic)
		{
			SetPosition(new Vector3(coordX, coordY, 0));
		}
	}

	/// <summary>
	/// Clears the target before the indicator goes to the pool; offsetY and isStatic keep their
	/// values until the next Setup.
	/// </summary>
	public void Reset() {
		ResetAnimation();
		icon.sprite = null;
		coordX = coordY = 0;
		realmObject = null;

		ImmediateEnter = false;
	}

	/// <summary>
	/// Cancels delayed triggers and clears both Animator triggers; isOnScreen false makes the next
	/// on-screen check fire Enter again.
	/// </summary>
	public void ResetAnimation() {
		CancelInvoke("AnimatorEnter");
		CancelInvoke("AnimatorExit");

		isOnScreen = false;
		animator.ResetTrigger("Enter");
		animator.ResetTrigger("Exit");

		uiCollider.gameObject.SetActive(true);
		uiCollider.Interactable = true;
	}

	public void SetPosition(Vector3 position)
	{
		if (!isStatic)
			return;
        Vector3 finalPos = new Vector3(position.x, position.y + offsetY, position.z);
        (transform as RectTransform).anchoredPosition = finalPos;
	}

	/// <summary>
	/// Non-static indicators observe camera switches and call CameraUpdate now, so they attach to
	/// the realm camera events if already in realm view.
	/// </summary>
	void OnEnable() {
		if (!isStatic) {
			SingletonBehaviour<NavigationController>.Instance.ObserveCamera(CameraUpdate);
			CameraUpdate();
		}

		// A pooled indicator reactivated by GetReusedIndicator still holds old coordinates, so it
		// is reset and reprojected here.
		if (setup) {
			ResetAnimation();
			OnCameraViewUpdate();
		}
	}

	/// <summary>
	/// Whether OnCameraViewUpdate is attached to the realm camera's position and field-of-view
	/// events; prevents attaching twice.
	/// </summary>
	bool cameraSubscribed;

	/// <summary>
	/// Detaches the camera event handlers only while still in realm view, where
	/// realmCameraController is read, then stops observing camera switches.
	/// </summary>
	void OnDisable() {
		if (SingletonBehaviour<NavigationController>.Instance != null) {
			if (cameraSubscribed &&
				SingletonBehaviour<NavigationController>.Instance.inRealmView) {
				RealmCameraController realmCameraController = SingletonBehaviour<NavigationController>.Instance.realmCameraController;

				if (realmCameraController != null) {
					realmCameraController.OnPositionChanged -= OnCameraViewUpdate;
					realmCameraController.OnFieldOfViewChanged -= OnCameraViewUpdate;
				}
				cameraSubscribed = false;
			}
			SingletonBehaviour<NavigationController>.Instance.RemoveCameraObservation(CameraUpdate);
		}
	}

	/// <summary>
	/// Attaches the view handlers the first time realm view is seen; outside realm view only the
	/// flag is cleared.
	/// </summary>
	void CameraUpdate() {
		if (isStatic) {
			return;
		}
		if (SingletonBehaviour<NavigationController>.Instance.inRealmView) {
			if (!cameraSubscribed) {
				RealmCameraController realmCameraController = SingletonBehaviour<NavigationController>.Instance.realmCameraController;
				realmCameraController.OnPositionChanged += OnCameraViewUpdate;
				realmCameraController.OnFieldOfViewChanged += OnCameraViewUpdate;
			}
			cameraSubscribed = true;
		} else {
			cameraSubscribed = false;
		}
	}

	/// <summary>
	/// Projects the tile centre ((coord + 0.5) × TILE_SIZE plus camera offset) to screen pixels,
	/// then scales them to the parent rect. Example: Screen.width 1080, rect width 540, screen x
	/// 540 gives x 270.
	/// </summary>
	public virtual void OnCameraViewUpdate() {
		if (isStatic){
			return;
		}
		if (SingletonBehaviour<NavigationController>.Instance.inRealmView) {
			Vector3 screenPos = new Vector3(coordX + 0.5f, coordY + 0.5f, 0) * RealmLayoutTileController.TILE_SIZE + SingletonBehaviour<NavigationController>.Instance.realmCameraController.offset;
			screenPos = SingletonBehaviour<NavigationController>.Instance.realmCameraController.realmCamera.WorldToScreenPoint(screenPos);

			// Negating a point behind the camera mirrors it, so it lands on the opposite side and
			// is still clamped to an edge.
			if (screenPos.z < 0) {
				screenPos = -screenPos;
			}

			RectTransform parentTransform = parent.Transform as RectTransform;
			float x = screenPos.x / Screen.width * parentTransform.rect.width;
			float y = screenPos.y / Screen.height * parentTransform.rect.height;
			screenPos = new Vector3(x, y, screenPos.z);

			bool clampedWithinBoundary = false;

			float? maxXatMaxBoundary = null;
			float? maxXatMinBoundary = null;

			// Slope of the line from the rect centre to the point, used to slide clamped points
			// along that line rather than snapping each axis separately.
			float gradient = (y - parentTransform.rect.height / 2) / (x - parentTransform.rect.width / 2);
			// Example: rect 1000×2000, right padding 50, point (1200, 1400). Gradient is 400/700 ≈
			// 0.571, x becomes 950, and y where the line meets that edge is 0.571 × 450 + 1000 ≈
			// 1257.
			if (x > parentTransform.rect.width - parent.RightPadding) {
				x = parentTransform.rect.width - parent.RightPadding;

				// check gradient
				maxXatMaxBoundary = gradient * (parentTransform.rect.width - parent.RightPadding - parentTransform.rect.width / 2)
					+ parentTransform.rect.height / 2;
			}
			else if (x < parent.LeftPadding) {
				x = parent.LeftPadding;
				
				// check gradient
				maxXatMinBoundary = gradient * (parent.LeftPadding - parentTransform.rect.width / 2)
					+ parentTransform.rect.height / 2;
			}

			// The side-edge crossing is used only if it falls between the top and bottom borders;
			// otherwise the top/bottom clamp below decides.
			if (maxXatMaxBoundary != null) {
				if (maxXatMaxBoundary <= parentTransform.rect.height - parent.TopPadding
					&& maxXatMaxBoundary >= parent.BottomPadding) {
					y = (float)maxXatMaxBoundary;
					clampedWithinBoundary = true;
				}
			}
			if (maxXatMinBoundary != null) {
				if (maxXatMinBoundary <= parentTransform.rect.height - parent.TopPadding
					&& maxXatMinBoundary >= parent.BottomPadding) {
					y = (float)maxXatMinBoundary;
					clampedWithinBoundary = true;
				}
			}

			// Clamps y to the top or bottom border and recomputes x where the centre line meets
			// it, replacing any side clamp of x.
			if (!clampedWithinBoundary) {
				if (y > parentTransform.rect.height - parent.TopPadding) {
					y = parentTransform.rect.height - parent.TopPadding;
					x = (parentTransform.rect.height - parent.TopPadding - parentTransform.rect.height / 2) / gradient
						+ parentTransform.rect.width / 2;
					clampedWithinBoundary = true;
				}
				else if (y < parent.BottomPadding) {
					y = parent.BottomPadding;
					x = (parent.BottomPadding - parentTransform.rect.height / 2) / gradient
						+ parentTransform.rect.width / 2;
					clampedWithinBoundary = true;
				}
			}

			// Any clamp means off screen, so Exit fires and the arrow shows; otherwise Enter may
			// fire.
			if (clampedWithinBoundary) {
				UpdateOffScreen();
			}
			else {
				UpdateOnScreen();
			}

			// screenPos still holds the unclamped point, so dir points from the shown indicator
			// toward the real target.
			Vector3 finalPos = new Vector3(x, y + offsetY, 0);
			(transform as RectTransform).anchoredPosition = (Vector2)finalPos;
			Vector2 dir = (Vector2)(screenPos - finalPos).normalized;
			UpdateArrow(dir);
			UpdateDistance();
		}
	}

	/// <summary>
	/// Shows travel time as tile distance from the realm point under the view centre (shifted by
	/// OBJECT_ONSCREEN_OFFSET), divided by march speed. Example: 10 tiles at speed 0.5 gives 20 s.
	/// </summary>
	public virtual void UpdateDistance() {
		if (distanceContainer.activeSelf == false) {
			return;
		}
		float marchSpeed = Singleton<AttributeStore>.Instance.Query(AttributeType.MARCH_SPEED, Singleton<ConfigStore>.Instance.GameConfig.val.marchSpeedBase);
		// A zero or negative speed shows the infinite label instead of dividing by it.
		if (marchSpeed <= 0) {
			distanceLabel.text = new LocalizedString("Inf");
		} else {
			RealmCameraController rcc = SingletonBehaviour<NavigationController>.Instance.realmCameraController;
			Vector2 playerRealmPos = rcc.ScreenToRealmPosition(new Vector2(Screen.width / 2f, Screen.height / 2f) + RealmHelper.OBJECT_ONSCREEN_OFFSET);
			Vector2 realmPos = (new Vector2(coordX, coordY) + Vector2.one * 0.5f) * RealmLayoutTileController.TILE_SIZE;
			float timeDiff = (realmPos - playerRealmPos).magnitude / RealmLayoutTileController.TILE_SIZE / marchSpeed;
			if (timeDiff < 1f) {
				distanceLabel.text = new LocalizedString("< 1s");
			} else {
				distanceLabel.text = KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(timeDiff), true);
			}
		}
	}

	/// <summary>
	/// Turns the arrow so its angle is measured from straight down. Vector2.Angle is 0 to 180, and
	/// the cross-product sign extends it to 0 to 360: right (1,0) gives 90, left (−1,0) gives 270.
	/// </summary>
	public virtual void UpdateArrow(Vector2 direction) {
		float angle = Vector2.Angle(direction, -Vector2.up);
		if (Vector3.Cross(direction, -Vector2.up).z > 0) {
			angle = 360.0f - angle;
		}
		// Static indicators always keep the arrow unrotated.
		if (isStatic) {
			angle = 0;
		}
		arrowTransform.localRotation = Quaternion.Euler(0, 0, angle);
	}

	public void OnClick() {

		int realmObjectCoordX = (int)coordX;
		int realmObjectCoordY = (int)coordY;
		// Target and truncated coordinates are captured before the callback, since the indicator
		// may be Reset by then; sites and activities supply exact integer coordinates below.
		RealmObject localRealmObject = realmObject;

		parent.OnIndicatorClick();

		if (localRealmObject != null) {
			Site site = localRealmObject as Site;
			if (site == null) {
				Activity activeActivity = localRealmObject as Activity;
				if (activeActivity != null) {
					realmObjectCoordX = activeActivity.x;
					realmObjectCoordY = activeActivity.y;
				}
			}

			if (site != null) {
				realmObjectCoordX = site.x;
				realmObjectCoordY = site.y;
			}
		}
			

		// After switching to the realm and centring the camera, the callback opens a menu only if
		// the indicator is static or on screen at that moment and the realm context menu is not
		// already shown. A march opens its march menu; a site, or the site under an activity,
		// opens the site menu.
		SingletonBehaviour<NavigationController>.Instance.NavigateToRealm(null, delegate{SingletonBehaviour<NavigationController>.Instance.realmCameraController.CenterAt(realmObjectCoordX, realmObjectCoordY, RealmHelper.OBJECT_ONSCREEN_OFFSET, true, null, () => {
			if (localRealmObject != null) {
				if (isStatic || isOnScreen) {
					if (KrakenScreenController.Instance.realmContextControl.gameObject.activeSelf == false) {
						March march = localRealmObject as March;
						// if the object is a march, display the march menu
						if (march != null) {
							KrakenScreenController.Instance.ShowRealmMenu(march);
						}

						Site site = localRealmObject as Site;
						if (site == null) {
							Activity activeActivity = localRealmObject as Activity;
							if (activeActivity != null) {
								site = Singleton<RealmStore>.Instance.GetSiteAt(activeActivity.x, activeActivity.y);
							}
						}

						if (site != null) {
							KrakenScreenController.Instance.ShowRealmMenu(site);
						}
					}
				}
			}
		});});
	}

	/// <summary>
	/// Schedules Enter only on the off-to-on transition.
	/// </summary>
	public virtual void UpdateOnScreen() {
		if (!isOnScreen) {
			SetTriggerEnter(ENTER_ANIM_DELAY);
		}
		isOnScreen = true;
	}

	/// <summary>
	/// On the on-to-off transition, cancels a still pending delayed Enter and fires Exit; the arrow
	/// is re-enabled on every call.
	/// </summary>
	public virtual void UpdateOffScreen() {
		if (isOnScreen) {
			if (ENTER_ANIM_DELAY > 0) {
				CancelInvoke("AnimatorEnter");
			}
			SetTriggerExit();
		}
		isOnScreen = false;
		arrow.gameObject.SetActive(true);
	}

	/// <summary>
	/// ImmediateEnter forces a single undelayed Enter and is then cleared.
	/// </summary>
	protected void SetTriggerEnter(float delay = 0) {
		if (delay <= 0 || ImmediateEnter) {
			ImmediateEnter = false;
			AnimatorEnter();
		} else {
			Invoke("AnimatorEnter", delay);
		}
	}

	protected void SetTriggerExit(float delay = 0) {
		if (delay <= 0) {
			AnimatorExit();
		} else {
			Invoke("AnimatorExit", delay);
		}
	}

	/// <summary>
	/// Each trigger clears the opposite one, so a stale trigger cannot play after it.
	/// </summary>
	void AnimatorEnter() {
		animator.ResetTrigger("Exit");
		animator.SetTrigger("Enter");
	}

	void AnimatorExit() {
		animator.ResetTrigger("Enter");
		animator.SetTrigger("Exit");
	}

	/// <summary>
	/// While entered, the click collider is disabled; the exit handler below restores it.
	/// </summary>
	public virtual void OnEnterAnimationComplete() {
		uiCollider.Interactable = false;
		uiCollider.gameObject.SetActive(false);
	}

	public virtual void OnExitAnimationComplete() {
		uiCollider.gameObject.SetActive(true);
		uiCollider.Interactable = true;
	}

	/// <summary>
	/// Activates and forces the entered state before reprojecting, which may immediately switch
	/// back to off screen.
	/// </summary>
	public virtual void Show() {
		gameObject.SetActive(true);
		UpdateOnScreen();
		OnCameraViewUpdate();
	}

	/// <summary>
	/// Fires Exit before deactivating; OnDisable then detaches the camera handlers.
	/// </summary>
	public virtual void Hide() {
		UpdateOffScreen();
		gameObject.SetActive(false);
	}
}
