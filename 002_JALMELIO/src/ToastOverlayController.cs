/*
 * Base for a sliding toast banner whose categories are the values of the enum T. Toasts are
 * grouped per category; categories wait in a first-in, first-out queue with no duplicates, and
 * only the front category is shown, with all of its toasts handed to UpdateUI together. Display
 * schedules an auto-dismiss from the longest toast duration, and dismissing the front category
 * dequeues it, notifies observers and dismiss callbacks, then moves to the next category either at
 * once or after Update has slid the banner up to its hidden position. Pause and slide gestures
 * hold back auto-dismiss by setting autoDismissWaiting and run it later. Awake must run before any
 * toast call, because it builds the per-category collections.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.UI;
using JALMELIO.Utility;
using JALMELIO.Observation;

/// <summary>
/// Awake calls Enum.GetValues on T, which throws unless T is an enum.
/// </summary>
public abstract class ToastOverlayController<T> : AbstractViewController where T : struct, IComparable, IFormattable, IConvertible
{
    // Variables
    public GameObject toastWrapper;
    protected RectTransform toastWrapperTransform;
    /// <summary>
    /// Each category appears at most once, because EnqueueToast checks Contains before adding it.
    /// </summary>
    private Queue<T> toastCategoryQueue;
    private HashSet<T> disabledToastCategories;
    /// <summary>
    /// After Awake, every enum value has a list, possibly empty.
    /// </summary>
    private Dictionary<T, List<ToastNotification>> toastList;

    // Animation
    [Header("Animation")]
    public float autoDismissDelayAfterInterrupt = 0.5f;
    public bool animated = true;
    public float snapThreshold = 10.0f;
    public float animationSpeed = 500.0f;
    /// <summary>
    /// Sampled at 1 minus the remaining distance over height, so the banner moves at 0.2 of full
    /// speed when far from its target and at full speed near it.
    /// </summary>
    public AnimationCurve animationCurve = AnimationCurve.EaseInOut(0, 0.2f, 1, 1);
    /// <summary>
    /// yMin is the shown local y, taken from the wrapper's starting position; yMax is the hidden
    /// local y, equal to the wrapper's height.
    /// </summary>
    protected float yMin;
    protected float yMax;
    protected float height;
    private bool hide;
    private bool paused;
    private bool allowAutoDismiss = true;
    private Coroutine autoDismissCoroutine;
    /// <summary>
    /// Set when an auto-dismiss came due while auto-dismiss was not allowed.
    /// </summary>
    private bool autoDismissWaiting;

    // Dismiss callbacks
    private readonly Dictionary<T, HashSet<Action<T>>> dismissCallbacks = new Dictionary<T, HashSet<Action<T>>>();

    // UI specifics
    protected abstract void UpdateUI(T type, List<ToastNotification> toasts);

    // Observers
    private HashSet<ObserverCallback> toastQueueObservers = new HashSet<ObserverCallback>();
    /// <summary>
    /// Starts at -1 so that the first queue change always notifies observers.
    /// </summary>
    private int oldToastQueueCount = -1;

    public class ToastNotification
    {
        // Variables
        public T type;
        public Action<ToastNotification> callback;
        /// <summary>
        /// Set by EnqueueToast to OnDismiss; DismissCurrent calls it once per category, for the
        /// first toast only.
        /// </summary>
        public Action<ToastNotification> onDismiss;
        public float duration;
        public const float DURATION_SHORT = 2;
        public const float DURATION_DEFAULT = 5;
        public const float DURATION_LONG = 7;
        /// <summary>
        /// Negative, so it never wins the maximum in Display, which starts at 0; a category whose
        /// toasts all have this duration never auto-dismisses.
        /// </summary>
        public const float DURATION_FOREVER = -1;
        public object[] arguments = new object[0];
        public Sprite iconOverride;
        public object data;

        public ToastOverlayController<T> toastOverlay;
        public string titleOverride;
        public string titleOverridePlural;
        public string bodyOverride;
        public string bodyOverridePlural;

        // Constructor
        public ToastNotification(T category, Action<ToastNotification> callback = null)
        {
            this.type = category;
            this.callback = callback;
            this.duration = ToastNotification.DURATION_DEFAULT;
        }

        /// <summary>
        /// Does nothing for a toast that was never enqueued.
        /// </summary>
        public void Dismiss()
        {
            if (toastOverlay != null)
            {
                toastOverlay.DismissToast(this);
            }
        }
    }

    // Constructor
    protected ToastOverlayController()
    {
        
    }

    // Unity
    protected virtual void Awake()
    {
        // Initialize queues
        this.toastCategoryQueue = new Queue<T>();
        this.disabledToastCategories = new HashSet<T>();
        this.toastList = new Dictionary<T, List<ToastNotification>>();
        foreach (T category in Enum.GetValues(typeof(T)))
        {
            toastList[category] = new List<ToastNotification>();
            dismissCallbacks[category] = new HashSet<Action<T>>();
        }

        // Initialize toast wrapper and heights
        RectTransform rect = toastWrapper.GetComponent<RectTransform>();
        this.height = rect.rect.height;
        this.yMin = rect.localPosition.y;
        this.yMax = height;
        // The banner starts at the hidden position with Update off.
        rect.localPosition = new Vector3(rect.localPosition.x, this.yMax, rect.localPosition.z);
        this.enabled = false;
    }

    void Update()
    {
        if (this.toastWrapperTransform == null)
        {
            this.toastWrapperTransform = this.toastWrapper.GetComponent<RectTransform>();
        }

        // Move toast banner
        Vector3 toastPosition = this.toastWrapperTransform.localPosition;
        // Hiding moves the banner toward yMax, and revealing moves it toward yMin.
        float target = this.hide ? this.yMax : this.yMin;
        float offset = toastPosition.y - target;
        if (Mathf.Abs(offset) > this.snapThreshold)
        {
            // Calculate speed modifier.
            float speedModifier = this.animationCurve.Evaluate(1 - (Mathf.Abs(offset) / this.height));
            
            // A positive offset means the banner is above its target and moves down; with speed
            // 500, delta time 0.02 and modifier 0.6, it moves 6 units.
            float yMod = Mathf.Sign(offset) * this.animationSpeed * Time.deltaTime * speedModifier;
            float yPos = Mathf.Clamp(toastPosition.y - yMod, this.yMin, this.yMax);

            this.toastWrapperTransform.localPosition = new Vector3(toastPosition.x, yPos, toastPosition.z);
        }
        else
        {
            // Within snapThreshold, the banner snaps to the target and Update turns itself off.
            this.enabled = false;
            this.toastWrapperTransform.localPosition = new Vector3(toastPosition.x, target, toastPosition.z);
            if (this.hide)
            {
                this.OnHidden();
                // After the hide animation ends, the next front category is shown using its own
                // durations.
                this.Display(0);
                this.hide = false;
            }
        }
    }

    protected virtual void OnReveal()
    {
        
    }

    protected virtual void OnHidden()
    {
        
    }

    // Animations
    private void TransitionToNextToast(bool? animated = null)
    {
        // Check for animation enabled
        bool doAnimate = animated != null ? (bool)animated : this.animated;
        if (doAnimate)
        {
            this.hide = true;
            this.enabled = true;
        }
        else
        {
            this.Display(0);
        }
    }

    // Toast management
    public virtual void EnqueueToast(ToastNotification toast)
    {
        if (this.disabledToastCategories.Contains(toast.type))
        {
            return;
        }

        // If the new toast joins the category already at the front, it is shown again with a fixed
        // 2-second auto-dismiss instead of the longest duration; the front is read before any
        // enqueue.
        var override_target = (float)(toastCategoryQueue.Count > 0 && toast.type.Equals(toastCategoryQueue.Peek()) ? 2 : 0);
        toast.toastOverlay = this;
        toast.onDismiss = OnDismiss;
        if (!toastCategoryQueue.Contains(toast.type))
        {
            toastCategoryQueue.Enqueue(toast.type);
            OnToastQueueChange();
        }
        toastList[toast.type].Add(toast);

        // Show toast if we're at the front of the queue.
        if (toast.type.Equals(toastCategoryQueue.Peek()))
        {
            Display(override_target);
        }
    }

    public void Display(float durationOverride = 0)
    {
        if (autoDismissCoroutine != null)
        {
            StopCoroutine(autoDismissCoroutine);
        }

        // When paused or when the queue is empty, the wrapper is hidden.
        if (!paused && toastCategoryQueue.Count > 0)
        {
            T type = toastCategoryQueue.Peek();
            if (toastList[type].Count > 0)
            {
                var toasts = this.toastList[type];

                // Update the UI for this toast type
                float maxDuration = 0;
                this.UpdateUI(type, toasts);

                // Search for the longest duration and auto-dismiss unless it's set to DURATION_FOREVER
                if (durationOverride > 0)
                {
                    maxDuration = durationOverride;
                }
                else
                {
                    for (int index = 0, count = toasts.Count; index < count; index++)
                    {
                        maxDuration = Mathf.Max(maxDuration, toasts[index].duration);
                    }
                }
                // A zero result, from all-forever or zero durations, schedules no auto-dismiss.
                if (maxDuration > 0)
                {
                    autoDismissCoroutine = StartCoroutine(AutoDismissCoroutine(maxDuration));
                }

                // Show front of queue
                if (this.animated)
                {
                    OnReveal();
                    this.hide = false;
                    this.enabled = true;
                }
                toastWrapper.SetActive(true);
            }
            else
            {
                // A front category with no toasts left is dismissed, which moves on to the next
                // category.
                DismissCurrent();
            }
        }
        else
        {
            toastWrapper.SetActive(false);
        }
    }

    public void DismissToast(ToastNotification toast)
    {
        // Removing a toast from a category that is not at the front only shortens its list; that
        // category stays queued until Display reaches it empty.
        toastList[toast.type].Remove(toast);
        if (toastCategoryQueue.Count > 0 && toast.type.Equals(toastCategoryQueue.Peek()))
        {
            if (toastList[toast.type].Count > 0)
            {
                Display();
            }
            else
            {
                DismissCurrent();
            }
        }
    }

    public void DismissCurrent()
    {
        if (toastCategoryQueue.Count > 0)
        {
            autoDismissWaiting = false;

            // Stop auto dismiss coroutine if running.
            if (autoDismissCoroutine != null)
            {
                StopCoroutine(autoDismissCoroutine);
            }
            
            // Dismiss all toasts for the current queue.
            T type = toastCategoryQueue.Dequeue();
            var toasts = toastList[type];
            if (toasts.Count > 0)
            {
                // Only the first toast's onDismiss runs, once for the whole category.
                var toast = toastList[type][0];
                toast.onDismiss(toast);
            }
            toastList[type].Clear();

            OnToastQueueChange();
            InvokeDismissCallbacks(type);

            this.TransitionToNextToast();
        }
    }

    public void DismissCategory(T category)
    {
        // Unlike DismissCurrent, no onDismiss runs; a category that is not at the front keeps its
        // queue slot and is skipped when Display finds it empty.
        toastList[category].Clear();
        if (toastCategoryQueue.Count > 0 && category.Equals(toastCategoryQueue.Peek()))
        {
            toastCategoryQueue.Dequeue();

            OnToastQueueChange();
            InvokeDismissCallbacks(category);

            this.TransitionToNextToast();
        }
    }

    public void DismissAll()
    {
        // No dismiss callbacks run here, and the transition ends in Display, which finds an empty
        // queue and hides the wrapper.
        toastCategoryQueue.Clear();
        foreach (T type in Enum.GetValues(typeof(T)))
        {
            toastList[type].Clear();
        }

        OnToastQueueChange();
        this.TransitionToNextToast();
    }

    public System.Collections.IEnumerator AutoDismissCoroutine(float delayTime)
    {
        yield return new WaitForSeconds(delayTime);
        AttemptDismiss();
    }

    public void AttemptDismiss()
    {
        // Cleared first, since this coroutine has finished and must not be stopped later.
        autoDismissCoroutine = null;
        if (allowAutoDismiss)
        {
            DismissCurrent();
        }
        else
        {
            // Deferred until SetAllowAutoDismiss(true) schedules it again after
            // autoDismissDelayAfterInterrupt.
            autoDismissWaiting = true;
        }
    }

    public virtual void OnDismiss(ToastNotification toast)
    {
        
    }

    public void OnToastClick()
    {
        if (toastCategoryQueue.Count > 0)
        {
            T type = toastCategoryQueue.Peek();
            ToastNotification toast = toastList[type][0];
            if (toast.callback != null)
            {
                toast.callback(toast);
            }
            DismissCurrent();
        }
    }

    // Queueing / Observing
    protected virtual void OnToastQueueChange()
    {
        int queueCount = GetToastQueueCount();
        // Observers hear only about changes in the category count, not about toasts added to a
        // category already queued.
        if(queueCount != oldToastQueueCount)
        {
            oldToastQueueCount = queueCount;
            NotifyToastQueueObservers();
        }
    }

    public virtual int GetToastQueueCount()
    {
        return toastCategoryQueue.Count;
    }

    public void ObserveToastQueue(ObserverCallback callback)
    {
        // A newly added observer is called at once so it sees the current state; adding it again
        // has no effect.
        if (this.toastQueueObservers.Add(callback))
        {
            callback();
        }
    }

    public void RemoveToastQueueObservation(ObserverCallback callback)
    {
        this.toastQueueObservers.Remove(callback);
    }

    protected void NotifyToastQueueObservers()
    {
        if (this.toastQueueObservers.Count > 0)
        {
            // Copied so callbacks can add or remove observers while the loop runs.
            ObserverCallback[] observers = new ObserverCallback[this.toastQueueObservers.Count];
            this.toastQueueObservers.CopyTo(observers, 0);
            for (int index = 0, count = observers.Length; index < count; index++)
            {
                observers[index]();
            }
        }
    }

    // Enabling / Disabling Notifications
    public void EnableCategory(T category)
    {
        disabledToastCategories.Remove(category);
    }

    public void DisableCategory(T category)
    {
        this.disabledToastCategories.Add(category);
        // Queued toasts of this category are dropped, and EnqueueToast rejects new ones until
        // EnableCategory is called.
        DismissCategory(category);
    }

    public void SetPaused(bool paused)
    {
        this.paused = paused;
        toastWrapper.SetActive(!paused);
        // When a deferred dismiss is waiting, the banner is not shown again, because the following
        // SetAllowAutoDismiss(true) runs that dismiss after the short delay.
        if (!paused && !autoDismissWaiting)
        {
            Display();
        }
        SetAllowAutoDismiss(!paused);
    }

    // Auto-dismissing
    public void SetAllowAutoDismiss(bool allowed)
    {
        // A dismiss held back during the interruption runs after autoDismissDelayAfterInterrupt,
        // which defaults to 0.5 seconds.
        if (allowed && autoDismissWaiting)
        {
            autoDismissWaiting = false;
            autoDismissCoroutine = StartCoroutine(AutoDismissCoroutine(autoDismissDelayAfterInterrupt));
        }

        this.allowAutoDismiss = allowed;
    }

    // Dismissing
    public void OnDismissableSlideStart()
    {
        SetAllowAutoDismiss(false);
    }

    public void OnDismissableSlideDismiss()
    {
        RectTransform rect = toastWrapper.GetComponent<RectTransform>();
        // Moving the banner straight to the hidden position lets Update snap at once and show the
        // next category, with no slide-out animation.
        rect.localPosition = new Vector3(rect.localPosition.x, this.yMax, rect.localPosition.z);
        this.DismissCurrent();
        SetAllowAutoDismiss(true);
    }

    public void OnDismissableSlideReset()
    {
        SetAllowAutoDismiss(true);
    }

    public bool IsCategoryInQueue(T category)
    {
        // Checks for stored toasts, not for a slot in the queue.
        return toastList[category].Count > 0;
    }

    public void ObserveCategoryDismiss(T category, Action<T> callback)
    {
        // The category key always exists after Awake.
        this.dismissCallbacks[category].Add(callback);
    }

    public void RemoveCategoryDismissObservation(T category, Action<T> callback)
    {
        this.dismissCallbacks[category].Remove(callback);
    }

    private void InvokeDismissCallbacks(T category)
    {
        // Copied so callbacks can change the set while they run.
        Action<T>[] callbacks = new Action<T>[this.dismissCallbacks[category].Count];
        this.dismissCallbacks[category].CopyTo(callbacks);

        for (int index = 0, count = callbacks.Length; index < count; index++)
        {
            callbacks[index](category);
        }
    }
}
