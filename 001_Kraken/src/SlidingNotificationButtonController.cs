using UnityEngine;
using UnityEngine.UI;

public class SlidingNotificationButtonController : MonoBehaviour
{

    [Header("Parent Controller")]
    /// <summary>
    /// The notifaction menu controlling this button.
    /// </summary>
    public SlidingNotificationMenuController notificationMenuController;

    /// <summary>
    /// Color schemes for that particular state.
    /// </summary>
    /// <remarks>
    ///  HIGHLIGHT is for when the glowing yellow is shown, and NORMAL for default.
    /// </remarks>
    public enum VisibilityState
    {
        HIGHLIGHT       = 0,
        NORMAL          = 1
    }

    /// <summary>
    /// All the raw, non-parental, renderers for this button.
    /// </summary>
    public MaskableGraphic[] renderers;

    /// <summary>
    /// The current visibility state for this current button.
    /// </summary>
    protected VisibilityState _state;

    public VisibilityState State {
        get
        {
            return _state;
        }
        protected set
        {
            _state = value;
            // Only HIGHLIGHT turns renderers on here; setting NORMAL leaves them as they are.
            if (_state == VisibilityState.HIGHLIGHT)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    renderers[i].enabled = true;
                }
            }
        }
    }

    /// <summary>
    /// Will set the fields to normal state, and can be overriden by any class that extends it to affect sub fields.
    /// </summary>
    protected virtual void Awake()
    {
        // This runs before renderers is filled from the children, so it only uses whatever was
        // assigned in the inspector.
        State = VisibilityState.NORMAL;

        // Update all the seprate sub components of the renderer for this class's component.
        renderers = GetComponentsInChildren<MaskableGraphic>(true);
        for(int i = 0; i < renderers.Length; i++)
        {
            renderers[i].enabled = false;
        }
    }

    /// <summary>
    /// Moves the visual position of this button to the position in the notification menu with animation curve.
    /// </summary>
    /// <param name="position">The target position for this button.</param>
    /// <param name="curve">The animation curve to move this button's position by.</param>
    /// <param name="shouldHide">Should we disable the renderer.</param>
    public void AnimateToPosition(Vector3 position, AnimationCurve curve, bool shouldHide = false)
    {
        // A repeat call with the same target is ignored so the animation is not restarted.
        if (targetPosition.HasValue && targetPosition.Value == position) return;

        targetPosition = position;
        targetCurve = curve;
        disableOnArrival = shouldHide;
        // The start is a world position, matching the world-space positions written in Update.
        startPosition = (transform as RectTransform).position;
        startTime = Time.time;

        // Enable the update sequence.
        enabled = true;
    }

    private AnimationCurve targetCurve;
    private bool disableOnArrival;

    private Vector3? targetPosition = null;
    private Vector3 startPosition;
    private float startTime;

    /// <summary>
    ///  An update loop that moves this button along the animation curve towards its target position.
    /// </summary>
    private void Update()
    {
        if (!targetPosition.HasValue) { enabled = false; return; }
        // The duration is read from the menu on every frame, so changing it mid-move changes the
        // remaining timing.
        if (Time.time >= startTime + notificationMenuController.animationDuration)
        {
            // Time ran out; stop the sequence and set the final position.
            enabled = false;
            transform.position = targetPosition.Value;

            // If so specified, now disable the visible renderer for this component.
            if (disableOnArrival)
            {
                for (int i =0; i < renderers.Length; i++)
                {
                    renderers[i].enabled = false;
                }
            }
        }
        else
        {
            transform.position = Vector3.LerpUnclamped(startPosition, targetPosition.Value,
                    targetCurve.Evaluate((Time.time - startTime) / notificationMenuController.animationDuration));
        }
    }

    /// <summary>
    /// Turns off the current highlight.
    /// </summary>
    public void CleanHighlight()
    {
        if (State == VisibilityState.HIGHLIGHT)
        {
        }
    }
}
