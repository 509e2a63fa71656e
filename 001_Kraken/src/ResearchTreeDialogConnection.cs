/*
 * Pooled UI connector that draws a straight horizontal or vertical bar between two points and can
 * animate a fill along it. SetupPosition sizes and places the bar and records the fill direction.
 * Fill then reveals the fill child once, either at once or by letting Update move its anchors each
 * frame until CompleteAnimation runs the queued callbacks and switches Update off. The activated
 * flag and the enabled flag are shared state: Setup resets both so a pooled instance can be filled
 * again, and Destroy drops callbacks that were never run.
 */
using System.Collections.Generic;
using UnityEngine;

public class ResearchTreeDialogConnection : PoolableObject
{
    public delegate void Callback();

    [Header("Components")]
    public RectTransform topTransform;
    public RectTransform fillTransform;

    [Header("Settings")]
    public Vector2 baseDimensions;

    [Tooltip("Animation speed in units per second")]
    public float animationSpeed = 100f;

    private bool activated = false;
    private Vector2 animationDirection;
    private float animationStart;
    private float animationDuration;
    private HashSet<Callback> animationCompleteCallbacks = new HashSet<Callback>();

    public override void Setup()
    {
        base.Setup();

        this.activated = false;
        // Disabling the behaviour stops Update until Fill starts an animation.
        this.enabled = false;
        this.fillTransform.gameObject.SetActive(false);
    }

    public override bool Destroy()
    {
        this.animationCompleteCallbacks.Clear();
        return base.Destroy();
    }

    /// <summary>
    /// The longer axis decides orientation. For example, start (0,0), end (200,0) and
    /// baseDimensions (20,10) give size (220,10), a midpoint of (100,0) shifted to (-10,5), and a
    /// direction of (-1,0).
    /// </summary>
    public void SetupPosition(Vector2 startPosition, Vector2 endPosition)
    {
        this.topTransform.localPosition = (startPosition + endPosition) / 2f;
        if (Mathf.Abs(endPosition.x - startPosition.x) > Mathf.Abs(endPosition.y - startPosition.y))
        {
            float width = Mathf.Abs(endPosition.x - startPosition.x) + this.baseDimensions.x;
            this.topTransform.sizeDelta = new Vector2(width, this.baseDimensions.y);
            // Only the sign of the direction is read later, in Update, to choose which side the
            // fill grows from.
            this.animationDirection = new Vector2(startPosition.x - endPosition.x, 0f);
        }
        else
        {
            float height = Mathf.Abs(endPosition.y - startPosition.y) + this.baseDimensions.y;
            this.topTransform.sizeDelta = new Vector2(this.baseDimensions.x, height);
            this.animationDirection = new Vector2(0f, startPosition.y - endPosition.y);
        }

        // Moves the position from the midpoint by half the width left and half the height up.
        this.topTransform.localPosition -= new Vector3(this.topTransform.sizeDelta.x / 2f, this.topTransform.sizeDelta.y / -2f);

        this.animationDirection /= this.animationDirection.magnitude;
    }

    /// <summary>
    /// Returns true only on the first call after Setup. Later calls just attach the callback,
    /// queuing it while an animation is running or calling it at once otherwise.
    /// </summary>
    public bool Fill(Callback animationCompleteCallback = null, bool skipAnimation = false)
    {
        bool success = false;
        if (!this.activated)
        {
            this.activated = true;
            this.animationCompleteCallbacks.Clear();

            this.fillTransform.gameObject.SetActive(true);
            if (!skipAnimation)
            {
                this.animationStart = Time.time;
                // Time equals the extra length beyond baseDimensions divided by the speed, e.g.
                // 200 / 100 = 2 seconds. A zero length completes on the immediate Update call.
                this.animationDuration = (this.topTransform.sizeDelta - this.baseDimensions).magnitude / this.animationSpeed;
                this.enabled = true;
                // Calling Update here sets the fill anchors for the first frame instead of leaving
                // them unset until the next frame.
                this.Update();
            }
            else
            {
                this.CompleteAnimation();
            }

            success = true;
        }
        if (animationCompleteCallback != null)
        {
            // enabled stays true only while an animation is running, so a finished or skipped fill
            // invokes the callback directly.
            if (this.enabled)
            {
                // A HashSet means adding the same delegate twice still runs it only once.
                this.animationCompleteCallbacks.Add(animationCompleteCallback);
            }
            else
            {
                animationCompleteCallback();
            }
        }

        return success;
    }

    private void Update()
    {
        if (Time.time < this.animationStart + this.animationDuration)
        {
            float percent = (Time.time - this.animationStart) / this.animationDuration;
            // Interpolates from baseDimensions to the full size. The cross axis already equals its
            // base, so it stays full. For example, size (220,10), base (20,10) and percent 0.5
            // give (120,10).
            Vector2 diff = (this.baseDimensions + (this.topTransform.sizeDelta - this.baseDimensions) * percent);
            // For a negative direction, the fill is pinned to the maximum side and grows toward
            // the minimum. With the example above, anchorMin is (100/220, 0). Either way, the fill
            // starts on the endPosition side.
            if (this.animationDirection.x < 0 || this.animationDirection.y < 0)
            {
                this.fillTransform.anchorMax = Vector2.one;
                this.fillTransform.anchorMin = new Vector2((this.topTransform.sizeDelta.x - diff.x) / this.topTransform.sizeDelta.x, (this.topTransform.sizeDelta.y - diff.y) / this.topTransform.sizeDelta.y);
            }
            else
            {
                this.fillTransform.anchorMax = new Vector2(diff.x / this.topTransform.sizeDelta.x, diff.y / this.topTransform.sizeDelta.y);
                this.fillTransform.anchorMin = new Vector2(0f, 0f);
            }
        }
        else
        {
            this.fillTransform.anchorMin = Vector2.zero;
            this.fillTransform.anchorMax = Vector2.one;
            this.CompleteAnimation();
        }
    }

    private void CompleteAnimation()
    {
        foreach (Callback callback in this.animationCompleteCallbacks)
        {
            callback();
        }
        animationCompleteCallbacks.Clear();
        this.enabled = false;
    }
}
