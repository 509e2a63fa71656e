/*
 * Moves a city camera between a bounded panning view (ON_RAILS) and a close-up view of a target
 * (FOCUSED), fading a vignette to match. SetCameraTarget and ReleaseCameraTarget compute
 * railPosition and focusedPosition and record a start pose and start time; LateUpdate then plays a
 * timed curve from that pose and snaps to the current state's pose once the time is up. Pan and
 * PanRelease turn drags into either inertial rail movement, which LateUpdate decays by
 * translateFriction, or a partial pull toward the rail view while focused that breaks focus past a
 * distance or speed threshold. Initialize must run before targeting or panning, since the vignette
 * controller and constraints are used there without null checks.
 */
using System;
using UnityEngine;
using JALMELIO.Observation;

public class CityCameraController : MonoBehaviour
{
    #region Nested

    /// <summary>
    /// Scene settings that limit rail panning: a start transform, a 2D collider whose bounds are
    /// the allowed area, and per-axis flags; ClampToRail and Translate pin any axis whose flag is
    /// false.
    /// </summary>
    [Serializable]
    public class Constraints
    {
        public Transform cameraStart;
        public BoxCollider2D panConstraints;
        public bool panHorizontal;
        public bool panVertical = true;
        
        private Bounds? _cameraBounds;
        /// <summary>
        /// Reads the collider's bounds on first access and caches them, then disables the collider;
        /// every later read returns the cached value without touching the collider.
        /// </summary>
        public Bounds cameraBounds
        {
            get
            {
                if (!_cameraBounds.HasValue)
                {
                    _cameraBounds = panConstraints.bounds;
                    panConstraints.enabled = false;
                }

                return _cameraBounds.Value;
            }
            private set { }
        }

        public Vector3 startPosition
        {
            get { return cameraStart.position; }
            private set { }
        }
    }

    /// <summary>
    /// LateUpdate chooses every animation target (position, pitch, vignette, curve) from this
    /// value.
    /// </summary>
    private enum State
    {
        ON_RAILS = 0,
        FOCUSED
    }

    /// <summary>
    /// Invoked from Pan when a drag breaks focus; ReleaseCameraTarget clears it.
    /// </summary>
    public delegate void FocusBreakCallback();
    #endregion
    #region Editor Attributes
    [Header("Primary Components")]
    public Camera cityCamera;

    [Header("Animation Parameters")]
    public AnimationCurve zoomInCurve;
    public AnimationCurve zoomOutCurve;
    
    [Space]
    public float translateFriction = 0.9f;
    
    [Space] 
    public float railRotation = -35f;
    public float railHeight = 9f;
    
    [Space]
    public float focusedRotation = -50f;
    public float focusedHeight = 6f;

    [Header("Vignette Settings")]
    public Color vignetteTargetColor = Color.grey;
    public float vignetteStartingRadius = 10f;
    
    [Header("Focus Ripping Settings")]
    public AnimationCurve ripEffectivenessCurve;
    /// <summary>
    /// Both ratios are fractions of Screen.height: a total drag beyond ripDistanceScreenRatio, or a
    /// single drag step beyond flingRipVelocityScreenRatio, breaks focus.
    /// </summary>
    public float ripDistanceScreenRatio = 0.5f;
    /// <summary>
    /// Scales GetRipLerpValue, so a pull that has not broken focus only moves part of the way
    /// toward the rail pose.
    /// </summary>
    public float ripAnimationRatio = 0.7f;
    public float ripPanEffectiveness = 0.3f;
    public float flingRipVelocityScreenRatio = 0.05f;

    [Header("Debug Parameters")] 
    public Vector3 railOffset;
    public Vector3 focusedOffset;
    public Vector3 creationOffset;
    
    #endregion
    #region Local Variables
    
    private Rect _defaultCityCameraRect;
    private bool defaultCityCameraRectInitialized;
    /// <summary>
    /// Captures cityCamera.rect on first read, before OnHudConfigurationChanged ever replaces it,
    /// so it holds the scene's original viewport.
    /// </summary>
    private Rect defaultCityCameraRect
    {
        get
        {
            if (!defaultCityCameraRectInitialized)
            {
                _defaultCityCameraRect = cityCamera.rect;
                defaultCityCameraRectInitialized = true;
            }

            return _defaultCityCameraRect;
        }
    }

    public bool renderBehindHud = true;
    
    private VignetteController _vignetteController;
    
    private Transform _cachedCityCameraTransform = null;
    private Transform CityCameraTransform
    {
        get
        {
            if (_cachedCityCameraTransform == null)
            {
                _cachedCityCameraTransform = cityCamera.GetComponent<Transform>();
            }

            return _cachedCityCameraTransform;
        }
        set { }
    }

    private Quaternion? _calculatedRailRotation;
    /// <summary>
    /// Built once from railRotation; later changes to railRotation don't affect it, while
    /// LateUpdate and Pan build their rotations from the float directly.
    /// </summary>
    private Quaternion RailRotation
    {
        get
        {
            if (!_calculatedRailRotation.HasValue)
            {
                _calculatedRailRotation = Quaternion.Euler(new Vector3(railRotation, 0, 0));
            }

            return _calculatedRailRotation.Value;
        }
        set { }
    }

    private Quaternion? _calculatedFocusedRotation;
    private Quaternion FocusedRotation
    {
        get
        {
            if (!_calculatedFocusedRotation.HasValue)
            {
                _calculatedFocusedRotation = Quaternion.Euler(new Vector3(focusedRotation, 0, 0));
            }
            
            return _calculatedFocusedRotation.Value;
        }
        set { }
    }

    private State state;

    /// <summary>
    /// Camera position for the rail view, already including railOffset; moved by Translate within
    /// the bounds.
    /// </summary>
    private Vector3 railPosition;
    private Vector3 focusedPosition;

    /// <summary>
    /// World-space inertial movement applied each LateUpdate; each Pan call replaces it rather than
    /// adding to it.
    /// </summary>
    private Vector3 deltaPosition;

    /// <summary>
    /// With float.MinValue the elapsed time is enormous, so no transition plays until a method sets
    /// a real start time.
    /// </summary>
    private float lerpStartTime = float.MinValue;
    public float zoomTransitionDuration = 0.25f;

    /// <summary>
    /// Snapshot of the pose and vignette a transition starts from; LateUpdate interpolates from
    /// these toward the state's targets.
    /// </summary>
    private Vector3 lerpStartPosition;
    private float lerpStartRotation;
    private Color lerpStartVignetteColor;
    private float lerpStartVignetteRadius;
    
    private FocusBreakCallback focusBreakCallback;

    public VignetteController VignetteController
    {
        get { return _vignetteController; }
        set { _vignetteController = value; }
    }

    private Constraints _cameraConstraints;
    
    public Constraints CameraConstraints
    {
        get { return _cameraConstraints; }
        set { _cameraConstraints = value; }
    }
    
    protected bool _animating = false;
    public SimpleObservable<bool> animatingObservable = new SimpleObservable<bool>();
    
    public bool Animating
    {
        get { return _animating; }
        // Observers are told only when the value actually changes, and before the field is
        // updated.
        set
        {
            if (_animating != value)
            { 
                animatingObservable.NotifyObservers(value);
            }
            _animating = value;
        }
    }

    /// <summary>
    /// True from the first drag while focused until focus breaks or PanRelease; while set,
    /// LateUpdate stops snapping so the pose Pan sets stays on screen.
    /// </summary>
    private bool focusRipping = false;
    private Vector3 ripStartPosition;
    
    private Vector3 ripToRailPosition;
    
    /// <summary>
    /// Camera pose and railPosition at the start of a rip, used as the interpolation start and to
    /// undo rip panning in PanRelease.
    /// </summary>
    private Vector3 ripCameraPosition;
    private float ripCameraOrientation;
    private Vector3 ripRailPosition;

    /// <summary>
    /// Set while ReleaseCameraTarget's animation runs, so repeated calls don't restart it;
    /// LateUpdate clears it when the transition ends.
    /// </summary>
    private bool releasingFocus;
    #endregion

    private void Awake()
    {
        // The rotation must be set before casting the ray below, because ScreenPointToRay depends
        // on the camera's orientation.
        CityCameraTransform.localPosition = new Vector3(
            CityCameraTransform.localPosition.x, 
            CityCameraTransform.localPosition.y, 
            -railHeight);

        CityCameraTransform.rotation = Quaternion.Euler(railRotation, 0, 0);

        Vector3 railRay = cityCamera.ScreenPointToRay(new Vector2(Screen.width / 2, Screen.height / 2)).direction;
        // The centre ray is scaled so its z becomes -railHeight, giving the vector from the ground
        // point at screen centre back to the camera; with railHeight 9 and ray z 0.8, the ray is
        // multiplied by -11.25.
        railOffset = railRay / railRay.z * -1f * railHeight;

        NavigationController.Instance.cityCameraController = this;
    }

    private void OnDisable()
    {
        KrakenScreenController.Instance.hudConfigurationChanged.RemoveObservation(OnHudConfigurationChanged);
    }

    /// <summary>
    /// Requires a non-null vignetteController: the unanimated SetCameraTarget below deactivates it
    /// directly.
    /// </summary>
    public void Initialize(VignetteController vignetteController, Constraints cameraConstraints)
    {
        VignetteController = vignetteController;
        CameraConstraints = cameraConstraints;

        // Setting ON_RAILS first makes the rail branch of SetCameraTarget place the camera at the
        // start position straight away.
        state = State.ON_RAILS;
        SetCameraTarget(CameraConstraints.startPosition, false, false);
        cityCamera.transparencySortMode = TransparencySortMode.Orthographic;

        KrakenScreenController.Instance.hudConfigurationChanged.Observe(OnHudConfigurationChanged);
        // Applies the current HUD layout right away instead of waiting for the next change
        // notification.
        OnHudConfigurationChanged();
    }

    private void OnHudConfigurationChanged()
    {
        Rect hudViewRect;
        // Read before any assignment so the first call records the untouched viewport.
        Rect defaultRect = defaultCityCameraRect;
        // With renderBehindHud false and a HUD rect available, the camera only draws inside that
        // rect; otherwise it keeps the original viewport.
        if (!renderBehindHud && KrakenScreenController.Instance.GetHudViewRect(cityCamera, out hudViewRect))
        {
            cityCamera.rect = hudViewRect;
        }
        else
        {
            cityCamera.rect = defaultRect;
        }
    }

    private void LateUpdate()
    {
        // Inertia: multiplying before Translate undoes Pan's division by translateFriction, so the
        // first frame moves exactly the dragged distance.
        if (deltaPosition.magnitude > 0.0001f)
        {
            deltaPosition *= translateFriction;
            Translate(new Vector2(deltaPosition.x, deltaPosition.y));
        }
        
        // Runs while a transition started by SetCameraTarget, ReleaseCameraTarget, Pan or
        // PanRelease is within zoomTransitionDuration seconds.
        if (Time.time - lerpStartTime < zoomTransitionDuration)
        {
            Vector3 targetPosition = ( state == State.ON_RAILS ) ? railPosition : focusedPosition;
            float targetRotation = ( state == State.ON_RAILS ) ? railRotation : focusedRotation;
            Color targetVignetteColor = ( state == State.ON_RAILS ) ? Color.white : vignetteTargetColor;
            float targetVignetteRadius = ( state == State.ON_RAILS ) ? vignetteStartingRadius : _vignetteController.targetRadius;
            AnimationCurve animationCurve = ( state == State.ON_RAILS ) ? zoomInCurve : zoomOutCurve;
            
            // Normalised elapsed time goes through the curve; LerpUnclamped below lets a curve
            // above 1 or below 0 overshoot the targets.
            float lerpValue = animationCurve.Evaluate(( Time.time - lerpStartTime ) / zoomTransitionDuration);

            _vignetteController.Color = Color.LerpUnclamped(lerpStartVignetteColor, targetVignetteColor, lerpValue);
            _vignetteController.Radius = Mathf.LerpUnclamped(lerpStartVignetteRadius, targetVignetteRadius, lerpValue);
            
            CityCameraTransform.position = Vector3.LerpUnclamped(lerpStartPosition, targetPosition, lerpValue);
            // LerpAngle takes the short way round, so a start of 325 read from eulerAngles and a
            // target of -50 blend through 330, not the long way.
            CityCameraTransform.rotation = Quaternion.Euler(Mathf.LerpAngle(lerpStartRotation, targetRotation, lerpValue), 0, 0);
        }
        else
        {
            // After a partial rip the pose set by Pan must not be overwritten by the snap below.
            if (focusRipping)
            {
                return;
            }
            
            if (state == State.ON_RAILS)
            {
                CityCameraTransform.position = railPosition;
                CityCameraTransform.localRotation = Quaternion.Euler(railRotation, 0, 0);

                // Only the rail branch checks for a null vignette controller; the focused branch
                // writes to it directly.
                if (_vignetteController != null && _vignetteController.Active)
                {
                    _vignetteController.Active = false;
                    _vignetteController.Color = Color.white;
                }

                releasingFocus = false;
                Animating = false;
            }
            else if (state == State.FOCUSED)
            {
                CityCameraTransform.position = focusedPosition;
                CityCameraTransform.localRotation = FocusedRotation;
                
                _vignetteController.Color = vignetteTargetColor;
                _vignetteController.Radius = _vignetteController.targetRadius;
                
                releasingFocus = false;
                Animating = false;
            }
        }
    }

    /// <summary>
    /// Casts a ray through the screen point and scales it so its z equals the current state's
    /// height, landing on z=0 only when the camera sits at that height.
    /// </summary>
    public Vector2 ScreenToWorldPoint(Vector2 screenPoint)
    {
        Vector3 append = cityCamera.ScreenPointToRay(screenPoint).direction;
        Vector3 normalizedAppend = append / append.z * ((state == State.ON_RAILS) ? railHeight : focusedHeight);
        
        // Adding a Vector3 and returning it as Vector2 drops z.
        return CityCameraTransform.position + normalizedAppend;
    }

    public void SetFocusBreakCallback(FocusBreakCallback callback = null)
    {
        focusBreakCallback = callback;
    }

    /// <summary>
    /// Takes the closest point inside the cached bounds, then pins each axis that may not pan to
    /// the start transform's coordinate.
    /// </summary>
    private Vector3 ClampToRail(Vector3 targetPosition)
    {
        Vector3 clampedPosition = _cameraConstraints.cameraBounds.ClosestPoint(targetPosition);

        if (!_cameraConstraints.panHorizontal)
        {
            clampedPosition.x = _cameraConstraints.cameraStart.position.x;
        }
        if (!_cameraConstraints.panVertical)
        {
            clampedPosition.y = _cameraConstraints.cameraStart.position.y;
        }

        return clampedPosition;
    }

    /// <summary>
    /// screenTarget is a viewport fraction, so (0.5, 0.5) puts the target at screen centre in the
    /// focused view.
    /// </summary>
    public void SetCameraTarget(Vector3 target, Vector2 screenTarget, bool offRail, bool animated)
    {
        if (offRail)
        {
            StopPanning();

            // The camera is briefly turned to each view's rotation because ScreenPointToRay uses
            // the current orientation; the original rotation is restored before anything renders.
            Quaternion currentRotation = CityCameraTransform.localRotation;

            CityCameraTransform.localRotation = FocusedRotation;
            Vector3 cameraFocusRay = cityCamera.ScreenPointToRay(new Vector2(Screen.width * screenTarget.x, Screen.height * screenTarget.y)).direction;
            // Scaled so z is -focusedHeight, so focusedPosition sits focusedHeight behind the
            // target along the ray and the target appears at screenTarget.
            Vector3 normalizedCameraFocusRay = cameraFocusRay / cameraFocusRay.z * -1 * focusedHeight;
            focusedPosition = target + normalizedCameraFocusRay;

            CityCameraTransform.localRotation = RailRotation;
            Vector3 cameraCenterScreenRay = cityCamera.ScreenPointToRay(new Vector2(Screen.width * screenTarget.x, Screen.height * screenTarget.y)).direction;
            // The ray direction is unit length, so this steps target.z units along it, not to a
            // fixed depth.
            Vector3 normalizedCameraCenterScreenRay = cameraCenterScreenRay * target.z;
            // Clamping happens before railOffset is added, so bounds are expressed in ground
            // coordinates while railPosition is a camera position.
            railPosition = ClampToRail(target - normalizedCameraCenterScreenRay) + railOffset;

            CityCameraTransform.localRotation = currentRotation;

            // Transitions are skipped when the camera is already within 0.01 of the target or
            // animated is false.
            if (Vector3.Distance(CityCameraTransform.position, focusedPosition) > 0.01f && animated)
            {
                lerpStartTime = Time.time;
                lerpStartPosition = CityCameraTransform.position;
                lerpStartRotation = CityCameraTransform.localRotation.eulerAngles.x;
                _vignetteController.Active = true;

                // Coming from the rail view the vignette fades in from white and the starting
                // radius; if already focused it continues from its current look.
                if (state != State.FOCUSED)
                {
                    lerpStartVignetteColor = Color.white;
                    lerpStartVignetteRadius = vignetteStartingRadius;
                }
                else
                {
                    lerpStartVignetteColor = this.VignetteController.Color;
                    lerpStartVignetteRadius = this.VignetteController.Radius;
                }
                
                Animating = true;
            }
            else
            {
                // The snap sets only position; LateUpdate's focused branch applies FocusedRotation
                // on the next frame once no transition is running.
                _vignetteController.Active = true;
                CityCameraTransform.position = focusedPosition;
            }

            state = State.FOCUSED;
        }
        else
        {
            // On-rail targets are ground points; the camera is placed railOffset away from the
            // clamped point.
            railPosition = ClampToRail(target) + railOffset;

            // Inertia is cleared after railPosition is set so leftover deltas can't push the new
            // target.
            StopPanning();
            
            if (Vector3.Distance(CityCameraTransform.position, railPosition) > 0.01f && animated)
            {
                lerpStartTime = Time.time;
                lerpStartPosition = CityCameraTransform.position;
                lerpStartRotation = CityCameraTransform.localRotation.eulerAngles.x;
                
                // Leaving the focused view, the vignette starts from its focused colour and
                // radius.
                if (state != State.ON_RAILS)
                {
                    lerpStartVignetteColor = vignetteTargetColor;
                    lerpStartVignetteRadius = _vignetteController.targetRadius;
                }
                else
                {
                    lerpStartVignetteColor = this.VignetteController.Color;
                    lerpStartVignetteRadius = this.VignetteController.Radius;
                }

                Animating = true;
            }
            else
            {
                _vignetteController.Active = false;
                CityCameraTransform.position = railPosition;
            }

            state = State.ON_RAILS;
        }
    }

    /// <summary>
    /// Centres the target on screen.
    /// </summary>
    public void SetCameraTarget(Vector3 target, bool offRail, bool animated)
    {
        SetCameraTarget(target, new Vector2(0.5f, 0.5f), offRail, animated);
    }

    /// <summary>
    /// Returns to the railPosition last computed by SetCameraTarget or moved by panning.
    /// </summary>
    public void ReleaseCameraTarget()
    {
        state = State.ON_RAILS;

        focusBreakCallback = null;

        // During a rip only state changes here; focusRipping stays set until PanRelease, and
        // LateUpdate snaps to the rail after that.
        if (!focusRipping && !releasingFocus)
        {
            if (Vector3.Distance(CityCameraTransform.position, railPosition) > 0.001f)
            {
                lerpStartTime = Time.time;
                lerpStartPosition = CityCameraTransform.position;
                lerpStartRotation = CityCameraTransform.localRotation.eulerAngles.x;
                
                lerpStartVignetteColor = vignetteTargetColor;
                lerpStartVignetteRadius = _vignetteController.targetRadius;

                releasingFocus = true;
                Animating = true;
            }
            else
            {
                _vignetteController.Active = false;
                CityCameraTransform.position = railPosition;

                releasingFocus = false;
            }
        }
    }

    public void Pan(Vector3 fromPosition, Vector3 toPosition)
    {
        // Drags are ignored while CityLayoutController has an active selection hook.
        if (SingletonBehaviour<CityLayoutController>.Instance.activeSelectionHook != null)
        {
            return;
        }
        
        if (state == State.ON_RAILS)
        {
            // from minus to moves the camera opposite the drag; dividing by translateFriction
            // cancels LateUpdate's first multiply.
            deltaPosition = (ScreenToWorldPoint(fromPosition) - ScreenToWorldPoint(toPosition)) / translateFriction;
        }
        else
        {
            if (!focusRipping)
            {
                focusRipping = true;
                ripStartPosition = fromPosition;
                
                ripCameraPosition = CityCameraTransform.position;
                ripCameraOrientation = CityCameraTransform.localRotation.eulerAngles.x;
                ripRailPosition = railPosition;
            }

            // Screen-space distances: ripVelocity is this single step, ripDistance is the total
            // since the rip began.
            float ripVelocity = Vector3.Distance(fromPosition, toPosition);
            float ripDistance = Vector3.Distance(ripStartPosition, toPosition);
            
            // With Screen.height 1080 and the default ratios, focus breaks on a single step over
            // 54 pixels or a total drag over 540.
            if (ripVelocity > Screen.height * flingRipVelocityScreenRatio || ripDistance > Screen.height * ripDistanceScreenRatio)
            {
                state = State.ON_RAILS;

                float animRatio = GetRipLerpValue(ripDistance);
            
                // Backdating the start time makes LateUpdate resume the rail transition as if
                // animRatio of it had already played; at animRatio 0.35 and 0.25 s, 0.1625 s
                // remain.
                lerpStartTime = Time.time - animRatio * zoomTransitionDuration;
                
                lerpStartVignetteColor = Color.LerpUnclamped(vignetteTargetColor, Color.white, animRatio);
                lerpStartVignetteRadius = Mathf.LerpUnclamped(_vignetteController.targetRadius, vignetteStartingRadius, animRatio);
                
                CityCameraTransform.position = Vector3.LerpUnclamped(ripCameraPosition, railPosition, animRatio);
                CityCameraTransform.localRotation = Quaternion.Euler(Mathf.LerpAngle(ripCameraOrientation, railRotation, animRatio), 0, 0);
                
                // The partially pulled pose becomes the transition's starting point.
                lerpStartPosition = CityCameraTransform.position;
                lerpStartRotation = CityCameraTransform.localRotation.eulerAngles.x;
                
                if (focusBreakCallback != null)
                {
                    focusBreakCallback();
                }

                focusRipping = false;
                
                Animating = true;
            }
            else
            {
                float animRatio = GetRipLerpValue(ripDistance);
                
                // Panning while focused only shifts railPosition, by ripPanEffectiveness of the
                // drag, so the rail target follows the finger softly.
                Translate(((ScreenToWorldPoint(fromPosition)) - (ScreenToWorldPoint(toPosition))) / translateFriction * ripPanEffectiveness);
                
                _vignetteController.Color = Color.LerpUnclamped(vignetteTargetColor, Color.white, animRatio);
                _vignetteController.Radius = Mathf.LerpUnclamped(_vignetteController.targetRadius, vignetteStartingRadius, animRatio);
                
                // The pose sits animRatio of the way from the focused pose toward the (panned)
                // rail pose; LateUpdate leaves it there while ripping.
                CityCameraTransform.position = Vector3.LerpUnclamped(ripCameraPosition, railPosition, animRatio);
                CityCameraTransform.localRotation = Quaternion.Euler(Mathf.LerpAngle(ripCameraOrientation, railRotation, animRatio), 0, 0);
            }
        }
    }

    /// <summary>
    /// Called when a drag ends; only matters when a rip ended without breaking focus.
    /// </summary>
    public void PanRelease(Vector3 finalPosition)
    {
        if (SingletonBehaviour<CityLayoutController>.Instance.activeSelectionHook != null)
        {
            return;
        }
        
        if (focusRipping)
        {
            focusRipping = false;
            if (state == State.FOCUSED)
            {
                float animRatio = GetRipLerpValue(Vector3.Distance(ripStartPosition, finalPosition));
            
                // Backdated by 1 - animRatio so the remaining time to spring back to focus is
                // animRatio of the duration: 0.35 leaves 0.0875 s of 0.25.
                lerpStartTime = Time.time - (1 - animRatio) * zoomTransitionDuration;

                lerpStartPosition = CityCameraTransform.position;
                lerpStartRotation = CityCameraTransform.localRotation.eulerAngles.x;

                lerpStartVignetteColor = Color.LerpUnclamped(vignetteTargetColor, Color.white, animRatio);
                lerpStartVignetteRadius = Mathf.LerpUnclamped(_vignetteController.targetRadius, vignetteStartingRadius, animRatio);

                CityCameraTransform.position = Vector3.LerpUnclamped(ripCameraPosition, railPosition, animRatio);
                CityCameraTransform.localRotation = Quaternion.Euler(Mathf.LerpAngle(ripCameraOrientation, railRotation, animRatio), 0, 0);
                
                // Restored after the pose above is computed, undoing all rail panning done during
                // the rip.
                railPosition = ripRailPosition;

                Animating = true;
            }
        }
    }

    public bool IsFocused
    {
        get
        {
            // Counts as focused while releasing or ripping, not just in the FOCUSED state.
            return releasingFocus || focusRipping || state == State.FOCUSED;
        }
    }

    public bool IsPanning
    {
        get { return deltaPosition.magnitude > 0.0001f; }
    }
    
    /// <summary>
    /// Clears inertia and reports whether any was active.
    /// </summary>
    public bool StopPanning()
    {
        bool wasPanning = IsPanning;
        deltaPosition = Vector3.zero;

        return wasPanning;
    }

    /// <summary>
    /// Moves only railPosition; the camera follows through LateUpdate's rail snap, and z is never
    /// changed.
    /// </summary>
    private void Translate(Vector2 translation)
    {
        if (_cameraConstraints != null)
        {
            Bounds constraints = _cameraConstraints.cameraBounds;

            if (_cameraConstraints.panHorizontal)
            {
                // Bounds are widened by railOffset because railPosition includes it; with max.x
                // 10, offset 0, railPosition.x 9 and a step of 3, the step is cut to 1.
                if (railPosition.x + translation.x > constraints.max.x + railOffset.x)
                {
                    translation.x = constraints.max.x + railOffset.x - railPosition.x;
                }
                else if (railPosition.x + translation.x < constraints.min.x + railOffset.x)
                {
                    translation.x = constraints.min.x + railOffset.x - railPosition.x;
                }
            }
            else
            {
                // Axes that may not pan receive no movement at all.
                translation.x = 0;
            }

            if (_cameraConstraints.panVertical)
            {
                if (railPosition.y + translation.y > constraints.max.y + railOffset.y)
                {
                    translation.y = constraints.max.y + railOffset.y - railPosition.y;
                }
                else if (railPosition.y + translation.y < constraints.min.y + railOffset.y)
                {
                    translation.y = constraints.min.y + railOffset.y - railPosition.y;
                }
            }
            else
            {
                translation.y = 0;
            }
        }

        railPosition += new Vector3(translation.x, translation.y, 0);
    }

    /// <summary>
    /// The delta shrinks by translateFriction each frame, so remaining travel is under delta / (1 -
    /// friction); at friction 0.9 and distance 10 this returns true once the delta is at most 1.
    /// </summary>
    public bool IsStoppingWithin(float stoppingDistance)
    {
        float remainingDelta = deltaPosition.magnitude;
        
        if (remainingDelta > 0.0001f && translateFriction >= 1.0f)
        {
            return false;
        }
        
        if (remainingDelta <= 0.0001f)
        {
            return true;
        }
            
        return remainingDelta <= (1.0f - translateFriction) * stoppingDistance;
    }

    public bool IsStopping
    {
        // Uses CityLayoutController.LAND_SIZE as the stopping distance.
        get { return IsStoppingWithin(CityLayoutController.LAND_SIZE); }
    }

    private float GetRipLerpValue(float ripDistance)
    {
        // The drag is measured against the break distance, so 0 to 1 covers the range before focus
        // breaks; at 270 of 540 pixels a linear curve yields 0.5 × 0.7 = 0.35.
        return ripEffectivenessCurve.Evaluate(ripDistance / (Screen.height * ripDistanceScreenRatio)) * ripAnimationRatio;
    }
}
