/*
 * Adds sounds to a paged scroll view. When a swipe ends, it compares the old and new page index to
 * choose a next or previous swipe sound. In Start it adds PointerDown entries to the previous and
 * next buttons' EventTrigger, creating that component when it is missing. It keeps those entries
 * so OnDestroy can remove exactly them.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollViewController))]
public class GenericPageScrollViewSoundEffectController : MonoBehaviour {
	/// <summary>
	/// Set in Start and read again in OnDestroy to detach the handler and trigger entries.
	/// </summary>
	private ScrollViewController scrollViewController;

	// private fields
	private EventTrigger.Entry previousTriggerEntry;
	/// <summary>
	/// Kept, like previousTriggerEntry, only so OnDestroy can remove this exact entry from the
	/// button's trigger list.
	/// </summary>
	private EventTrigger.Entry nextTriggerEntry;

	/// <summary>
	/// Each button gets an EventTrigger only if it has none, and the new entry is appended to any
	/// entries already there.
	/// </summary>
	private void Start() {
		scrollViewController = GetComponent<ScrollViewController>();
		scrollViewController.OnSwipeEnd += OnSwipeEndEvent;
		if (scrollViewController.previousButton != null) {
			EventTrigger eventTrigger = scrollViewController.previousButton.GetComponent<EventTrigger>();
			if (eventTrigger == null) {
				eventTrigger = scrollViewController.previousButton.gameObject.AddComponent<EventTrigger>();
			}
			previousTriggerEntry = GetPreviousPageTriggerEntry();
			eventTrigger.triggers.Add(previousTriggerEntry);
		}
		if (scrollViewController.nextButton != null) {
			EventTrigger eventTrigger = scrollViewController.nextButton.GetComponent<EventTrigger>();
			if (eventTrigger == null) {
				eventTrigger = scrollViewController.nextButton.gameObject.AddComponent<EventTrigger>();
			}
			nextTriggerEntry = GetNextPageTriggerEntry();
			eventTrigger.triggers.Add(nextTriggerEntry);
		}
	}

	/// <summary>
	/// Removes only the entries this component added; an EventTrigger that Start created stays on
	/// the button.
	/// </summary>
	private void OnDestroy() {
		if (scrollViewController != null) {
			scrollViewController.OnSwipeEnd -= OnSwipeEndEvent;
			// remove the event triggers
			if (scrollViewController.previousButton != null && previousTriggerEntry != null) {
				EventTrigger eventTrigger = scrollViewController.previousButton.GetComponent<EventTrigger>();
				eventTrigger.triggers.Remove(previousTriggerEntry);
			}
			if (scrollViewController.nextButton != null && nextTriggerEntry != null) {
				EventTrigger eventTrigger = scrollViewController.nextButton.GetComponent<EventTrigger>();
				eventTrigger.triggers.Remove(nextTriggerEntry);
			}
		}
	}

	/// <summary>
	/// For example, going from page 2 to 3 plays the next sound and from 3 to 2 the previous one;
	/// an unchanged index plays nothing.
	/// </summary>
	private void OnSwipeEndEvent(int originalPageIndex, int newPageIndex) {
		if (newPageIndex > originalPageIndex) {
			AudioController.Instance.PlayInterfaceGenericCarouselSwipeNext();
		} else if (newPageIndex < originalPageIndex) {
			AudioController.Instance.PlayInterfaceGenericCarouselSwipePrevious();
		}
	}

	/// <summary>
	/// Uses PointerDown, so the button sound plays on press rather than on click release.
	/// </summary>
	private EventTrigger.Entry GetPreviousPageTriggerEntry() {
		EventTrigger.Entry entry = new EventTrigger.Entry();
		entry.eventID = EventTriggerType.PointerDown;
		entry.callback.AddListener(OnPreviousPage);
		return entry;
	}

	private EventTrigger.Entry GetNextPageTriggerEntry() {
		EventTrigger.Entry entry = new EventTrigger.Entry();
		entry.eventID = EventTriggerType.PointerDown;
		entry.callback.AddListener(OnNextPage);
		return entry;
	}

	private void OnPreviousPage(BaseEventData pointer) {
		AudioController.Instance.PlayInterfaceGenericCarouselPrevious();
	}

	private void OnNextPage(BaseEventData pointer) {
		AudioController.Instance.PlayInterfaceGenericCarouselNext();
	}
}
