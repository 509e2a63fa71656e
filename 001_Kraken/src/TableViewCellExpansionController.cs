/*
 * Animates a table cell open or closed with DOTween. It tweens the LayoutElement's min and
 * preferred sizes by the expandable rect's height, scales that rect's Y between zero and one, and
 * rotates an optional arrow by 180 degrees. The min-size tween alone commits the new state to the
 * delegate and tells the table view the row's size changed. Expand and Collapse each call Reset
 * first, which kills earlier tweens and by default fires their callbacks. InstantExpand and
 * InstantCollapse snap the visuals without tweens and without touching the delegate or the layout
 * sizes.
 */
using DG.Tweening;
using Tacticsoft;
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(TableViewCell), typeof(LayoutElement))]
public class TableViewCellExpansionController : MonoBehaviour {

    public float animationDuration = 0.5f;

    public RectTransform expandableRect;

    public RectTransform arrow;

    private readonly Quaternion flip = Quaternion.Euler(new Vector3(0f, 0f, 180f));

    /// <summary>
    /// This is (1, 0, 1): a zero Y scale flattens the rect, and InstantCollapse treats it as the
    /// collapsed state.
    /// </summary>
    private readonly Vector3 scale = Vector3.right + Vector3.forward;

    private Tweener minSizeTweener;

    private Tweener preferredSizeTweener;

    private Tweener rectTweener;

    private Tweener arrowTweener;

    private LayoutElement _layoutElement;

    public LayoutElement layoutElement
    {
        get
        {
            if (_layoutElement == null)
            {
                _layoutElement = GetComponent<LayoutElement>();
            }
            return _layoutElement;
        }
    }

    public void Expand(int row, ITableViewExpansionStateDelegate del, Action start = null, Action complete = null)
    {
        Reset();

        TweenCallback startCallback = null;

        if (start != null)
        {
            startCallback = () => start();
        }

        TweenCallback completeCallback = () => 
        {
            del.SetExpanded(row, true);
            del.GetTableView().NotifyCellDimensionsChanged(row);
            if (complete != null)
            {
                complete();
            }
        };

        expandableRect.localScale = scale;
        // The rect is activated in the scale tween's OnStart, so it appears only when the
        // animation begins.
        rectTweener = SetupTweener(expandableRect.DOScale(Vector3.one, animationDuration), () => expandableRect.gameObject.SetActive(true));

        // Example: minHeight 60 with an expandable height of 120 targets 180, and Collapse later
        // subtracts 120 to return to 60. The preferred size is tweened to the same target.
        Vector2 minSize = new Vector2(layoutElement.minWidth, layoutElement.minHeight + expandableRect.rect.height);

        // Only this tween carries the caller's callbacks, so the state is committed once per
        // animation.
        minSizeTweener = SetupTweener(layoutElement.DOMinSize(minSize, animationDuration), startCallback, completeCallback);
        preferredSizeTweener = SetupTweener(layoutElement.DOPreferredSize(minSize, animationDuration));

        if (arrow != null)
        {
            arrowTweener = SetupTweener(arrow.DOLocalRotateQuaternion(flip, animationDuration));
        }
    }

    public void Collapse(int row, ITableViewExpansionStateDelegate del, Action start = null, Action complete = null)
    {
        Reset();

        TweenCallback startCallback = null;

        if (start != null)
        {
            startCallback = () => start();
        }

        TweenCallback completeCallback = () =>
        {
            del.SetExpanded(row, false);
            del.GetTableView().NotifyCellDimensionsChanged(row);
            if (complete != null)
            {
                complete();
            }
        };

        expandableRect.localScale = Vector3.one;
        // The rect is deactivated only when the shrinking scale tween completes.
        rectTweener = SetupTweener(expandableRect.DOScale(scale, animationDuration), null, () => expandableRect.gameObject.SetActive(false));

        Vector2 minSize = new Vector2(layoutElement.minWidth, layoutElement.minHeight - expandableRect.rect.height);

        minSizeTweener = SetupTweener(layoutElement.DOMinSize(minSize, animationDuration), startCallback, completeCallback);
        preferredSizeTweener = SetupTweener(layoutElement.DOPreferredSize(minSize, animationDuration));

        if (arrow != null)
        {
            arrowTweener = SetupTweener(arrow.DOLocalRotateQuaternion(Quaternion.identity, animationDuration));
        }
    }

    private Tweener SetupTweener(Tweener tweener, TweenCallback start = null, TweenCallback complete = null)
    {
        tweener.SetEase(Ease.InOutQuart);

        if (start != null)
        {
            tweener.OnStart(start);
        }

        if (complete != null)
        {
            tweener.OnComplete(complete);
        }

        return tweener;
    }

    /// <summary>
    /// Kill(true) jumps each tween to its end and runs OnComplete. Kill(false) stops each tween
    /// where it is without running callbacks.
    /// </summary>
    public void Reset(bool callCompleteCallback = true)
    {
        if (minSizeTweener != null)
        {
            minSizeTweener.Kill(callCompleteCallback);
            minSizeTweener = null;
        }

        if (preferredSizeTweener != null)
        {
            preferredSizeTweener.Kill(callCompleteCallback);
            preferredSizeTweener = null;
        }

        if (rectTweener != null)
        {
            rectTweener.Kill(callCompleteCallback);
            rectTweener = null;
        }

        if (arrowTweener != null)
        {
            arrowTweener.Kill(callCompleteCallback);
            arrowTweener = null;
        }
    }

    public bool IsTweening()
    {
        // Only the min-size tween is checked, since it carries the state callbacks.
        return (minSizeTweener != null) ? minSizeTweener.IsPlaying() : false;
    }

    public void InstantCollapse(bool callCompleteCallback = true)
    {
        // Nothing happens if the rect is already at the collapsed scale.
        if (expandableRect.localScale != scale)
        {
            Reset(callCompleteCallback);

            expandableRect.localScale = scale;
            expandableRect.gameObject.SetActive(false);
            if (arrow != null)
            {
                arrow.localRotation = Quaternion.Euler(Vector3.zero);
            }
        }
    }

    public void InstantExpand()
    {
        if (expandableRect.localScale != Vector3.one)
        {
            Reset();

            expandableRect.localScale = Vector3.one;
            expandableRect.gameObject.SetActive(true);
            if (arrow != null)
            {
                arrow.localRotation = flip;
            }
        }
    }
}
