using UnityEngine;

/// <summary>
/// One source of a badge's count. Drivers sit under a BadgeController, which adds up the counts of
/// its unlocked drivers; a driver observes its stores between StartObserving and StopObserving and
/// reports through Show.
/// </summary>
public abstract class AbstractBadgeDriver : MonoBehaviour
{
    [Tooltip("Pulse the badge when this driver's count changes.")]
    public bool pulseOnUpdate = false;

    protected BadgeController controller;
    protected bool observing;

    private int count;
    private bool displaying;

    public int Count { get { return count; } }
    public bool Displaying { get { return displaying; } }

    /// <summary>
    /// A disabled driver counts for nothing in its badge.
    /// </summary>
    public bool Locked { get { return !enabled; } }

    protected virtual void Awake()
    {
        controller = GetComponentInParent<BadgeController>();
    }

    public abstract void UpdateBadge();

    public virtual void StartObserving()
    {
        observing = true;
    }

    public virtual void StopObserving()
    {
        observing = false;
    }

    /// <summary>
    /// Called once the badge has started and its drivers observe.
    /// </summary>
    public virtual void OnBadgeStart()
    {
        UpdateBadge();
    }

    /// <summary>
    /// Sets this driver's count; it is shown when positive unless display says otherwise. The badge
    /// recomputes its total, pulsing if this driver asks to and the count changed.
    /// </summary>
    protected void Show(int count, bool? display = null)
    {
        bool changed = count != this.count;
        this.count = count;
        this.displaying = display.HasValue ? display.Value : count > 0;
        if (controller != null)
        {
            controller.OnDriverUpdate(pulseOnUpdate && changed);
        }
    }

    /// <summary>
    /// While a toast of toastType waits to be shown, the badge keeps its previous value, so it does
    /// not change before the player is told why.
    /// </summary>
    protected int ValidateToastRestrictedValue(int value, ToastType toastType, int? previousValue = null)
    {
        KrakenScreenController screen = KrakenScreenController.Instance;
        if (screen != null && screen.toastOverlay != null && screen.toastOverlay.IsCategoryInQueue(toastType))
        {
            return previousValue.HasValue ? previousValue.Value : count;
        }
        return value;
    }
}
