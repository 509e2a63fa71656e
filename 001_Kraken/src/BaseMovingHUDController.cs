using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class BaseMovingHUDController : MonoBehaviour
{
    /// <summary>
    /// The states the hud can be: closed (0), or open (1).
    /// </summary>
    public enum State
    {
        /// <summary>
        /// The values 0 and 1 are relied on for CLOSED being the default state.
        /// </summary>
        CLOSED = 0,
        OPEN = 1,
    };
    /// <summary>
    /// The UI Tutorial Trigger fired while the hud is open.
    /// </summary>
    StringTutorialTrigger _uiTrigger;
    /// <summary>
    /// The transform the HUD should slide to when the HUD is showing.
    /// </summary>
    public Transform showPosition;
    /// <summary>
    /// The animation curve the HUD should use when opening.
    /// </summary>
    public AnimationCurve showCurve;
    /// <summary>
    /// The animation curve the HUD should use when closing.
    /// </summary>
    public AnimationCurve closeCurve;
    /// <summary>
    /// Keeps track of the current @see State of the HUD.
    /// </summary>
    protected State _state = State.CLOSED; // 0 is CLOSED
    private Vector3 originalPosition;
    private Vector3 targetPosition;
    private BoxCollider2D boxCollider;
    private bool isSetup;

    /// <summary>
    /// Observer Function Declaration.
    /// </summary>
    /// <param name="state"></param>
    public delegate void MovingHUDStateObserver(State state);

    /// <summary>
    /// The UI Tutorial trigger to avoid being instantiated multiple times.
    /// </summary>
    protected TutorialTrigger uiTrigger {
        get {
            if (_uiTrigger == null) {
                _uiTrigger = new StringTutorialTrigger();
                _uiTrigger.triggerType = TutorialTrigger.TriggerType.UI_TRIGGER;
                // The trigger parameter is the runtime type name, so each subclass fires its own
                // UI trigger.
                _uiTrigger.strParameter = GetType().Name;
            }
            return _uiTrigger;
        }
    }

    /// <summary>
    /// Cache of the CanvasGroup component, for alpha access.
    /// </summary>
    private CanvasGroup _canvasGroup;
    /// <summary>
    /// The @see CanvasGroup used to control the opacity/visibility of the HUD.
    /// </summary>
    private CanvasGroup canvasGroup {
        get {
            if (_canvasGroup == null) {
                _canvasGroup = GetComponent<CanvasGroup>();
            }
            return _canvasGroup;
        }
    }

    /// <summary>
    /// All the observers to the moving hud's current state.
    /// </summary>
    HashSet<MovingHUDStateObserver> stateObservers = new HashSet<MovingHUDStateObserver>();

    /// <summary>
    /// Add an observer for state changes.
    /// </summary>
    /// <param name="callback"></param>
    public void ObserveState(MovingHUDStateObserver callback)
    {
        stateObservers.Add(callback);
    }

    /// <summary>
    /// Remove a observer for state changes.
    /// </summary>
    /// <param name="callback"></param>
    public void RemoveStateObservation(MovingHUDStateObserver callback)
    {
        stateObservers.Remove(callback);
    }

    /// <summary>
    /// Notify all state observers of current state.
    /// </summary>
    private void NotifyStateObservers()
    {
        if (stateObservers.Count > 0)
        {
            // Observers are copied first so a callback can add or remove observers without
            // changing the set during iteration.
            MovingHUDStateObserver[] callbacks = new MovingHUDStateObserver[stateObservers.Count];
            stateObservers.CopyTo(callbacks);
            for(int i = 0; i < callbacks.Length; i++) callbacks[i](_state);
        }
    }

    /// <summary>
    /// Called when this is enabled; subclasses may extend it.
    /// </summary>
    public virtual void OnEnable()
    {
    }
    /// <summary>
    /// Setup this view controller.
    /// </summary>
    public virtual bool Setup()
    {
        if (isSetup == true) {
            // Repeated calls return false and leave the remembered closed position unchanged.
            return false;
        }
        isSetup = true;

        // Remember where we started, that's where the HUD goes back to when it closes.
        originalPosition = transform.localPosition;
        if (boxCollider == null) {                  // Only do once
            LoadCollider();
            boxCollider.enabled = false;
            // With the target equal to the start, a disable before any move puts the HUD back
            // where it began.
            targetPosition = originalPosition;      // Setting the target position to the original so it doesn't trigger an animation when you open/use it once
        }

        // If starting closed, don't show backing.
        if (canvasGroup != null && _state == State.CLOSED) {
            // A closed HUD starts fully transparent; only opening makes it visible.
            canvasGroup.alpha = 0;
        }
        return true;
    }

    /// <summary>
    /// Sets the target position when this is disabled.
    /// </summary>
    public virtual void OnDisable()
    {
        // Make sure we start and end at the right position when the menu is hidden and re-enabled.
        transform.localPosition = targetPosition;
    }
    
    /// <summary>
    /// Call this to switch to the next state (close to open or reversed).
    /// </summary>
    /// <returns></returns>
    public State ToggleState() {
        return UpdateState          (_state == State.OPEN? State.CLOSED : State.OPEN);
    }

    /// <summary>
    /// Call this to force the hud to close.
    /// </summary>
    /// <returns>True if successfully closed, False if already closed or inactive.</returns>
    public bool Close()
    {
        if (gameObject.activeInHierarchy && _state != State.CLOSED)
        {
            UpdateState(State.CLOSED);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Method <c>UpdateState</c> is the action/process to update the state of the hud.
    /// </summary>
    public virtual State UpdateState(State newState) {
        // The state and observers update immediately, before the slide finishes, so observers see
        // the new state at the start of the animation.
        _state = newState;
        NotifyStateObservers();
        // A new move coroutine starts on every call without stopping the last one; each lerps from
        // the current position.
        StartCoroutine          (MoveMenu());

        if (_state == State.OPEN)
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1;
            }
            else
            {
                Debug.LogError("canvasGroup is null when UpdateState called with state: " + _state.ToString() + " in " + name);
            }

            // Play sounds
            AudioController.Instance.PlayInterfaceHudMenuOpen();
        }
        else
        {
            AudioController.Instance.PlayInterfaceHudMenuClose();
        }
        return _state;
    }

    /// <summary>
    /// Gets the current state.
    /// </summary>
    /// <returns>The current state.</returns>
    public State GetState() {
        return _state;
    }

    /// <summary>
    /// The coroutine that will handle moving the menu between its hidden position and the visible on-screen position.
    /// </summary>
    /// <returns>Cannot be null, is a coroutine</returns>
    private IEnumerator MoveMenu()
    {
        float startTime = Time.time;
        var startPosition = transform.localPosition;

        // The open target is read from showPosition on every move, so moving that transform
        // changes where the HUD opens.
        targetPosition = showPosition.localPosition;
        AnimationCurve targetCurve = showCurve;

        if (boxCollider == null) {                  
            LoadCollider();
        }
        // The collider is only active while the HUD is open or opening and is turned off as soon
        // as closing starts.
        boxCollider.enabled = true;

        if (_state == State.CLOSED) {
            targetPosition = originalPosition;
            targetCurve = closeCurve;
            boxCollider.enabled = false;
        }

        if (TutorialController.RunningInstance != null && _state == State.CLOSED) {
            // The tutorial trigger is removed when closing begins but only added once opening
            // finishes.
            TutorialController.Instance.RemoveTrigger(uiTrigger, true);
        }

        while (true) {
            // With animationDuration 0.25, a frame 0.1 seconds in gives a ratio of 0.4; the loop
            // stops once the ratio reaches 1.
            float timePassedRatio = (Time.time - startTime) / animationDuration;
            // LerpUnclamped lets curves go past 0 or 1 to overshoot the target.
            transform.localPosition = Vector3.LerpUnclamped(startPosition, targetPosition, targetCurve.Evaluate((Time.time - startTime) / animationDuration));

            if (timePassedRatio >= 1f) {
                break;
            }
            yield return null;
        }
        // Snaps to the exact target, since the last frame may evaluate the curve past 1.
        transform.localPosition = targetPosition;

        // Once we finish moving these : background -> alpha 0, etc
        if (_state == State.CLOSED && canvasGroup != null) {
            // Alpha is only cleared after the slide ends so the closing HUD stays visible while it
            // moves.
            canvasGroup.alpha = 0;
        } else if (_state == State.OPEN && canvasGroup != null) {
            canvasGroup.alpha = 1;
        } else if (canvasGroup == null) {
            Debug.LogError("canvasGroup is null after MoveMenu finished in " + name);
        }

        if (TutorialController.RunningInstance != null && _state == State.OPEN) {
            TutorialController.Instance.AddTrigger(uiTrigger);
        }
    }

    /// <summary>
    /// Loads the box collider.
    /// </summary>
    private void LoadCollider()
    {
        boxCollider = GetComponent<BoxCollider2D>();
    }
    /// <summary>
    /// Animation Controls.
    /// </summary>
    [Header("Animation Controls")]
    public float animationDuration = 0.25f;
}
