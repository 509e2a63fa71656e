/*
 * Moves a child around the inside of a rounded-rectangle border at a constant speed, looping
 * forever, and pauses while the object is off screen. OnEnable builds a DOTween sequence that
 * slides a pivot along each straight edge and turns it at each corner. Animate, a resize, or
 * disabling kills that sequence, and each rebuild replaces it.
 */
using UnityEngine;
using DG.Tweening;

public class BorderAnimationController : MonoBehaviour
{
    public Transform targetTransform;
    public Transform pivotTransform;
    public float borderRadius;
    public float velocity;

    Sequence tween;
    /// <summary>
    /// Starts true so a sequence built before any visibility callback plays at once.
    /// </summary>
    bool visible = true;

    private void OnBecameVisible()
    {
        visible = true;
        if (tween != null)
        {
            tween.Play();
        }
    }

    private void OnBecameInvisible()
    {
        visible = false;
        if (tween != null)
        {
            tween.Pause();
        }
    }

    /// <summary>
    /// Kills the running sequence and builds a new one with the new speed.
    /// </summary>
    public void Animate (float velocity)
    {
        this.velocity = velocity;
        OnDisable();
        OnEnable();
    }

    private void OnEnable()
    {
        Vector2 targetSize = (transform as RectTransform).sizeDelta;
        targetSize = new Vector2(targetSize.x - (borderRadius * 2), targetSize.y - (borderRadius * 2));
        // Quarter-circle arc length divided by speed, e.g. radius 10 and velocity 20 give about
        // 0.785 s per corner.
        float angleChangeDuration = Mathf.PI * borderRadius / (2 * velocity);
        pivotTransform.localPosition = new Vector2(-targetSize.x / 2, -targetSize.y / 2);
        pivotTransform.localRotation = Quaternion.identity;

        // Hanging the target one radius from the pivot makes each 90° pivot turn trace a rounded
        // corner.
        targetTransform.localPosition = new Vector2(0, - borderRadius);

        tween = DOTween.Sequence();
        // Kept paused so it only starts below when the object is visible.
        tween.Pause();
        tween.Append(pivotTransform.DOLocalMoveX(targetSize.x/2, targetSize.x / velocity).SetEase(Ease.Linear))
        .Append(pivotTransform.DOLocalRotate(new Vector3(0, 0, 90), angleChangeDuration, RotateMode.Fast).SetEase(Ease.Linear))
        .Append(pivotTransform.DOLocalMoveY(targetSize.y / 2, targetSize.y / velocity).SetEase(Ease.Linear))
        .Append(pivotTransform.DOLocalRotate(new Vector3(0, 0, 180), angleChangeDuration, RotateMode.Fast).SetEase(Ease.Linear))
        .Append(pivotTransform.DOLocalMoveX(-targetSize.x/2, targetSize.x / velocity).SetEase(Ease.Linear))
        .Append(pivotTransform.DOLocalRotate(new Vector3(0, 0, 270), angleChangeDuration, RotateMode.Fast).SetEase(Ease.Linear))
        .Append(pivotTransform.DOLocalMoveY(-targetSize.y / 2, targetSize.y / velocity).SetEase(Ease.Linear))
        .Append(pivotTransform.DOLocalRotate(new Vector3(0, 0, 360), angleChangeDuration, RotateMode.FastBeyond360).SetEase(Ease.Linear));
        tween.SetLoops(-1);
        if (visible)
        {
            tween.Play();
        }
    }

    void OnDisable ()
    {
        if (tween != null)
        {
            tween.Kill();
        }
    }

    /// <summary>
    /// Rebuilds the path so the edge lengths match the new size.
    /// </summary>
    void OnRectTransformDimensionsChange()
    {
        Animate(velocity);
    }
}
