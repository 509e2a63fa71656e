/*
 * Stores a badge's enabled, locked and count state and writes the count to a TMP text or a legacy
 * Text. Once Start has run, the object is active only when it is enabled, unlocked and has a count
 * above zero. Before Start, setters only store values, and Start applies the combined state once.
 * Every setter reapplies that state, but state observers are called only when the stored value
 * actually changes.
 */
using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BasicBadgeController : MonoBehaviour
{
    public Text badgeText;
    public TMP_Text tmpBadgeText;
    public bool displayAsNumber = true;
    /// <summary>
    /// A HashSet registers the same delegate only once, however often ObserveState is called with
    /// it.
    /// </summary>
    private HashSet<BadgeStateObserver> stateObservers = new HashSet<BadgeStateObserver>();
    protected bool started = false;
    private bool _enabled = true;
    private bool _locked = false;
    protected int _count = 0;

    public virtual bool DisplayAsNumber
    {
        get
        {
            return displayAsNumber;
        }
        set
        {
            bool oldDisplayAsNumber = displayAsNumber;
            displayAsNumber = value;
            if (oldDisplayAsNumber != displayAsNumber)
            {
                NotifyStateObservers();
            }
        }
    }

    public void ObserveState(BadgeStateObserver callback)
    {
        stateObservers.Add(callback);
    }

    public void RemoveStateObservation(BadgeStateObserver callback)
    {
        stateObservers.Remove(callback);
    }

    public void NotifyStateObservers()
    {
        if (stateObservers.Count > 0)
        {
            // Iterates over a copy, so a callback can add or remove observers without changing the
            // set during enumeration.
            BadgeStateObserver[] observers = new BadgeStateObserver[stateObservers.Count];
            stateObservers.CopyTo(observers, 0);
            for (int i = 0; i < observers.Length; i++)
            {
                // The BadgeCount getter returns _count and is never null here, so the fallback to
                // 0 does not apply.
                observers[i](Enabled, Locked, BadgeCount != null ? BadgeCount.Value : 0);
            }
        }
    }

    protected virtual void Start()
    {
        started = true;
        gameObject.SetActive(_enabled && _count > 0 && !_locked);
    }

    public bool Locked
    {
        get
        {
            return _locked;
        }
        set
        {
            bool original = _locked;
            _locked = value;
            // The visibility is reapplied even when the value is unchanged; only the notification
            // depends on a change.
            if (started)
            {
                gameObject.SetActive(!_locked && _enabled && _count > 0);
            }
            if (original != _locked)
            {
                NotifyStateObservers();
            }
        }
    }

    public bool Enabled
    {
        get
        {
            return _enabled;
        }
        set
        { 
            bool original = _enabled;
            _enabled = value;
            if (started)
            {
                gameObject.SetActive(_enabled && _count > 0 && !_locked);
            }
            if (original != _enabled)
            {
                NotifyStateObservers();
            }
        }
    }

    public int? BadgeCount
    {
        get
        {
            return _count;
        }
        set
        {
            int original = _count;
            // Null, zero and negative values all become 0. For example, -3 stores 0 and 5 stores
            // 5.
            _count = (value == null || (value != null && value <= 0)) ? 0 : (int)value;

            // When both text fields are set, only the TMP text is updated.
            if (tmpBadgeText != null)
            {
                tmpBadgeText.text = FormatBadgeText(_count);
            }
            else if (badgeText != null)
            {
                badgeText.text = FormatBadgeText(_count);
            }

            if (started)
            {
                gameObject.SetActive(_enabled && _count > 0 && !_locked);
            }

            if (original != _count)
            {
                NotifyStateObservers();
            }
        }
    }

    /// <summary>
    /// Reads the field, not the virtual property. In number mode, 0 to 99 show as digits and 150
    /// shows the localized "99+". In flag mode, any positive count shows the localized "!", and
    /// zero shows "0".
    /// </summary>
    public string FormatBadgeText(int? count)
    {
        if (count == null || (count != null && count < 0))
            count = 0;
        if (displayAsNumber)
        {
            if (count != null && count > 99)
                return new LocalizedString("99+");
            else
                return count.ToString();
        }
        else
        {
            if (count != null && count > 0)
                return new LocalizedString("!");
            else
                return "0";
        }
    }

    /// <summary>
    /// Observers receive the enabled state, the locked state and the count, with 0 used for no
    /// count.
    /// </summary>
    public delegate void BadgeStateObserver(bool enabled, bool locked, int badgeCount);
}
