/*
 * A shared on-screen spinner that many callers can hold open at the same time. Each caller
 * GameObject registers through the static StartActivityIndicator, and the spinner stays visible
 * while at least one registered caller still exists and is active. Every frame, Update drops
 * callers that were destroyed or deactivated, then either turns the indicator or hides everything
 * once none are left. The static wrappers do nothing when there is no instance or the caller is
 * null. The background is shown only for blocking starts.
 */
using System.Collections.Generic;
using JALMELIO.UI;
using UnityEngine;


public class ActivityIndicatorController : AbstractViewController, IClearableSingleton {
    #region Member Variables

    public static ActivityIndicatorController instance { get; private set; }

    public GameObject background;
    public GameObject indicatorContainer;
    public GameObject indicator;

    /// <summary>
    /// Registered callers. Because it is a set, a caller that starts twice is held once, and one
    /// Stop call releases it.
    /// </summary>
    private readonly HashSet<GameObject> callers = new HashSet<GameObject>();

    /// <summary>
    /// The starting angle, captured in Awake, so that every new run begins from the same
    /// orientation.
    /// </summary>
    private Quaternion indicatorRotation;

    private bool running;
    #endregion

    #region Unity Functions

    protected override void Awake() {
        base.Awake();

        // If an ActivityIndicatorController already exists, destroy this instance.
        if (instance != null && instance != this) {
            Destroy(gameObject);
            return;
        }

        // Otherwise, get everything setup.
        background.SetActive(false);
        indicatorRotation = (indicator.transform as RectTransform).rotation;
        indicatorContainer.SetActive(false);
        indicator.SetActive(false);

        running = false;

        instance = this;
        SingletonUtility.RegisterSingleton(instance);
    }
    protected override void OnDestroy() {
        if (instance != null && instance == this) {
            SingletonUtility.UnregisterSingleton(this);
            instance = null;
        }
    }

    private void Update() {
        if (running) {
            // Callers that were destroyed (Unity null) or deactivated without calling Stop are
            // removed here, so the spinner cannot stay up forever.
            callers.RemoveWhere(caller => caller == null || !caller.activeSelf);

            if (callers.Count == 0) {
                StopActivityIndicator();
            }
            else {
                UpdateActivityIndicator();
            }
        }
    }

    #endregion

    #region Activity Indication Implementation

    public void
        BlockClick() { /* eat function that blocks Button press in the Unity run loop */
    }

    /// <summary>
    /// The background is set on every call, so the latest caller's blocking flag wins even while
    /// already running. For example, a non-blocking start after a blocking one hides the
    /// background.
    /// </summary>
    private void StartActivityIndicator(bool blocking) {
        background.SetActive(blocking);

        if (!running) {
            running = true;
            (indicator.transform as RectTransform).rotation = indicatorRotation;
            indicatorContainer.SetActive(true);
            indicator.SetActive(true);
        }
    }

    private void UpdateActivityIndicator() {
        float deltaTime = Time.deltaTime;

        RectTransform transform = indicator.transform as RectTransform;
        // Turns 360 degrees per second clockwise (negative z). At 60 fps that is about -6 degrees
        // per frame.
        transform.Rotate(0, 0, -deltaTime*360);
    }

    private void StopActivityIndicator() {
        if (running) {
            running = false;
            // Each reference is checked, so hiding skips objects that have already been destroyed.
            if (background != null) {
                background.SetActive(false);
            }


            if (indicator != null) {
                indicator.SetActive(false);
            }

            if (indicatorContainer != null) {
                indicatorContainer.SetActive(false);
            }
        }
    }
    #endregion

    #region Static Function Wrappers

    public static void StartActivityIndicator(GameObject caller,
                                              bool blocking = true) {
        if (caller != null && instance != null) {
            instance.callers.Add(caller);
            instance.StartActivityIndicator(blocking);
        }
    }

    /// <summary>
    /// Only a registered caller can release the spinner, and it hides only when the last caller is
    /// removed.
    /// </summary>
    public static void StopActivityIndicator(GameObject caller) {
        if (caller != null && instance != null &&
            instance.callers.Contains(caller)) {
            instance.callers.Remove(caller);
            if (instance.callers.Count == 0) {
                instance.StopActivityIndicator();
            }
        }
    }

    public static bool IsRunning {
        get { return instance != null && instance.running; }
    }
    #endregion

    #region IClearableSingleton Implementation

    /// <summary>
    /// Destroys the instance's GameObject and clears the static reference at once, so the static
    /// wrappers stop working immediately.
    /// </summary>
    public void ClearSingletonInstance() {
        if (instance != null) {
            Destroy(instance.gameObject);
            instance = null;
        }
    }
    #endregion
}
