using UnityEngine;
using UnityEngine.EventSystems;

// This class can be attached to an UI object or whatever to then control audio based on events.
// This was intended for buttons but can be used for movies or whatever.

[RequireComponent(typeof(EventTrigger))]
public class AudioButtonEventCue : MonoBehaviour {

    public string eventName = "interface.generic.close_down"; // Event name to associate with methods below

    /// <summary>
    /// Null means pointer up should stop rather than cue the event.
    /// </summary>
    private string eventFired = null;                        // Event name used when "down" was fired

    void Awake() {

        EventTrigger eventTrigger = GetComponent<EventTrigger>(); // Get the "event trigger" that the unity buttons use and add some events to it.

        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerDown;
        entry.callback.AddListener(
            (eventData) => { OnEventDown(); }
        );
        // Listeners are appended to the existing triggers, so triggers set in the Inspector stay
        // active.
        eventTrigger.triggers.Add(entry);

        entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerUp;
        entry.callback.AddListener(
            (eventData) => { OnEventUp(); }
        );
        eventTrigger.triggers.Add(entry);

        entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerExit;
        entry.callback.AddListener(
            (eventData) => { OnEventExit(); }
        );
        eventTrigger.triggers.Add(entry);

        entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerEnter;
        entry.callback.AddListener(
            (eventData) => { OnEventEnter(); }
        );
        eventTrigger.triggers.Add(entry);
    }

	public void OnEventDown() {                                 // Plays the "down" event and associates the name of fired event
        eventFired = eventName;
        AudioController.Instance.PlayEvent(eventFired);
	}

	/// <summary>
	/// Releasing over the button after a press or re-enter cues the event; releasing after leaving
	/// the button stops it instead.
	/// </summary>
	public void OnEventUp() {                                   // Cue the fired event if "down" was fired, otherwise stop the event.
        if (eventFired != null) {
            // Cleared after cueing so a second pointer up without a new press stops the event.
            AudioController.Instance.CueEvent(eventFired, false);
            eventFired = null;
        } else {
	      AudioController.Instance.StopEvent(eventName);
        }
	}

    public void OnEventExit() {                                 // Forgets the fired event
        eventFired = null;
    }

    public void OnEventEnter() {                                // Associates the event name again
        // Re-entering while held makes a later release cue again, even without a new press.
        eventFired = eventName;
    }
}
