/*
 * Plays carousel sounds for swipes detected by a TKSwipeRecognizerWrapper and for pointer-down on
 * optional previous and next buttons. Start subscribes to the swipe event. For each button it
 * reuses the button's EventTrigger or adds one, then appends its own PointerDown entry. OnDestroy
 * removes the swipe listener and those exact entries, leaving any other triggers on the buttons in
 * place.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(TKSwipeRecognizerWrapper))]
public class GenericTKSwipeSoundEffectController : MonoBehaviour
{
    private TKSwipeRecognizerWrapper swipeRecognizer;
    public Button previousButton;
    public Button nextButton;

    /// <summary>
    /// The entries are kept so OnDestroy can remove them by reference. A null entry means no button
    /// was wired.
    /// </summary>
    private EventTrigger.Entry previousTriggerEntry;
    private EventTrigger.Entry nextTriggerEntry;


    void Start()
    {
        swipeRecognizer = GetComponent<TKSwipeRecognizerWrapper>();
        swipeRecognizer.onSwipe.AddListener(OnSwipeEvent);

        if (previousButton != null)
        {
            EventTrigger trigger = previousButton.GetComponent<EventTrigger>();
            // Reusing an existing EventTrigger keeps other entries already configured on that
            // button.
            if (trigger == null)
            {
                trigger = previousButton.gameObject.AddComponent<EventTrigger>();
            }
            previousTriggerEntry = GetPreviousPageTriggerEntry();
            trigger.triggers.Add(previousTriggerEntry);
        }

        if (nextButton != null)
        {
            EventTrigger trigger = nextButton.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = nextButton.gameObject.AddComponent<EventTrigger>();
            }
            nextTriggerEntry = GetNextPageTriggerEntry();
            trigger.triggers.Add(nextTriggerEntry);
        }
    }


    void OnDestroy()
    {
        if (swipeRecognizer != null)
        {
            swipeRecognizer.onSwipe.RemoveListener(OnSwipeEvent);
        }

        if (previousButton != null && previousTriggerEntry != null)
        {
            EventTrigger trigger = previousButton.GetComponent<EventTrigger>();
            trigger.triggers.Remove(previousTriggerEntry);
        }

        if (nextButton != null && nextTriggerEntry != null)
        {
            EventTrigger trigger = nextButton.GetComponent<EventTrigger>();
            trigger.triggers.Remove(nextTriggerEntry);
        }
    }


    private void OnSwipeEvent(TKSwipeRecognizer recognizer)
    {
        // A left swipe plays the previous sound and a right swipe plays the next sound. Up and
        // down swipes play nothing.
        if (recognizer.completedSwipeDirection == TKSwipeDirection.Left)
        {
            AudioController.Instance.PlayInterfaceGenericCarouselSwipePrevious();
        }
        else if (recognizer.completedSwipeDirection == TKSwipeDirection.Right)
        {
            AudioController.Instance.PlayInterfaceGenericCarouselSwipeNext();
        }
    }


    private EventTrigger.Entry GetPreviousPageTriggerEntry()
    {
        EventTrigger.Entry entry = new EventTrigger.Entry();
        // PointerDown makes the sound play on press rather than on click release.
        entry.eventID = EventTriggerType.PointerDown;
        entry.callback.AddListener(OnPreviousPage);
        return entry;
    }


    private EventTrigger.Entry GetNextPageTriggerEntry()
    {
        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerDown;
        entry.callback.AddListener(OnNextPage);
        return entry;
    }


    private void OnPreviousPage(BaseEventData pointer)
    {
        AudioController.Instance.PlayInterfaceGenericCarouselPrevious();
    }


    private void OnNextPage(BaseEventData pointer)
    {
        AudioController.Instance.PlayInterfaceGenericCarouselNext();
    }
}
