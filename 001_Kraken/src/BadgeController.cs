/*
 * Combines every badge driver found under this object into one badge. Awake collects the drivers
 * and adds a pulse controller only if none exists and at least one driver asks for a pulse. Start
 * runs the base start first, so the started flag is set before the drivers subscribe. It then
 * computes the first total and calls OnBadgeStart on each driver. OnDriverUpdate rebuilds the
 * total from the unlocked drivers, pulses when the total changes to a new positive value, and
 * pushes the result into Enabled and BadgeCount. The driversObserving flag keeps start and stop
 * calls from subscribing or unsubscribing twice.
 */
using UnityEngine;
using JALMELIO;

public class BadgeController : BasicBadgeController
{
    protected AbstractBadgeDriver[] _drivers;
    protected PulseController pulseController;
    private bool driversObserving;
    private bool hierarchyDisable;

    public int DriversCount { get { return _drivers.Length; } }

    public override bool DisplayAsNumber
    {
        get
        {
            return base.DisplayAsNumber;
        }
        set
        {
            // The base setter already notifies observers on a change; the recompute here also
            // refreshes the badge text through the BadgeCount setter, without a pulse.
            bool oldDisplayAsNumber = base.DisplayAsNumber;
            base.DisplayAsNumber = value;
            if (oldDisplayAsNumber != base.DisplayAsNumber)
            {
                OnDriverUpdate(false);
            }
        }
    }

    public bool DriversObserving
    {
        get
        {
            return driversObserving;
        }
    }

    private void Awake()
    {
        _drivers = GetComponentsInChildren<AbstractBadgeDriver>();
        pulseController = GetComponent<PulseController>();
        if (pulseController == null)
        {
            // Pulse stays false unless some driver has pulseOnUpdate set, so badges whose drivers
            // never pulse get no added component.
            bool pulse = false;
            foreach (var br in _drivers)
            {
                pulse |= br.pulseOnUpdate;
            }
            if (pulse)
            {
                pulseController = gameObject.AddComponent<PulseController>();
                pulseController.scaleIncrease = 0.2f;
            }
        }
        driversObserving = false;
    }

    public void OnEnabled()
    {
        // Recomputes only after OnDisable has recorded a hierarchy disable.
        if (hierarchyDisable)
            OnDriverUpdate(false);
    }

    public void OnDisable()
    {
        // activeSelf is still true here when this object was not deactivated itself, for example
        // when a parent was.
        if (gameObject.activeSelf)
        {
            hierarchyDisable = true;
        }
    }

    private void StartDriverObserving()
    {
        // Requires Start to have run; an early call does nothing, and Start calls this itself.
        if (!driversObserving && started)
        {
            foreach (AbstractBadgeDriver br in _drivers)
            {
                br.StartObserving();
            }

            driversObserving = true;
        }
    }

    private void StopDriverObserving()
    {
        if (driversObserving)
        {
            foreach (AbstractBadgeDriver br in _drivers)
            {
                br.StopObserving();
            }

            driversObserving = false;
        }
    }

    protected override void Start()
    {
        base.Start();
        StartDriverObserving();
        OnDriverUpdate(false);
        foreach (var br in _drivers)
        {
            br.OnBadgeStart();
        }
    }

    private void OnDestroy()
    {
        // Limits unsubscribing to play mode.
        if (Application.isPlaying)
        {
            StopDriverObserving();
        }
    }

    /// <summary>
    /// Locked drivers add neither count nor display. For example, with an unlocked displaying
    /// driver at 3 and a locked one at 2, the total is 3. If the previous count was 1 and this
    /// badge is unlocked, it pulses.
    /// </summary>
    public void OnDriverUpdate(bool pulseOnUpdate)
    {
        int totalCount = 0;
        bool totalEnable = false;

        foreach (AbstractBadgeDriver br in _drivers)
        {
            if (!br.Locked)
            {
                totalCount += br.Count;
                totalEnable |= br.Displaying;
            }
        }

        if (totalEnable && totalCount > 0)
        {
            // Compared with _count before BadgeCount is assigned below, so it detects a change
            // from the previous total.
            if (totalCount != _count)
            {
                if (!Locked)
                {
                    if (pulseController != null)
                    {
                        pulseController.Pulse();
                    }
                }
            }
        }

        // Each setter reapplies the active state and notifies observers only on a real change.
        Enabled = totalEnable;
        BadgeCount = totalCount;
    }
}
