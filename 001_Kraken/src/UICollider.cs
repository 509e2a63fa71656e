/*
 * Keeps a BoxCollider2D on a UI element sized to its RectTransform plus per-side margins. The
 * collider is enabled only when the element's own interactable flag and its parent canvas groups
 * both allow interaction. RefreshCollider gets or adds the collider and recomputes its size and
 * offset. It runs on Start, one frame after enabling when refreshOnEnable is set, on demand, and
 * whenever the canvas-group result changes.
 */
#region Using Directives

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

#endregion

public class UICollider : UIBehaviour
{
    #region Member Properties

    public float marginLeft;
    public float marginRight;
    public float marginTop;
    public float marginBottom;
    public bool refreshOnEnable;
    public BoxCollider2D collider2D;

    #endregion

    #region Public Properties

    /// <summary>
    /// Reading combines the public flag with the canvas-group result. Setting changes only the
    /// public flag and then enables the collider from the combined value.
    /// </summary>
    public bool Interactable
    {
        get
        {
            return interactable && groupsAllowInteraction;
        }
        set
        {
            interactable = value;
            if (collider2D != null)
            {
                collider2D.enabled = Interactable;
            }
        }
    }

    #endregion

    #region Protected Methods

    protected override void Start()
    {
        base.Start();
        RefreshCollider();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (refreshOnEnable)
        {
            StartCoroutine(Refresh());
        }
    }

    /// <summary>
    /// Walks from this transform up through its parents and stops after the first level that has a
    /// non-interactable group or a group with ignoreParentGroups. Every group on that level is
    /// still checked before stopping.
    /// </summary>
    protected override void OnCanvasGroupChanged()
    {
        // Determine if any of the UI elements are saying "i'm not interactable" and thus we shouldn't be either.
        // ignoreParentGroups is also accounted for
        var newInteractable = true;

        var t = transform;
        while (t != null)
        {
            ((Component)t).GetComponents(canvasGroupCache);
            var canvasGroupsEnabled = false;

            for (var i = 0; i < canvasGroupCache.Count; ++i)
            {
                if (!canvasGroupCache[i].interactable)
                {
                    newInteractable = false;
                    canvasGroupsEnabled = true; // Early out.
                }
                if (canvasGroupCache[i].ignoreParentGroups)
                {
                    canvasGroupsEnabled = true;
                }
            }

            if (canvasGroupsEnabled)
            {
                break;
            }
            t = t.parent;
        }

        // Only refresh if we change states
        if (newInteractable != groupsAllowInteraction)
        {
            groupsAllowInteraction = newInteractable;
            RefreshCollider();
        }
    }

    #endregion

    #region Public Methods

    public void DelayedRefresh()
    {
        StartCoroutine(Refresh());
    }

    public void RefreshCollider()
    {
        var rt = gameObject.transform as RectTransform;

        // Get or add a box collider
        collider2D = collider2D != null ? collider2D : GetComponent<BoxCollider2D>();
        if (collider2D == null)
        {
            collider2D = gameObject.AddComponent<BoxCollider2D>();
        }
        collider2D.enabled = Interactable;

        // Get the rect in local space
        var localRect = new Vector3[4];
        rt.GetLocalCorners(localRect);

        // Resize and position the collider to match the local rect
        var width = localRect[3].x - localRect[0].x + marginLeft + marginRight;
        var height = localRect[1].y - localRect[0].y + marginTop + marginBottom;
        var center = (localRect[0] + localRect[2])/2;
        var x = center.x + (marginRight - marginLeft)/2;
        var y = center.y + (marginTop - marginBottom)/2;
        collider2D.size = new Vector2(width, height);
        collider2D.offset = new Vector2(x, y);
    }

    public void RefreshColliderOnNextFrame()
    {
        StartCoroutine(RefreshColliderOnNextFrameHelper());
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Waits one frame and then refreshes, the same as RefreshColliderOnNextFrameHelper.
    /// </summary>
    private IEnumerator Refresh()
    {
        yield return null;
        RefreshCollider();
    }

    private IEnumerator RefreshColliderOnNextFrameHelper()
    {
        yield return null;
        RefreshCollider();
    }

    #endregion

    private readonly List<CanvasGroup> canvasGroupCache = new List<CanvasGroup>();
    /// <summary>
    /// Starts true, so the collider is enabled until a canvas-group check finds otherwise.
    /// </summary>
    private bool groupsAllowInteraction = true;
    public bool interactable = true;
}
