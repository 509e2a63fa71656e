using UnityEngine;
using UnityEngine.UI;

using TMPro;
using DG.Tweening;
using JALMELIO.UI;

/// <summary>
/// Controls the relevant state transitions for the context dialog tray. Interacts with the
/// animator of the panel in order to properly transition between states. Only one transition is allowed to
/// occur at any given time.
/// 
/// Can be setup to tie controlled component state to the states of this animator. 
///     The minimize component will be shown/hidden relative to the trays visibility states.
///     The scroll panel will be sized in relation to the size of its scrollable content.
/// 
/// States:
///     HIDDEN - The tray is hidden from view.
///     VISIBLE - The tray is visible to the player.
///     HIGHLIGHT - The tray is visible to the player and is adding an overlay behind it.
/// </summary>
public class DialogTrayStateController : MonoBehaviour
{
    /// <summary>
    /// Enter callbacks run once the tray settles in their state.
    /// </summary>
    public delegate void EnterDelegate();
    /// <summary>
    /// lastState is null on the first transition since nothing was requested earlier.
    /// </summary>
    public delegate void OnStateChangedHandler(System.Nullable<State> lastState, State newState);
    public event OnStateChangedHandler OnStateChanged;

    public enum State
    {
        /// <summary>
        /// Values start at 1, so a default State of 0 matches none of them.
        /// </summary>
        HIDDEN = 1, VISIBLE = 2, HIGHLIGHT = 3
    };

    [Header("Controlled Components")]
    public Animator contextPanelAnimator;
    public Animator darkenHighlightAnimator;
    
    [Header("Panel Components")]
    public GameObject panelBackground;
    public GameObject panelForeground;

    [Header("Minimize Button Controls")]
    public GameObject minimizeButton;

    [Space]
    [Tooltip("Controls the layout of the minimize component. Layout is ignored if null.")]
    public LayoutElement activeMinimizeLayout;
    [Tooltip("Should be a disabled layout element. Values are copied to activeMinimizeLayout based on state.")]
    public LayoutElement visibleMinimizeLayout;
    [Tooltip("Should be a disabled layout element. Values are copied to activeMinimizeLayout based on state.")]
    public LayoutElement highlightMinimizeLayout;

    [Header("Scrolling Content Controls")]
    public LayoutElement scrollViewLayout;
    public RectTransform scrollContent;
    public ExtendedScrollRect scrollRect;

    protected class DialogDetailTrayTransition
    {
        public State state;
        public EnterDelegate enterCallback;

        public DialogDetailTrayTransition(State state, EnterDelegate enterCallback = null)
        {
            this.state = state;
            this.enterCallback = enterCallback;
        }
    }

    /// <summary>
    /// currentState is what is shown, targetState is what is animating, intendedState is the latest
    /// request. These three objects are swapped among themselves rather than reallocated.
    /// </summary>
    protected DialogDetailTrayTransition currentState;
    protected DialogDetailTrayTransition targetState;
    protected DialogDetailTrayTransition intendedState;

    /// <summary>
    /// True from the start of an animation until ExecuteTransition; blocks a second animation from
    /// starting.
    /// </summary>
    protected bool transitionPending;

    private State? lastTargetState;

    void Awake()
    {
        currentState = new DialogDetailTrayTransition(State.HIDDEN);
        targetState = new DialogDetailTrayTransition(State.HIDDEN);
        intendedState = new DialogDetailTrayTransition(State.HIDDEN);
    }

    /// <summary>
    /// Starts a transition to the desired state.
    /// </summary>
    /// <param name="targetState">The state you ultimately want to be in.</param>
    /// <param name="enterCallback">Some delegate to invoke when the desired state is entered</param>
    public void BeginTransition(State targetState, EnterDelegate enterCallback = null)
    {
        // Ignores requests for the shown state or for a state already queued behind a running
        // animation.
        if (currentState.state == targetState || (intendedState.state == targetState && transitionPending))
        {
            return;
        }

        intendedState.state = targetState;
        intendedState.enterCallback = enterCallback;

        StartTransition();

        // Fires on request, not on arrival; the new state may not be shown yet.
        if (OnStateChanged != null)
        {
            OnStateChanged(lastTargetState, targetState);
        }

        lastTargetState = targetState;
    }

    /// <summary>
    /// Kick off the transition.
    /// </summary>
    public void StartTransition()
    {
        // While an animation runs, the request stays in intendedState and ExecuteTransition picks
        // it up.
        if (!transitionPending)
        {
            targetState.state = intendedState.state;
            targetState.enterCallback = intendedState.enterCallback;

            StartAnimation();
        }
    }

    /// <summary>
    /// Revert the current transition back to its initial state. May cause smoothing issues if 
    /// the transition is midway completed.
    /// </summary>
    public void RevertTransition()
    {
        if (!transitionPending)
        {
            StartAnimation();
        }
        else
        {
            // Copies the shown state into intendedState; the two stay separate objects.
            intendedState.state = currentState.state;
            intendedState.enterCallback = currentState.enterCallback;
        }
    }

    public void MinimizeTray()
    {
        if (currentState.state == State.VISIBLE)
        {
            BeginTransition(State.HIDDEN);
        }
    }

    /// <summary>
    /// Animator state is lost when disabled, so the stored state is restored instantly with the
    /// Skip trigger.
    /// </summary>
    void OnEnable()
    {
        if (currentState != null)
        {
            if (currentState.state != State.HIDDEN)
            {
                contextPanelAnimator.SetBool("Visible", true);
                contextPanelAnimator.SetTrigger("Skip");
            }

            if (currentState.state == State.HIGHLIGHT)
            {
                darkenHighlightAnimator.SetBool("Visible", true);
                darkenHighlightAnimator.SetTrigger("Skip");
            }
        }
    }

    void OnDisable()
    {
        // An animation cut off by disabling never calls back, so the flag is reset to let later
        // transitions start.
        transitionPending = false;
    }

    /// <summary>
    /// Internal logic for starting the animation based on the computed current state and target state.
    /// </summary>
    private void StartAnimation()
    {
        // We can only start the transition if current game object is active.
        if (gameObject.activeInHierarchy)
        {
            // Visible to visible redraws the panel, visible to hidden closes it; the overlay is
            // switched off either way and restored in ExecuteTransition.
            if (currentState.state != State.HIDDEN)
            {
                if (targetState.state != State.HIDDEN)
                {
                    contextPanelAnimator.SetTrigger("Redraw");
                    transitionPending = true;
                }
                else
                {
                    contextPanelAnimator.SetBool("Visible", false);
                    transitionPending = true;
                }
                darkenHighlightAnimator.SetBool("Visible", false);
            }
            else if (targetState.state != State.HIDDEN)
            {
                contextPanelAnimator.SetBool("Visible", true);
                darkenHighlightAnimator.SetBool("Visible", targetState.state == State.HIGHLIGHT);
                transitionPending = true;
            }
        } else
        {
            // Otherwise just run the transition logic without waiting for the animation.
            ExecuteTransition();
        }
    }

    /// <summary>
    /// This is run by the transition animator upon successful transition. This can also be 
    /// called directly to cancel any animations.
    /// </summary>
    public void ExecuteTransition()
    {
        transitionPending = false;
        var previousState = currentState;
        // Old current object is recycled below as the next target or intended holder.
        currentState = targetState;

        // There has been no queued update since the animation started, so finalize visual changes.
        if (currentState.state == intendedState.state)
        {
            // Target and intended point at separate objects again, both set to the old state,
            // ready for the next request.
            targetState = previousState;
            intendedState.state = previousState.state;
            intendedState.enterCallback = previousState.enterCallback;

            darkenHighlightAnimator.SetBool("Visible", currentState.state == State.HIGHLIGHT);
            UpdateMinimizeState();

            // Update visibility of background panel.
            panelBackground.SetActive(currentState.state != State.HIDDEN);
            panelForeground.SetActive(currentState.state != State.HIDDEN);

            // Call any event functions to the entered state.
            if (currentState.enterCallback != null)
            {
                // Runs after panels are shown but before the layout height is recalculated.
                currentState.enterCallback();
            }

            UpdateLayoutHeight();

            if (scrollRect != null && scrollRect.gameObject.activeInHierarchy)
            {
                scrollRect.UpdateScrollability();
            }
        }
        else
        // A state update was requested, so kick off the animation for the next pending transition.
        {
            // Queued request becomes the target and the freed object holds a copy of it, so
            // StartTransition copies the same state and starts it.
            targetState = intendedState;
            intendedState = previousState;
            intendedState.state = targetState.state;
            intendedState.enterCallback = targetState.enterCallback;

            StartTransition();
        }
    }

    /// <summary>
    /// Updates the layout element of the scroll view to the height of the actively displayed content.
    /// Only performs the operation if it can.
    /// </summary>
    public void UpdateLayoutHeight()
    {
        if (scrollViewLayout != null && scrollContent != null && scrollViewLayout.gameObject.activeInHierarchy)
        {
            // Forces layout now so the content height read below is current this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContent);
            scrollViewLayout.preferredHeight = scrollContent.rect.height;
        }
    }

    /// <summary>
    /// Updates the active state of minimize component.
    /// </summary>
    private void UpdateMinimizeState()
    {
        if (minimizeButton != null)
        {
            minimizeButton.SetActive(currentState.state == State.VISIBLE);

            if (activeMinimizeLayout != null)
            {
                // Both template layouts must be assigned when activeMinimizeLayout is set; fields
                // are copied one by one.
                LayoutElement layout = currentState.state == State.HIGHLIGHT ? highlightMinimizeLayout : visibleMinimizeLayout;

                activeMinimizeLayout.ignoreLayout = layout.ignoreLayout;
                activeMinimizeLayout.minWidth = layout.minWidth;
                activeMinimizeLayout.minHeight = layout.minHeight;
                activeMinimizeLayout.preferredWidth = layout.preferredWidth;
                activeMinimizeLayout.preferredHeight = layout.preferredHeight;
                activeMinimizeLayout.flexibleWidth = layout.flexibleWidth;
                activeMinimizeLayout.flexibleHeight = layout.flexibleHeight;
            }
        }
    }

    /// <summary>
    /// Used to instantly clean up all aspects of the state controller in order to reset the view.
    /// </summary>
    public void Clean()
    {
        // Target and intended are forced to HIDDEN so ExecuteTransition takes the finalize branch
        // and hides everything immediately.
        intendedState.state = targetState.state = State.HIDDEN;
        intendedState.enterCallback = targetState.enterCallback = null;

        ExecuteTransition();
    }
}
