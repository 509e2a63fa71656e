using System;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Puts a TouchKit swipe recognizer on this object: while the object is active, every recognized
/// swipe is passed to onSwipe, so listeners can be set in the inspector or from code.
/// </summary>
public class TKSwipeRecognizerWrapper : MonoBehaviour
{
    [Serializable]
    public class SwipeEvent : UnityEvent<TKSwipeRecognizer> { }

    public SwipeEvent onSwipe = new SwipeEvent();

    private TKSwipeRecognizer recognizer;

    void OnEnable()
    {
        recognizer = new TKSwipeRecognizer();
        recognizer.gestureRecognizedEvent += OnSwipeRecognized;
        TouchKit.addGestureRecognizer(recognizer);
    }

    void OnDisable()
    {
        if (recognizer != null)
        {
            recognizer.gestureRecognizedEvent -= OnSwipeRecognized;
            TouchKit.removeGestureRecognizer(recognizer);
            recognizer = null;
        }
    }

    private void OnSwipeRecognized(TKSwipeRecognizer swipe)
    {
        onSwipe.Invoke(swipe);
    }
}
