/*
 * Detects one swipe per press and release of the Fire1 button. Update records the pointer position
 * when a press starts. On release, it passes that start and the current pointer position to
 * CheckGesture. CheckGesture measures the movement along one axis and raises onSwipe with a
 * direction when the movement exceeds 100 units.
 */
using UnityEngine;
using UnityEngine.Events;
using JALMELIO.Utility;

public class GestureRecognizer : MonoBehaviour
{
    public SupportSwipes supportSwipes;
    public OnSwipe onSwipe;

    private Vector2 startPos;
    private bool touchesBegan;

    void Update()
    {
        if (Input.GetButton("Fire1"))
        {
            // Only the first frame of a press records the start, so later frames of the same press
            // leave it unchanged.
            if (!touchesBegan)
            {
                this.touchesBegan = true;
                this.startPos = Input.mousePosition;

                Logging.LogWarning("[Gesture recognizer] start tracking touch");
            }
        }
        else
        {
            if (this.touchesBegan)
            {
                this.touchesBegan = false;

                Logging.LogWarning("[Gesture recognizer] calling CheckGesture");
                this.CheckGesture(this.startPos, Input.mousePosition);
            }
        }
    }

    private void CheckGesture(Vector2 start, Vector2 end)
    {
        var direction = SwipeDirection.NONE;
        var distance = 0f;
        // Horizontal wins when both flags are set. With neither flag set, the direction stays NONE
        // and nothing fires.
        if (this.supportSwipes.horizontal) // horizontal
        {
            distance = Mathf.Abs(start.x - end.x);
            if (Mathf.Sign(end.x - start.x) == 1)
            {
                direction = SwipeDirection.RIGHT;
            }
            else
            {
                direction = SwipeDirection.LEFT;
            }
        }
        else if (this.supportSwipes.veritcal) // vertical
        {
            distance = Mathf.Abs(start.y - end.y);
            if (Mathf.Sign(end.y - start.y) == 1)
            {
                // Screen y grows upward, so a move upward is reported as UP.
                direction = SwipeDirection.UP;
            }
            else
            {
                direction = SwipeDirection.DOWN;
            }
        }

        Logging.LogWarning("[Gesture recognizer] distance: {0}, direction: {1}", distance, direction);

        // E.g. a drag from x 10 to x 150 gives distance 140 and RIGHT. A release with no movement
        // gets Sign 1 but distance 0, so it is dropped.
        if (distance > 100 && direction != SwipeDirection.NONE)
        {
            this.onSwipe.Invoke(direction);
        }
    }

    [System.Serializable]
    public class SupportSwipes
    {
        public bool veritcal = false;
        public bool horizontal = true;
    }

    [System.Serializable]
    public class OnSwipe : UnityEvent<SwipeDirection>
    { }
}
