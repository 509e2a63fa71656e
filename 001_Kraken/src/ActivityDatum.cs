/*
 * Holds the display data and callbacks for one activity menu entry. A caller builds it with a type
 * and fills it through Populate. An ActivityMenuItem then reads it in Setup to wire its views,
 * timer tracker and buttons. Populate overwrites every field except type and active, so any
 * argument left out resets that field to its default.
 */
using JALMELIO.Observation;
using UnityEngine;

[System.Serializable]
public class ActivityDatum {
    public ActivityMenuItemType type;

    public bool active;

    public Sprite icon;

    public string title;

    public string description;

    AbstractTimerTracker _tracker;
    public AbstractTimerTracker Tracker {
        get {
            return _tracker;
        }
        set {
            _tracker = value;
        }
    }

    public ObserverCallback onIconClick;
    public ObserverCallback onClick;
    public ObserverCallback onStart;
    public ObserverCallback onHelp;
    public ObserverCallback onSpeedup;
    public ObserverCallback onFree;
    public ObserverCallback onCollect;
    
    public BasicBadgeController.BadgeStateObserver onBadgeStateUpdate;

    public bool forceView;

    /// <summary>
    /// New entries start inactive, and every other field stays at its default until Populate runs.
    /// </summary>
    public ActivityDatum(ActivityMenuItemType type) {
        this.type = type;
        this.active = false;
    }

    public void SetActive(bool active) {
        this.active = active;
    }

    /// <summary>
    /// Each call replaces the tracker and the whole set of callbacks. For example, passing only an
    /// icon clears onClick and every other callback to null, and sets title and description to
    /// empty strings.
    /// </summary>
    public void Populate(Sprite icon = null,
        string title = "",
        string description = "",
        AbstractTimerTracker tracker = null,
        JALMELIO.Observation.ObserverCallback onIconClick = null,
        JALMELIO.Observation.ObserverCallback onClick = null,
        JALMELIO.Observation.ObserverCallback onStart = null,
        JALMELIO.Observation.ObserverCallback onHelp = null,
        JALMELIO.Observation.ObserverCallback onSpeedup = null,
        JALMELIO.Observation.ObserverCallback onFree = null,
        JALMELIO.Observation.ObserverCallback onCollect = null,
        BasicBadgeController.BadgeStateObserver onBadgeStateUpdate = null,
        bool forceView = false
    ) {
        this.icon = icon;
        this.title = title;
        this.description = description;
        this.Tracker = tracker;
        this.onIconClick = onIconClick;
        this.onClick = onClick;
        this.onStart = onStart;
        this.onHelp = onHelp;
        this.onSpeedup = onSpeedup;
        this.onFree = onFree;
        this.onCollect = onCollect;
        this.onBadgeStateUpdate = onBadgeStateUpdate;
        this.forceView = forceView;
    }
}
