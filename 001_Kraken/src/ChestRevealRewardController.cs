/*
 * A pooled UI item that shows one reward icon and tweens its own position and scale. Setting
 * Reward loads the icon asynchronously. SnapPosition sets the starting pose and AddTimedCallback
 * stores one callback; Animate, called after both, records the tween and enables the component so
 * Update advances it each frame until it ends. Destroy resets all of this before passing to the
 * base pool logic.
 */
using JALMELIO;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;
using System;

public class ChestRevealRewardController : PoolableObject
{
    [Header("Components")]
    public Image rewardIcon;
    public ParticleSystem sparkleMagicSystem;

    Reward _reward = null;
    public Reward Reward {
        get {
            return _reward;
        }
        set {
            // Only a changed value reloads the icon. This object's earlier asset queries are
            // cleared before the new request, and null clears the sprite.
            if (_reward != value) {
                _reward = value;
                assetStore.ClearQueriedAssets(this);
                if ( value != null ) {
                    assetStore.GetRewardIconAssetAsync(this, _reward.rewardType, _reward.rewardId, SizeVarientSprite.Size.LARGE,
                        (Sprite sprite) => {
                            rewardIcon.sprite = sprite;
                        });
                } else {
                    rewardIcon.sprite = null;
                }
            }
        }
    }

    protected AssetStore assetStore { get { return AssetStore.Instance; } }

    RectTransform rectTransform;

    protected override void Init(BaseObjectPool parent)
    {
        base.Init(parent);
        rectTransform = transform as RectTransform;
        // Kept disabled until Animate, so Update does nothing while the item is idle.
        enabled = false;
    }

    public void SnapPosition(Vector3 targetPosition, Vector3 targetScale)
    {
        rectTransform.anchoredPosition3D = targetPosition;
        rectTransform.localScale = targetScale;
    }

    System.Action timedCallback;
    float timedCallbackTime;
    /// <summary>
    /// Holds only one callback; a second call replaces the first. The default of -1 makes it fire
    /// on the first animation step. Call it before Animate, which reads it to decide whether a
    /// callback is pending.
    /// </summary>
    public void AddTimedCallback(System.Action callback, float callbackTime = -1)
    {
        timedCallback = callback;
        timedCallbackTime = callbackTime;
    }
    bool animating;

    float duration;
    float tweenStartTime;
    Vector3 tweenStartPosition;
    Vector3 tweenEndPosition;
    Vector3 tweenStartScale;
    Vector3 tweenEndScale;
    AnimationCurve tweenCurveX;
    AnimationCurve tweenCurveY;
    AnimationCurve tweenCurveZ;
    AnimationCurve tweenCurveScale;
    bool timedCallbackTriggered;
    public void Animate(Vector3 endPosition, Vector3 endScale, float duration, AnimationCurve tweenCurveX = null, AnimationCurve tweenCurveY = null, AnimationCurve tweenCurveZ = null, AnimationCurve tweenCurveScale = null, bool sparkleMagic = false)
    {
        // With no callback, the flag starts true, so the check in EvaluateAnimationStep never
        // fires.
        timedCallbackTriggered = timedCallback == null;
        tweenStartTime = Time.time;
        // The tween starts from the current pose, so a SnapPosition beforehand sets the starting
        // point.
        tweenStartPosition = rectTransform.anchoredPosition3D;
        tweenEndPosition = endPosition;
        tweenStartScale = rectTransform.localScale;
        tweenEndScale = endScale;
        this.duration = duration;
        if ( sparkleMagic && sparkleMagicSystem != null ) {
            sparkleMagicSystem.Play();
        }

        // A missing curve defaults to linear from 0 to 1, which gives plain interpolation.
        this.tweenCurveX = (tweenCurveX != null) ? tweenCurveX : AnimationCurve.Linear(0, 0, 1, 1);
        this.tweenCurveY = (tweenCurveY != null) ? tweenCurveY : AnimationCurve.Linear(0, 0, 1, 1);
        this.tweenCurveZ = (tweenCurveZ != null) ? tweenCurveZ : AnimationCurve.Linear(0, 0, 1, 1);
        this.tweenCurveScale = (tweenCurveScale != null) ? tweenCurveScale : AnimationCurve.Linear(0, 0, 1, 1);
        animating = true;
        // Runs one step at once, so the starting pose applies now and a callback due at time zero
        // can fire.
        EvaluateAnimationStep();
    }

    void EvaluateAnimationStep()
    {
        // step is the fraction of the duration that has elapsed; for example, 0.6 s into a 2 s
        // tween gives 0.3, which each curve then maps to an interpolation factor.
        float step = (Time.time - tweenStartTime) / duration;
        // At or past the end, each curve is evaluated at 1, so the final pose is wherever the
        // curves end; it matches the end values only when they end at 1.
        if ( step >= 1 ) {
            if ( sparkleMagicSystem != null ) {
                sparkleMagicSystem.Stop();
            }
            // Position uses an unclamped lerp, so a curve can overshoot, while scale uses
            // Vector3.Lerp, which clamps its factor to the range 0 to 1.
            rectTransform.anchoredPosition3D = new Vector3(
                Mathf.LerpUnclamped(tweenStartPosition.x, tweenEndPosition.x, tweenCurveX.Evaluate(1.0f)),
                Mathf.LerpUnclamped(tweenStartPosition.y, tweenEndPosition.y, tweenCurveY.Evaluate(1.0f)),
                Mathf.LerpUnclamped(tweenStartPosition.z, tweenEndPosition.z, tweenCurveZ.Evaluate(1.0f)));
            rectTransform.localScale = Vector3.Lerp(tweenStartScale, tweenEndScale, tweenCurveScale.Evaluate(1.0f));
            animating = false;
        } else {
            rectTransform.anchoredPosition3D = new Vector3(
                Mathf.LerpUnclamped(tweenStartPosition.x, tweenEndPosition.x, tweenCurveX.Evaluate(step)),
                Mathf.LerpUnclamped(tweenStartPosition.y, tweenEndPosition.y, tweenCurveY.Evaluate(step)),
                Mathf.LerpUnclamped(tweenStartPosition.z, tweenEndPosition.z, tweenCurveZ.Evaluate(step)));
            rectTransform.localScale = Vector3.Lerp(tweenStartScale, tweenEndScale, tweenCurveScale.Evaluate(step));
        }

        // Fires once when step reaches callbackTime divided by duration. With nameRevealTime 0.5
        // and revealDuration 2, it fires at step 0.25, which is 0.5 s in.
        if ( !timedCallbackTriggered && (timedCallbackTime / duration) <= step ) {
            timedCallback();
            timedCallbackTriggered = true;
        }

        // Disabling the component stops Update once the tween has finished.
        enabled = animating;
    }

    void Update()
    {
        EvaluateAnimationStep();
    }

    /// <summary>
    /// Clears the callback, curves, particles, pending asset queries and icon, so a reused pooled
    /// item carries nothing over, then defers to the base.
    /// </summary>
    public override bool Destroy()
    {
        Logging.Log("{0}: Destroy", Logging.GetLogPrefix(this));
        timedCallback = null;
        tweenCurveX = null;
        tweenCurveY = null;
        tweenCurveScale = null;
        animating = false;
        enabled = false;
        if (sparkleMagicSystem != null) {
            sparkleMagicSystem.Clear();
        }
        assetStore.ClearQueriedAssets(this);
        _reward = null;
        rewardIcon.sprite = null;
        return base.Destroy();
    }
}
