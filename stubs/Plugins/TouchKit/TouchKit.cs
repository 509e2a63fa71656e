// Stand-in for TouchKit (prime31): reads the engine's touches each frame and feeds them to the gesture
// recognizers added to it (tap, pan, swipe), which raise their events when they recognize a gesture.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TouchKit : MonoBehaviour
{
    private static TouchKit _instance;

    private readonly List<TKAbstractGestureRecognizer> recognizers = new List<TKAbstractGestureRecognizer>();
    private Vector2 _designTimeResolution;

    public static TouchKit instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("TouchKit");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<TouchKit>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// The screen size the game was laid out for; touch positions and movements given to gesture handlers are
    /// scaled to it.
    /// </summary>
    public Vector2 designTimeResolution
    {
        get { return _designTimeResolution; }
        set
        {
            _designTimeResolution = value;
            runtimeScaleModifier = value.x > 0 && value.y > 0 ? new Vector2(Screen.width / value.x, Screen.height / value.y) : Vector2.one;
        }
    }

    internal Vector2 runtimeScaleModifier = Vector2.one;

    public static void addGestureRecognizer(TKAbstractGestureRecognizer recognizer)
    {
        if (!instance.recognizers.Contains(recognizer))
        {
            instance.recognizers.Add(recognizer);
        }
    }

    public static void removeGestureRecognizer(TKAbstractGestureRecognizer recognizer)
    {
        if (_instance != null)
        {
            _instance.recognizers.Remove(recognizer);
        }
    }

    internal static Vector2 Scaled(Vector2 screenPoint)
    {
        Vector2 scale = _instance != null ? _instance.runtimeScaleModifier : Vector2.one;
        return new Vector2(screenPoint.x / scale.x, screenPoint.y / scale.y);
    }

    private void Update()
    {
        Touch[] touches = Input.touches;
        if (touches == null)
        {
            return;
        }
        foreach (Touch touch in touches)
        {
            foreach (TKAbstractGestureRecognizer recognizer in recognizers.ToArray())
            {
                switch (touch.phase)
                {
                    case TouchPhase.Began:
                        recognizer.TouchBegan(touch);
                        break;
                    case TouchPhase.Moved:
                        recognizer.TouchMoved(touch);
                        break;
                    case TouchPhase.Ended:
                    case TouchPhase.Canceled:
                        recognizer.TouchEnded(touch);
                        break;
                }
            }
        }
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
        }
    }
}

public abstract class TKAbstractGestureRecognizer
{
    // The touch followed (-1: none yet), and when and where it began.
    protected int fingerId = -1;
    protected float startTime;
    protected Vector2 startPosition;

    /// <summary>Follows the touch unless one is followed already.</summary>
    internal virtual void TouchBegan(Touch touch)
    {
        if (fingerId < 0)
        {
            fingerId = touch.fingerId;
            startTime = Time.time;
            startPosition = touch.position;
        }
    }

    internal abstract void TouchMoved(Touch touch);

    internal abstract void TouchEnded(Touch touch);
}

/// <summary>A touch that ends soon, near where it began.</summary>
public class TKTapRecognizer : TKAbstractGestureRecognizer
{
    private const float MaxDuration = 0.5f;
    private const float MaxMovement = 20f;

    private Vector2 location;

    public event Action<TKTapRecognizer> gestureRecognizedEvent;

    /// <summary>Where the tap was, in design-time resolution.</summary>
    public Vector2 touchLocation()
    {
        return TouchKit.Scaled(location);
    }

    internal override void TouchMoved(Touch touch)
    {
        if (touch.fingerId == fingerId && (touch.position - startPosition).magnitude > MaxMovement)
        {
            fingerId = -1;
        }
    }

    internal override void TouchEnded(Touch touch)
    {
        if (touch.fingerId != fingerId)
        {
            return;
        }
        fingerId = -1;
        if (touch.phase == TouchPhase.Ended && Time.time - startTime <= MaxDuration && (touch.position - startPosition).magnitude <= MaxMovement)
        {
            location = touch.position;
            if (gestureRecognizedEvent != null)
            {
                gestureRecognizedEvent(this);
            }
        }
    }
}

/// <summary>A touch dragged across the screen; each movement is recognized with its delta.</summary>
public class TKPanRecognizer : TKAbstractGestureRecognizer
{
    private Vector2 lastPosition;

    public event Action<TKPanRecognizer> gestureRecognizedEvent;

    /// <summary>The movement since the last recognition, in design-time resolution.</summary>
    public Vector2 deltaTranslation { get; private set; }

    internal override void TouchBegan(Touch touch)
    {
        if (fingerId < 0)
        {
            fingerId = touch.fingerId;
            lastPosition = touch.position;
        }
    }

    internal override void TouchMoved(Touch touch)
    {
        if (touch.fingerId != fingerId)
        {
            return;
        }
        deltaTranslation = TouchKit.Scaled(touch.position) - TouchKit.Scaled(lastPosition);
        lastPosition = touch.position;
        if (gestureRecognizedEvent != null)
        {
            gestureRecognizedEvent(this);
        }
    }

    internal override void TouchEnded(Touch touch)
    {
        if (touch.fingerId == fingerId)
        {
            fingerId = -1;
        }
    }
}

[Flags]
public enum TKSwipeDirection
{
    Left = 1 << 0,
    Right = 1 << 1,
    Up = 1 << 2,
    Down = 1 << 3
}

/// <summary>A quick stroke of a touch; recognized with the direction it went.</summary>
public class TKSwipeRecognizer : TKAbstractGestureRecognizer
{
    private const float MaxDuration = 0.5f;
    // The engine reports no screen density here; screens are taken as 160 dots an inch.
    private const float Dpi = 160f;

    private readonly float minimumDistance;

    public event Action<TKSwipeRecognizer> gestureRecognizedEvent;

    /// <summary>A swipe must cover at least minimumDistanceCm centimetres of the screen.</summary>
    public TKSwipeRecognizer(float minimumDistanceCm = 2f)
    {
        minimumDistance = minimumDistanceCm / 2.54f * Dpi;
    }

    public TKSwipeDirection completedSwipeDirection { get; private set; }

    internal override void TouchMoved(Touch touch)
    {
        // A stroke that takes too long is a drag, not a swipe.
        if (touch.fingerId == fingerId && Time.time - startTime > MaxDuration)
        {
            fingerId = -1;
        }
    }

    internal override void TouchEnded(Touch touch)
    {
        if (touch.fingerId != fingerId)
        {
            return;
        }
        fingerId = -1;
        Vector2 stroke = touch.position - startPosition;
        if (touch.phase != TouchPhase.Ended || Time.time - startTime > MaxDuration || stroke.magnitude < minimumDistance)
        {
            return;
        }
        if (Mathf.Abs(stroke.x) >= Mathf.Abs(stroke.y))
        {
            completedSwipeDirection = stroke.x < 0 ? TKSwipeDirection.Left : TKSwipeDirection.Right;
        }
        else
        {
            completedSwipeDirection = stroke.y < 0 ? TKSwipeDirection.Down : TKSwipeDirection.Up;
        }
        if (gestureRecognizedEvent != null)
        {
            gestureRecognizedEvent(this);
        }
    }
}
