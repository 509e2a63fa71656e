/*
 * Drives a tilted perspective camera over a tile map. Pans and pinches set per-frame velocities,
 * deltaPosition and deltaZoom, which Update decays by friction each frame, while CenterAt and
 * Follow move the camera directly or through a DOTween tween. Moves made by panning and centering
 * go through Translate, which clamps the camera to bounds computed in OnEnable from the map size.
 * Zoom goes through ChangeFieldOfView, which clamps the field of view to an elastic band and ties
 * the far clip plane to it. After moving, Update compares the centre tile, position and field of
 * view with last frame's values and raises the change events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DG.Tweening;
using JALMELIO.Extension;

/// <summary>
/// Handles translating and zooming the camera at the touch point.
/// </summary>
public class RealmCameraController : MonoBehaviour
{
    /// <summary>
    /// Used both as the tween duration in Translate and as the look-ahead in CenterAt(March), so
    /// the camera arrives where the march will be when the tween ends.
    /// </summary>
    private static readonly float REALM_CAMERA_TRANSLATION_TWEEN_TIME = 0.300f;

    // We keep it at a constant angle so the isometric view doesn't change
    public static readonly float CAMERA_ANGLE = -45f;
    // We vary the height so that we can keep the FOV at a constant angle (and given X and Y are changeable, that means Z must be changeable)
    public static readonly float CAMERA_HEIGHT = 15f;
    public static readonly float CAMERA_ZOOM_DEFAULT = 42f;
    /// <summary>
    /// Resting zoom range is CAMERA_ZOOM_MIN..CAMERA_ZOOM_MAX; the elastic bounds below let a pinch
    /// overshoot by 4 degrees on each side before the hard clamp in Zoom and ChangeFieldOfView,
    /// after which Update springs back.
    /// </summary>
    private static readonly float CAMERA_ZOOM_MAX = 60f;
    private static readonly float CAMERA_ZOOM_MIN = 25f;
    private static readonly float CAMERA_ZOOM_ELASTIC_MAX = 64f;
    private static readonly float CAMERA_ZOOM_ELASTIC_MIN = 21f;
    /// <summary>
    /// ChangeFieldOfView lerps the far clip plane from 30 at CAMERA_ZOOM_MIN to 70 at
    /// CAMERA_ZOOM_MAX; Mathf.Lerp clamps its factor, so in the elastic overshoot it stays at 30 or
    /// 70.
    /// </summary>
    private static readonly float CAMERA_FAR_CLIPPING_PLANE_MAX = 70f;
    private static readonly float CAMERA_FAR_CLIPPING_PLANE_MIN = 30f;

    /// <summary>
    /// Number of extra tiles added on each side of currentRange by bufferRange.
    /// </summary>
    private static readonly int BUFFER_SIZE = 7;

    /// <summary>
    /// Update multiplies deltaPosition by this every frame, so pan inertia decays geometrically;
    /// IsStoppingWithin and StoppingCoordinate rely on the series converging, which needs a value
    /// below 1.
    /// </summary>
    private static readonly float TRANSLATE_FRICTION = 0.9f;

    /// <summary>
    /// Converts a change in pinch finger distance into degrees of field of view in Zoom.
    /// </summary>
    private static readonly float ZOOM_SPEED = 0.150f;
    private static readonly float EDITOR_ZOOM_SPEED_MULTIPLIER = 4f;
    /// <summary>
    /// Applied to deltaZoom each frame only while not in elastic spring-back.
    /// </summary>
    private static readonly float ZOOM_FRICTION = 0.85f;
    /// <summary>
    /// Per-frame spring steps: above the max, deltaZoom drops by (64-60)*0.2 = 0.8 each frame;
    /// below the min it grows by (25-21)*0.1 = 0.4.
    /// </summary>
    private static readonly float ZOOM_ELASTICITY_MIN = 0.100f;
    private static readonly float ZOOM_ELASTICITY_MAX = 0.200f;

    /// <summary>
    /// Falls back to the Camera on this GameObject when not assigned; see realmCamera.
    /// </summary>
    [SerializeField]
    private Camera _realmCamera;

    public Camera uiCamera;

    /// <summary>
    /// When false, OnHudConfigurationChanged shrinks the viewport to the rect the HUD reports.
    /// </summary>
    [Tooltip("Should we render behind the HUD?")]
    public bool renderBehindHud = true;
    /// <summary>
    /// Viewport rect captured on first access, so the HUD logic can always revert to it.
    /// </summary>
    private Rect _defaultRealmCameraRect;
    private bool defaultRealmCameraRectInitialized;

    /// <summary>
    /// All four events are raised only from Update, at most once each per frame.
    /// </summary>
    public event Action OnCoordinateChanged;
    public event Action OnPositionChanged;
    public event Action OnFieldOfViewChanged;
    public event Action OnZoomCompleted;

    public Camera realmCamera
    {
        get
        {
            if (_realmCamera == null && gameObject != null)
            {
                _realmCamera = gameObject.GetComponent<Camera>();
            }
            return _realmCamera;
        }
    }

    private Rect defaultRealmCameraRect
    {
        get
        {
            if (!defaultRealmCameraRectInitialized)
            {
                // Captured lazily; OnHudConfigurationChanged reads this before it first assigns
                // realmCamera.rect, so the captured value is the camera's own starting rect.
                _defaultRealmCameraRect = realmCamera.rect;
                defaultRealmCameraRectInitialized = true;
            }
            return _defaultRealmCameraRect;
        }
    }

    private RealmRange _bufferRange;

    public RealmRange bufferRange
    {
        get
        {
            // Expands currentRange by BUFFER_SIZE tiles per side and clamps to valid map indices;
            // e.g. Left 3 gives Max(3-7, 0) = 0 and Right width-3 gives width-1.
            RealmMap map = Singleton<RealmStore>.Instance.currentWorldMap;
            _bufferRange.Left = Mathf.Max(currentRange.Left - BUFFER_SIZE, 0);
            _bufferRange.Right = Mathf.Min(currentRange.Right + BUFFER_SIZE, map.width - 1);
            _bufferRange.Bottom = Mathf.Max(currentRange.Bottom - BUFFER_SIZE, 0);
            _bufferRange.Top = Mathf.Min(currentRange.Top + BUFFER_SIZE, map.height - 1);
            return _bufferRange;
        }
    }

    protected Dictionary<int, RealmMapTileData> gidToTileType;

    /// <summary>
    /// Limits on the camera's own world x and y, set in OnEnable and enforced by Translate.
    /// </summary>
    protected float cameraMinX;
    protected float cameraMaxX;
    protected float cameraMinY;
    protected float cameraMaxY;

    private RealmRange _currentRange;

    /// <summary>
    /// World position of the realm's local origin; subtracted to turn world positions into
    /// realm-local ones.
    /// </summary>
    public Vector3 offset;

    public RealmCoordinate currentCenter
    {
        // Tile under the screen centre, not clamped, so it can be negative near the map's lower
        // edges.
        get { return ScreenToRealmCoordinate(Screen.width / 2f, Screen.height / 2f); }
    }

    public RealmRange currentRange
    {
        get
        {
            // Horizontal extent is sampled along a row at 80% of screen height, vertical extent
            // along the screen's vertical centre line.
            _currentRange.Left = ScreenToRealmCoordinate(0, Screen.height * 0.8f).x; // xMin
            _currentRange.Right = ScreenToRealmCoordinate(Screen.width, Screen.height * 0.8f).x; // xMax
            _currentRange.Bottom = ScreenToRealmCoordinate(Screen.width / 2f, 0).y; // yMin
            _currentRange.Top = ScreenToRealmCoordinate(Screen.width / 2f, Screen.height).y; // yMax
            return _currentRange;
        }
    }

    public RealmCoordinate currentUiCenter
    {
        // Tile under the screen centre shifted by OBJECT_ONSCREEN_OFFSET, with negative indices
        // clamped to 0.
        get { return ScreenToRealmCoordinate(new Vector2(Screen.width / 2f, Screen.height / 2f) + RealmHelper.OBJECT_ONSCREEN_OFFSET, true); }
    }

    private void Awake()
    {
        // The ray maths in ScreenToRealmPosition assumes this fixed height and tilt; changing
        // either here without it breaks screen-to-tile mapping.
        transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, -CAMERA_HEIGHT);
        transform.rotation = Quaternion.Euler(CAMERA_ANGLE, 0, 0);

        // Registers with NavigationController, which is where RealmInputController looks the
        // camera up.
        SingletonBehaviour<NavigationController>.Instance.realmCameraController = this;
    }

    private void OnEnable()
    {
        RealmMap worldMap = Singleton<RealmStore>.Instance.currentWorldMap;
        // Half a tile, used for both axes, so the bounds sit on tile centres: from offset + half a
        // tile up to the centre of tile width-1 or height-1.
        float offsetX = RealmLayoutTileController.TILE_SIZE * 0.5f;
        cameraMinX = offset.x + offsetX;
        cameraMinY = offset.y + offsetX;
        // With the camera tilted -45 degrees at height 15, its centre ray meets the ground 15
        // units further along y than the camera itself; tan(-45°) = -1 shifts both y bounds by -15
        // so the viewed centre, not the camera, stays between the first and last tile centres.
        cameraMinY += CAMERA_HEIGHT * Mathf.Tan(CAMERA_ANGLE * Mathf.Deg2Rad);
        cameraMaxX = offset.x + offsetX + (worldMap.width - 1) * RealmLayoutTileController.TILE_SIZE;
        cameraMaxY = offset.y + offsetX + (worldMap.height - 1) * RealmLayoutTileController.TILE_SIZE;
        cameraMaxY += CAMERA_HEIGHT * Mathf.Tan(CAMERA_ANGLE * Mathf.Deg2Rad);

        realmCamera.fieldOfView = PreferenceStore.Instance.realmCameraZoomLevel;
        // Synced with the restored zoom so Update does not raise OnFieldOfViewChanged for it.
        lastFieldOfView = realmCamera.fieldOfView;

        KrakenScreenController.Instance.hudConfigurationChanged.Observe(OnHudConfigurationChanged);
        // Applied once immediately because the observation only fires on later HUD changes.
        OnHudConfigurationChanged();
    }

    private void OnDisable()
    {
        KrakenScreenController.Instance.hudConfigurationChanged.RemoveObservation(OnHudConfigurationChanged);
    }

    private void OnHudConfigurationChanged()
    {
        // Attempt to get a new view rect w.r.t. the hud (which may have changed as a result of the observation above)
        Rect newViewRect;
        Rect defaultRect = defaultRealmCameraRect;
        // The viewport is shrunk only when rendering behind the HUD is off and the HUD supplies a
        // rect; every other case restores the original rect.
        if (!renderBehindHud && KrakenScreenController.Instance.GetHudViewRect(realmCamera, out newViewRect))
        {
            // New view rect found. Resize the viewport to the new size.
            realmCamera.rect = newViewRect;
        }
        else
        {
            // Revert back to the default realm camera rect
            realmCamera.rect = defaultRect;
        }
    }

    private void Start()
    {
        // Sentinel values that the real centre and position will differ from, so the first Update
        // raises OnCoordinateChanged and OnPositionChanged.
        lastCoordinate = new RealmCoordinate { x = -1, y = -1 };
        lastPosition = -Vector3.one;
        lastFieldOfView = realmCamera.fieldOfView;

        // positionInitialized is set only by the completion wrapper in CenterAtPosition, which
        // only the animated tween path invokes.
        if (!positionInitialized)
        {
            Site userSite = Singleton<RealmStore>.Instance.UserCitySite;
            if (userSite != null)
            {
                CenterAt(userSite, RealmHelper.OBJECT_ONSCREEN_OFFSET);
            }
            else
            {
                CenterAt(0, 0);
            }
        }
    }

    private RealmCoordinate lastCoordinate;
    private Vector3 lastPosition;
    private bool positionInitialized;
    /// <summary>
    /// Set when a tween ends or is cut short, or pan inertia is stopped; makes the next Update
    /// raise both position events even without movement, then is cleared at the end of that Update.
    /// </summary>
    private bool forceNotifyPositionChange;

    private Tweener cameraMoveTweener;

    /// <summary>
    /// Zoom state: zoomCompleted is false from Zoom until Update sees the velocity spent within
    /// limits; zoomElastic is true while springing back from overshoot.
    /// </summary>
    private bool zoomCompleted = true;
    private bool zoomElastic;

    /// <summary>
    /// Per-frame field-of-view change; positive widens the view (zooms out), negative zooms in.
    /// </summary>
    public float deltaZoom;
    private float lastFieldOfView;
    /// <summary>
    /// Per-frame world-space pan velocity set by Pan and decayed in Update.
    /// </summary>
    private Vector3 deltaPosition;

    private GameObject followingObject;
    private Vector2 followingOffset;
    /// <summary>
    /// Kept so Update can find the march's controller again if the followed object is replaced or
    /// deactivated.
    /// </summary>
    private RealmKey followingMarchKey;

    private System.Action translationAnimationStart;
    private System.Action translationAnimationComplete;

    private void Update()
    {
        // Elasticity on zoom if we're beyond the max or min zoom level
        if (zoomElastic)
        {
            if (realmCamera.fieldOfView > CAMERA_ZOOM_MAX)
            {
                // Friction is skipped while elastic, so the pull accumulates but is capped at the
                // distance back to the limit. E.g. FOV 63: deltaZoom -0.8 gives 62.2; then -1.6
                // gives 60.6; then -2.4 is capped at -0.6, landing exactly on 60.
                deltaZoom -= (CAMERA_ZOOM_ELASTIC_MAX - CAMERA_ZOOM_MAX) * ZOOM_ELASTICITY_MAX;
				deltaZoom = Mathf.Max(CAMERA_ZOOM_MAX - realmCamera.fieldOfView, deltaZoom);
            }
            else if (realmCamera.fieldOfView < CAMERA_ZOOM_MIN)
            {
                // Mirror of the case above with steps of 0.4, capped so the spring lands exactly
                // on CAMERA_ZOOM_MIN.
                deltaZoom += (CAMERA_ZOOM_MIN - CAMERA_ZOOM_ELASTIC_MIN) * ZOOM_ELASTICITY_MIN;
                deltaZoom = Mathf.Min(CAMERA_ZOOM_MIN - realmCamera.fieldOfView, deltaZoom);
            }
        }

        if (Mathf.Abs(deltaZoom) > 0.0001f)
        {
            if (!zoomElastic)
            {
                deltaZoom *= ZOOM_FRICTION;
            }

            // A clipped change means the elastic band was hit, so the remaining velocity is
            // dropped.
            bool clipped = ChangeFieldOfView(deltaZoom);
            if (clipped)
            {
                deltaZoom = 0f;
            }

            if (zoomElastic)
            {
                // If we're within our max/min zoom level, stop the current zoom
                if (Mathf.Abs(realmCamera.fieldOfView - CAMERA_ZOOM_MAX) < 0.0001f
                    || Mathf.Abs(realmCamera.fieldOfView - CAMERA_ZOOM_MIN) < 0.0001f)
                {
                    deltaZoom = 0f;
                }
            }
        }
        else if (!zoomCompleted)
        {
            // If we're zooming: if we're beyond max/min zoom levels, start the elasticity
            if (!zoomElastic && (realmCamera.fieldOfView > CAMERA_ZOOM_MAX || realmCamera.fieldOfView < CAMERA_ZOOM_MIN))
            {
                zoomElastic = true;
            }
            else
            {
                // Otherwise the zooming is done
                deltaZoom = 0f;
                zoomElastic = false;
                zoomCompleted = true;
                PreferenceStore.Instance.realmCameraZoomLevel = realmCamera.fieldOfView;

                if (OnZoomCompleted != null)
                {
                    OnZoomCompleted();
                }
            }
        }

        if (followingMarchKey != null)
        {
            // The followed object is gone or inactive. If the march no longer exists, following
            // ends; otherwise the controller is fetched again, and a null result is retried on the
            // next frame.
            if (followingObject == null || !followingObject.activeSelf)
            {
                // Our march is destroyed
                March march = Singleton<RealmStore>.Instance.marches.GetValueOrNull(followingMarchKey);
                if (march == null)
                {
                    StopFollowing();
                }
                else
                {
                    MarchController marchController = SingletonBehaviour<RealmController>.Instance.GetMarchController(followingMarchKey);
                    if (marchController != null)
                    {
                        followingObject = marchController.gameObject;
                    }
                    else
                    {
                        followingObject = null;
                    }
                }
            }
        }
        if (followingObject != null && followingObject.activeSelf)
        {
            // The Vector2 conversion drops z, so the camera keeps its height. This moves the
            // transform directly, so the Translate bounds do not apply while following.
            Vector2 cameraTranslation = followingObject.transform.position + (Vector3)followingOffset - transform.position;
            transform.Translate(cameraTranslation, Space.World);
        }
        else if (deltaPosition.magnitude > 0.0001f)
        {
            // Friction is applied before moving; Pan pre-divides by it, so the first frame moves
            // the full finger delta. E.g. a 1-unit drag stores 1.111, then moves 1.0, 0.9, 0.81
            // and so on.
            deltaPosition *= TRANSLATE_FRICTION;
            Translate(new Vector2(deltaPosition.x, deltaPosition.y));
        }

        RealmCoordinate coordinate = currentCenter;
        if (coordinate != lastCoordinate || forceNotifyPositionChange)
        {
            lastCoordinate = coordinate;
            if (OnCoordinateChanged != null)
            {
                OnCoordinateChanged();
            }
        }

        Vector3 position = transform.position;
        if (position != lastPosition || forceNotifyPositionChange)
        {
            lastPosition = position;
            if (OnPositionChanged != null)
            {
                OnPositionChanged();
            }
        }

        var newFieldOfView = realmCamera.fieldOfView;
        if (Mathf.Abs(newFieldOfView - lastFieldOfView) > Mathf.Epsilon)
        {
            lastFieldOfView = newFieldOfView;
            if (OnFieldOfViewChanged != null)
            {
                OnFieldOfViewChanged();
            }
        }

        // Cleared only after both position events have had the chance to fire this frame.
        if (forceNotifyPositionChange)
        {
            forceNotifyPositionChange = false;
        }
    }

    public RealmCoordinate ScreenToRealmCoordinate(float screenX, float screenY)
    {
        return ScreenToRealmCoordinate(new Vector2(screenX, screenY));
    }

    public RealmCoordinate ScreenToRealmCoordinate(Vector2 screenPoint, bool bound = false)
    {
        // World-space point; offset is removed inside RealmPositionToRealmCoordinate.
        Vector2 realmPoint = ScreenToRealmPosition(screenPoint, false);
        return RealmPositionToRealmCoordinate(realmPoint, false, bound);
    }

    public Vector2 ScreenToRealmPosition(Vector2 screenPoint, bool useLocalSpace = true)
    {
        Vector3 direction = realmCamera.ScreenPointToRay(screenPoint).direction;
        // Scales the ray so its z component equals CAMERA_HEIGHT, landing on the ground plane
        // CAMERA_HEIGHT ahead of the camera in z; the return converts to Vector2 and drops z.
        Vector3 iso_distance = direction / direction.z * CAMERA_HEIGHT;
        Vector3 realmPoint = transform.position + iso_distance;
        if (useLocalSpace)
        {
            realmPoint -= offset;
        }
        return realmPoint;
    }

    public RealmCoordinate RealmPositionToRealmCoordinate(Vector2 realmPosition, bool useLocalSpace = true, bool bound = false)
    {
        if (!useLocalSpace)
        {
            realmPosition -= (Vector2)offset;
        }
        // Rounding value/TILE_SIZE - 0.5 acts as a floor. In tile units, 2.5 becomes 2.0, giving
        // 2, and 3.1 becomes 2.6, giving 3; at an exact edge such as 3.0, Mathf.RoundToInt rounds
        // 2.5 to the even index 2.
        int x = Mathf.RoundToInt(realmPosition.x / RealmLayoutTileController.TILE_SIZE - 0.5f);
        int y = Mathf.RoundToInt(realmPosition.y / RealmLayoutTileController.TILE_SIZE - 0.5f);

        // Only the lower edge is clamped; indices past the map's width or height pass through.
        if (bound)
        {
            if (x < 0)
            {
                x = 0;
            }
            if (y < 0)
            {
                y = 0;
            }
        }

        return new RealmCoordinate { x = x, y = y };
    }

    public void CenterAt(Site site, Vector2 onScreenOffset, bool animated = false, System.Action onAnimationStart = null, System.Action onAnimationComplete = null)
    {
        CenterAt(site.x, site.y, onScreenOffset, animated, onAnimationStart, onAnimationComplete);
    }

    public void CenterAt(March march, Vector2 onScreenOffset, bool animated = false, System.Action onAnimationStart = null, System.Action onAnimationComplete = null)
    {
        if (animated)
        {
            // The animated path predicts the march's position at server time plus the tween
            // duration; the immediate path snaps to the centre of its current tile instead.
            DateTime futureTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime
                + TimeSpan.FromSeconds(REALM_CAMERA_TRANSLATION_TWEEN_TIME);
            Vector3 futurePosition = (Vector3)march.GetPosition(futureTime); // use the position ~0.300s from now
            CenterAtPosition(futurePosition, onScreenOffset, animated, onAnimationStart, onAnimationComplete);
        }
        else
        {
            RealmCoordinate coord = march.CurrentCoordinate;
            CenterAt(coord.x, coord.y, onScreenOffset, animated, onAnimationStart, onAnimationComplete);
        }
    }

    public void CenterAt(int x, int y, bool animated = false, System.Action onAnimationStart = null, System.Action onAnimationComplete = null, bool centerY = false)
    {
        // centerY puts the object at the screen's centre; otherwise it sits off centre by the usual on-screen offset.
        CenterAt(x, y, centerY ? Vector2.zero : RealmHelper.OBJECT_ONSCREEN_OFFSET, animated, onAnimationStart, onAnimationComplete);
    }

    public void CenterAt(int x, int y, Vector2 onScreenOffset, bool animated = false, System.Action onAnimationStart = null, System.Action onAnimationComplete = null)
    {
        // Offset by half a tile to center towards camera
        Vector3 objectWorldPosition = new Vector3(x + 0.5f, y + 0.5f, 0) * RealmLayoutTileController.TILE_SIZE;
        CenterAtPosition(objectWorldPosition, onScreenOffset, animated, onAnimationStart, onAnimationComplete);
    }

    private void CenterAtPosition(Vector3 targetPosition, Vector2 onScreenOffset, bool animated = false, System.Action onAnimationStart = null, System.Action onAnimationComplete = null)
    {
        // Any tween, follow and pan inertia are stopped first, so only this move acts on the
        // camera.
        ResetAnimatedTranslationState();
        StopFollowing();
        StopPanning();
        Vector2 screenPos = new Vector2(Screen.width / 2f, Screen.height / 2f) + onScreenOffset;
        // Realm-local point currently under the screen centre plus onScreenOffset. Moving by
        // target minus this point puts the target there; e.g. point (10,20) and target (12,25)
        // move the camera by (2,5).
        Vector3 cameraCenterInWorld = ScreenToRealmPosition(screenPos);
        System.Action onAnimationCompleteAction =() => {
            if (onAnimationComplete != null)
            {
                onAnimationComplete();
            }
            positionInitialized = true;
        };
        Translate(targetPosition - cameraCenterInWorld, animated, onAnimationStart, onAnimationCompleteAction);
    }

    public void FollowMarch(March march, Vector2 onScreenOffset)
    {
        if (march != null)
        {
            // Centres immediately; if no controller exists yet, only the key is stored, and Update
            // attaches to the controller once it appears.
            CenterAt(march, onScreenOffset);
            MarchController marchController = SingletonBehaviour<RealmController>.Instance.GetMarchController(march.objectType, march.objectId);
            if (marchController == null)
            {
                Follow(null, onScreenOffset, march.key);
            }
            else
            {
                Follow(marchController.gameObject, onScreenOffset, march.key);
            }
        }
    }

    public void Follow(GameObject obj, Vector2 onScreenOffset, RealmKey marchKey = null)
    {
        ResetAnimatedTranslationState();
        StopPanning();
        Vector2 screenPos = new Vector2(Screen.width / 2f, Screen.height / 2f) + onScreenOffset;
        Vector3 cameraCenterInWorld = ScreenToRealmPosition(screenPos);
        // Camera world position minus the world point under the chosen screen spot; Update keeps
        // the camera at object position plus this, holding the object under that spot.
        followingOffset = transform.position - offset - cameraCenterInWorld;
        followingObject = obj;
        followingMarchKey = marchKey;
    }

    public bool IsFollowing
    {
        get { return followingObject != null; }
    }

    public bool StopFollowing()
    {
        // IsFollowing checks only followingObject, so following by key alone reports false here
        // while still clearing the key.
        bool result = IsFollowing;
        followingObject = null;
        followingMarchKey = null;

        return result;
    }

    /// <summary>
    /// Pan the current view.
    /// </summary>
    public void Pan(Vector3 fromPosition, Vector3 toPosition)
    {
        ResetAnimatedTranslationState();
        StopFollowing();
        // From-minus-to reverses the finger motion so the map tracks the finger; dividing by the
        // friction offsets the multiply in Update.
        deltaPosition = (ScreenToRealmPosition(fromPosition) - ScreenToRealmPosition(toPosition)) / TRANSLATE_FRICTION;
    }

    public bool IsPanning
    {
        get { return deltaPosition.magnitude > 0.0001f; }
    }

    public bool StopPanning()
    {
        // Reports whether inertia was active before the call; StopTranslation either finishes a
        // playing tween or clears the inertia.
        bool result = IsPanning;

        StopTranslation();

        return result;
    }

    private bool Translate(Vector2 translation, bool animated = false, System.Action onAnimationStart = null, System.Action onAnimationComplete = null)
    {
        bool clipped = false;

        // Each axis is clipped so the camera's world x and y stay within the OnEnable bounds. E.g.
        // x 95, max 100 and translation 10 becomes 5, and the method returns true.
        if (transform.position.x + translation.x > cameraMaxX)
        {
            translation.x = cameraMaxX - transform.position.x;
            clipped = true;
        }
        else if (transform.position.x + translation.x < cameraMinX)
        {
            translation.x = cameraMinX - transform.position.x;
            clipped = true;
        }

        if (transform.position.y + translation.y > cameraMaxY)
        {
            translation.y = cameraMaxY - transform.position.y;
            clipped = true;
        }
        else if (transform.position.y + translation.y < cameraMinY)
        {
            translation.y = cameraMinY - transform.position.y;
            clipped = true;
        }

        // Get rid of references etc
        translationAnimationStart = translationAnimationComplete = null;

        if (!animated)
        {
            // A running tween is finished first so it does not keep moving the camera after this
            // direct move.
            ResetAnimatedTranslationState();

            transform.Translate(translation, Space.World);
        }
        else
        {
            translationAnimationStart = onAnimationStart;
            translationAnimationComplete = onAnimationComplete;

            // The tween's start and complete hooks go through the handlers that maintain
            // IsTranslationAnimating and invoke the stored callbacks once.
            cameraMoveTweener = transform.DOLocalMove(transform.localPosition + (Vector3)translation, REALM_CAMERA_TRANSLATION_TWEEN_TIME)
                .SetEase(Ease.InOutQuart)
                .OnStart(OnTranslationAnimationStart)
                .OnComplete(OnTranslationAnimationComplete);
        }

        return clipped;
    }

    private void StopTranslation()
    {
        if (IsTranslationAnimating && cameraMoveTweener != null && cameraMoveTweener.IsPlaying())
        {
            // Jumps the tween to its end and fires its completion, which sets
            // forceNotifyPositionChange.
            cameraMoveTweener.Complete(withCallbacks: true);
        }
        else if (!IsTranslationAnimating) {
            deltaPosition = Vector3.zero;
            forceNotifyPositionChange = true;
        }
    }

    /// <summary>
    /// Set by the tween's OnStart callback, not when the tween is created, and cleared on
    /// completion or reset.
    /// </summary>
    public bool IsTranslationAnimating { get; private set; }

    private void OnTranslationAnimationStart()
    {
        IsTranslationAnimating = true;

        if (translationAnimationStart != null)
        {
            translationAnimationStart.Invoke();
            translationAnimationStart = null;
        }
    }

    private void OnTranslationAnimationComplete()
    {
        // The caller's callback runs before the flags change.
        if (translationAnimationComplete != null)
        {
            translationAnimationComplete.Invoke();
            translationAnimationComplete = null;
        }

        IsTranslationAnimating = false;
        forceNotifyPositionChange = true;
    }

    private void ResetAnimatedTranslationState()
    {
        // If we're already animating, finish the animation
        if (IsTranslationAnimating)
        {
            // Snaps the tween to its end position, then clears stored callbacks so they cannot run
            // later.
            if (cameraMoveTweener != null)
            {
                if (!cameraMoveTweener.IsComplete()) {
                    cameraMoveTweener.Complete(); 
                }
                cameraMoveTweener = null;
            }

            translationAnimationStart = null;
            translationAnimationComplete = null;

            IsTranslationAnimating = false;
            forceNotifyPositionChange = true;
        }
    }

    public bool IsStoppingWithin(float stoppingDistance)
    {
        float magnitude = deltaPosition.magnitude;

        // Fix precision problems
        if (magnitude > 0.0001f && TRANSLATE_FRICTION >= 1f)
        {
            return false;
        }

        if (magnitude <= 0.0001f)
        {
            return true;
        }
        // magnitude/(1-friction) bounds the total remaining travel. With friction 0.9, inertia
        // counts as stopping within a distance d when its per-frame speed is at most 0.1*d.
        return magnitude <= (1 - TRANSLATE_FRICTION) * stoppingDistance;
    }

    public bool IsStopping
    {
        // True when the remaining inertia would carry the camera less than one tile.
        get { return IsStoppingWithin(RealmLayoutTileController.TILE_SIZE); }
    }

    public RealmCoordinate StoppingCoordinate
    {
        get
        {
            // Remaining travel of the decay series is delta*f/(1-f), which is 9*deltaPosition at
            // 0.9. The coordinate is taken from the camera's own x and y, not the point under the
            // screen centre.
            Vector3 stoppingDirection = deltaPosition * (TRANSLATE_FRICTION / (1 - TRANSLATE_FRICTION));
            return RealmPositionToRealmCoordinate(transform.position + stoppingDirection, false, false);
        }
    }

    /// <summary>
    /// Zoom in or out.
    /// </summary>
    public void Zoom(Vector3 fromTouchDelta, Vector3 toTouchDelta)
    {
        StopPanning();

        zoomCompleted = false;
        zoomElastic = false;
        float zoomSpeed = ZOOM_SPEED;
        // Fingers spreading gives a negative value, which zooms in; e.g. 100 to 120 px gives
        // -20*0.15/0.85 ≈ -3.53, and the first frame applies -3.0. The result is clamped so the
        // view cannot leave the elastic band.
        deltaZoom = Mathf.Clamp((fromTouchDelta.magnitude - toTouchDelta.magnitude) * zoomSpeed / ZOOM_FRICTION,
            CAMERA_ZOOM_ELASTIC_MIN - realmCamera.fieldOfView,
            CAMERA_ZOOM_ELASTIC_MAX - realmCamera.fieldOfView);
    }

    public bool IsZooming
    {
        // Counts only a positive deltaZoom; a zoom-in velocity reports false.
        get { return deltaZoom > 0.0001f; }
    }

    public bool StopZooming()
    {
        bool result = IsZooming;

        // zoomCompleted stays false, so the next Update still runs the completion or spring-back
        // branch.
        deltaZoom = 0f;

        return result;
    }

    private bool ChangeFieldOfView(float zoom)
    {
        // The change is clamped so the field of view stays between 21 and 64.
        float clippedZoom = Mathf.Clamp(zoom, CAMERA_ZOOM_ELASTIC_MIN - realmCamera.fieldOfView,
            CAMERA_ZOOM_ELASTIC_MAX - realmCamera.fieldOfView);
        realmCamera.fieldOfView += clippedZoom;
        // Set the far clipping plane related to the field of view (zooming in should mean for clipping to occur sooner)
        realmCamera.farClipPlane = Mathf.Lerp(CAMERA_FAR_CLIPPING_PLANE_MIN, CAMERA_FAR_CLIPPING_PLANE_MAX,
            (realmCamera.fieldOfView - CAMERA_ZOOM_MIN) / (CAMERA_ZOOM_MAX - CAMERA_ZOOM_MIN));
        // True when the clamp altered the requested change; Update then drops the remaining
        // velocity.
        return Mathf.Abs(clippedZoom - zoom) > 0.0001f;
    }
}
