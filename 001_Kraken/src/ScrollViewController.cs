/*
 * Turns a ScrollRect into a paged view whose pages are the children of contentView, spaced evenly
 * along one scroll axis. A page index maps to the normalized position index / (pageCount - 1).
 * SetCurrentPage either jumps there or sets a target that Update eases toward with SmoothDamp
 * until scrollingTime has passed. Drags snap to the nearest page on release, moving one page
 * further on a fast enough flick, and the previous and next buttons step one page at a time.
 * Scroll changes report the nearest page and its offset through onPageUpdated. Drag handling is
 * skipped while an enclosing CanvasGroup blocks interaction.
 */
using System.Collections.Generic;
using JALMELIO.Utility;
using Kraken.AnimationExtentions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class ScrollViewController : UIBehaviour, IBeginDragHandler, IEndDragHandler
{
    /// <summary>
    /// Raised at the end of each accepted drag with the page nearest at drag start and the page
    /// chosen on release. Both values are equal when the drag settles back.
    /// </summary>
    public delegate void OnSwipeEndHandler(int originalPageIndex, int newPageIndex);
    [System.Serializable]
    public class OnPageUpdated : UnityEvent<int, float> { }

    public GameObject contentView;

    public Button previousButton;
    public Button nextButton;
    public PageIndicatorController pageIndicator;
    /// <summary>
    /// Reused buffer for GetComponents, so walking the parent chain does not allocate a new list
    /// each time.
    /// </summary>
    private readonly List<CanvasGroup> canvasGroupCache = new List<CanvasGroup>();
    /// <summary>
    /// Cached result of the CanvasGroup walk. When false, the drag handlers ignore input.
    /// </summary>
    private bool groupsAllowInteraction = true;
    private int _pageCount;
    /// <summary>
    /// Setting this also pushes the count to the page indicator. It does not move the view, so
    /// callers follow it with SetCurrentPage.
    /// </summary>
    public int pageCount
    {
        get => _pageCount;
        set
        {
            _pageCount = value;
            if (pageIndicator != null)
                pageIndicator.pageCount = value;
        }
    }

    private int dragOriginalPageIndex;
    private int _currentPage;
    public int currentPage => _currentPage;

    /// <summary>
    /// Fractional page under the view. With 5 pages and position 0.6 this gives 2.4. It uses the
    /// horizontal axis, or the vertical axis when the view does not scroll horizontally.
    /// </summary>
    public float pagePosition => (scrollRect.horizontal ? scrollRect.horizontalNormalizedPosition : scrollRect.verticalNormalizedPosition) * (pageCount - 1);

    /// <summary>
    /// Minimum pointer movement in the last drag event, in pixels along the scroll axis, for a
    /// release to count as a flick.
    /// </summary>
    public float scrollingFlingSensitivity = 5f;

    private ScrollRect scrollRect;

    /// <summary>
    /// Animation state for smooth scrolling: the target normalized position, the Time.time
    /// deadline, and the SmoothDamp velocity carried between frames.
    /// </summary>
    private bool _scrolling;
    private float _scrollingVelocity = 0;
    private float _scrollingTarget;
    private float _scrollingTargetTime;
    /// <summary>
    /// Seconds a smooth page change takes before Update snaps to the target.
    /// </summary>
    public float scrollingTime = 0.2f;

    public OnPageUpdated onPageUpdated;

    public event OnSwipeEndHandler OnSwipeEnd;

    /// <summary>
    /// SetVisuals must run first, because it looks up the ScrollRect that the listener below needs.
    /// </summary>
    private void Awake()
    {
        SetVisuals();

        if (scrollRect != null)
        {
            scrollRect.onValueChanged.AddListener(OnContentScroll);
        }
        if (previousButton != null)
        {
            previousButton.onClick.AddListener(OnPreviousPage);
        }
        if (nextButton != null)
        {
            nextButton.onClick.AddListener(OnNextPage);
        }
    }

    private void Update()
    {
        if (_scrolling)
        {
            if (scrollRect.horizontal)
            {
                if (Time.time >= _scrollingTargetTime)
                {
                    _scrolling = false;
                    scrollRect.horizontalNormalizedPosition = _scrollingTarget;
                }
                else
                {
                    // The smoothing time is the time left until the deadline, so the ease tightens
                    // as the deadline approaches; with 0.05 s left, SmoothDamp uses 0.05. Once the
                    // deadline passes, the branch above snaps to the target and stops the
                    // animation.
                    scrollRect.horizontalNormalizedPosition = Mathf.SmoothDamp(scrollRect.horizontalNormalizedPosition, _scrollingTarget, ref _scrollingVelocity, (_scrollingTargetTime - Time.time));
                }
            }
            else
            {
                if (Time.time >= _scrollingTargetTime)
                {
                    _scrolling = false;
                    scrollRect.verticalNormalizedPosition = _scrollingTarget;
                }
                else
                {
                    scrollRect.verticalNormalizedPosition = Mathf.SmoothDamp(scrollRect.verticalNormalizedPosition, _scrollingTarget, ref _scrollingVelocity, (_scrollingTargetTime - Time.time));
                }
            }
        }
    }

    /// <summary>
    /// Walks from this object up through its parents. Any non-interactable CanvasGroup blocks
    /// input, and a group with ignoreParentGroups ends the walk after its own level is checked.
    /// </summary>
    protected override void OnCanvasGroupChanged()
    {
        var groupAllowInteraction = true;

        var t = transform;

        while (t != null)
        {
            ((Component)t).GetComponents(canvasGroupCache);

            var shouldBreak = false;

            for (var i = 0; i < canvasGroupCache.Count; i++)
            {
                if (!canvasGroupCache[i].interactable)
                {
                    groupAllowInteraction = false;
                    shouldBreak = true;
                }

                if (canvasGroupCache[i].ignoreParentGroups)
                    shouldBreak = true;
            }

            if (shouldBreak)
                break;

            t = t.parent;
        }

        if (groupAllowInteraction != groupsAllowInteraction)
        {
            groupsAllowInteraction = groupAllowInteraction;
        }
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so old children stay under contentView until
    /// then. This is why UpdatePages takes pageCount from its list, not from the child count.
    /// </summary>
    private void ClearContents()
    {
        foreach (Transform transform in contentView.transform)
        {
            Destroy(transform.gameObject);
        }
    }

    public void UpdatePages(List<Transform> pages, bool clearContents = true)
    {
        if (clearContents)
        {
            ClearContents();
        }

        foreach (Transform transform in pages)
        {
            // Passing false keeps the page's local layout rather than its world position when it
            // moves under contentView.
            transform.SetParent(contentView.transform, false);
        }

        pageCount = pages.Count;

        // Scrolls smoothly back to the current index after the rebuild. The index is clamped to
        // the last page of the new page count.
        SetCurrentPage(Mathf.Min(currentPage, Mathf.Max(pageCount - 1, 0)));
    }

    /// <summary>
    /// Scales the normalized position to page units, rounds it, then clamps the result into
    /// 0..pageCount - 1. System.Math.Round rounds halves to even by default, so 1.5 gives 2 and 2.5
    /// also gives 2. When neither axis scrolls, the stored current page is returned.
    /// </summary>
    private int GetClosestPage()
    {
        int page = currentPage;

        if (scrollRect.horizontal)
        {
            page = (int)System.Math.Round(scrollRect.horizontalNormalizedPosition * (pageCount - 1), 0);
        }
        else if (scrollRect.vertical)
        {
            page = (int)System.Math.Round(scrollRect.verticalNormalizedPosition * (pageCount - 1), 0);
        }

        if (page < 0)
        {
            page = 0;
        }
        else if (page >= pageCount)
        {
            page = pageCount - 1;
        }

        return page;
    }

    /// <summary>
    /// Returns the signed distance from the nearest page, in pages. For example, 5 pages at
    /// position 0.6 gives 2.4, the nearest page is 2, and the result is 0.4. A positive value means
    /// the view is past that page toward the next one.
    /// </summary>
    private float GetClosestPagePosition()
    {
        float position;

        if (scrollRect.horizontal)
        {
            position = scrollRect.horizontalNormalizedPosition * (pageCount - 1);
        }
        else
        {
            position = scrollRect.verticalNormalizedPosition * (pageCount - 1);
        }

        float page = Mathf.Round(position);
        page = Mathf.Clamp(page, 0, pageCount - 1);

        return position - page;
    }

    /// <summary>
    /// Also resolves the ScrollRect used everywhere else; RequireComponent guarantees that it
    /// exists. With no children, the page count is left unchanged and no page is selected.
    /// </summary>
    public void SetVisuals()
    {
        scrollRect = GetComponent<ScrollRect>();

        int contentCount = contentView.transform.childCount;
        if (contentCount > 0)
        {
            pageCount = contentCount;
            SetCurrentPage(0);
        }
    }

    public void SetCurrentPage(int pageIndex)
    {
        SetCurrentPage(pageIndex, true);
    }

    /// <summary>
    /// For example, 5 pages and index 3 give a target of 3 / 4 = 0.75. With a pageCount of 0 or 1,
    /// nothing scrolls, but the index, buttons and indicator are still updated. The index is not
    /// clamped here, so callers keep it in range.
    /// </summary>
    public void SetCurrentPage(int pageIndex, bool smoothScroll)
    {
        // Enabling both axes is logged but not stopped; positioning then uses the horizontal axis.
        if (scrollRect.horizontal && scrollRect.vertical)
        {
            Logging.LogError("Only one of horizontal or vertical should be enabled in paginated scroll view");
        }

        if (pageCount > 1)
        {
            float targetNormalPosition = (float)pageIndex / (pageCount - 1);
            if (smoothScroll)
            {
                _scrolling = true;
                _scrollingTarget = targetNormalPosition;
                _scrollingTargetTime = Time.time + scrollingTime;
            }
            else
            {
                _scrolling = false;

                if (scrollRect.horizontal)
                {
                    scrollRect.horizontalNormalizedPosition = targetNormalPosition;
                }
                else
                {
                    scrollRect.verticalNormalizedPosition = targetNormalPosition;
                }
            }
        }

        _currentPage = pageIndex;

        UpdateButtons();

        if (pageIndicator != null)
        {
            pageIndicator.page = pageIndex;
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (groupsAllowInteraction)
        {
            // Cancels any running page animation so the finger takes over, and records the
            // starting page for OnSwipeEnd.
            _scrolling = false;

            dragOriginalPageIndex = GetClosestPage();

            _scrollingVelocity = 0;
        }
    }

    public virtual void OnEndDrag(PointerEventData eventData)
    {
        if (groupsAllowInteraction)
        {
            int newIndex = GetClosestPage();

            // This local offset from GetClosestPagePosition hides the pagePosition property for
            // the rest of the method.
            float pagePosition = GetClosestPagePosition();

            // A flick moves one page further only if the view already lies past the nearest page
            // in the flick's direction. At 2.3, a leftward flick (delta.x < 0) goes from page 2 to
            // 3; at 2.7, the position already rounds to 3 and stays there.
            if (scrollRect.horizontal && Mathf.Abs(eventData.delta.x) > scrollingFlingSensitivity)
            {
                // Seeds the SmoothDamp velocity from the ScrollRect's motion, scaled by content
                // width with the sign flipped, so the ease starts at the flick's speed.
                _scrollingVelocity = -scrollRect.velocity.x / scrollRect.content.rect.width;

                if (eventData.delta.x < 0 && pagePosition > 0 && newIndex + 1 < pageCount)
                {
                    ++newIndex;
                }
                else if (eventData.delta.x > 0 && pagePosition < 0 && newIndex - 1 >= 0)
                {
                    --newIndex;
                }
            }
            else if (scrollRect.vertical && Mathf.Abs(eventData.delta.y) > scrollingFlingSensitivity)
            {
                _scrollingVelocity = -scrollRect.velocity.y / scrollRect.content.rect.width;

                if (eventData.delta.y < 0 && pagePosition > 0 && newIndex + 1 < pageCount)
                {
                    ++newIndex;
                }
                else if (eventData.delta.y > 0 && pagePosition < 0 && newIndex - 1 >= 0)
                {
                    --newIndex;
                }
            }

            // Smooth-scrolls to the chosen page. SetCurrentPage keeps the velocity seeded above,
            // so Update continues from it.
            SetCurrentPage(newIndex);

            if (OnSwipeEnd != null)
            {
                OnSwipeEnd(dragOriginalPageIndex, newIndex);
            }
        }
    }

    /// <summary>
    /// Runs on every ScrollRect value change, during drags and animations alike. The reported page
    /// comes from the live position, while the buttons follow currentPage, which changes only
    /// through SetCurrentPage.
    /// </summary>
    public virtual void OnContentScroll(Vector2 rectChange)
    {
        float pagePosition = this.pagePosition;

        //Rounding correctly so its -0.5, 0.5 is rounded to left page
        int closestPage = (int)System.Math.Round(pagePosition, 0);

        //Just to make sure we have the closest we have to clamp the closest page
        if (closestPage > pageCount - 1)
        {
            closestPage = pageCount - 1;
        }
        else if (closestPage < 0)
        {
            closestPage = 0;
        }

        //Find offset from closest page ex -0.03, 0.05
        float pageOffset = pagePosition - closestPage;

        if (onPageUpdated != null)
            onPageUpdated.Invoke(closestPage, pageOffset);

        UpdateButtons();
    }

    /// <summary>
    /// Disables previous on the first page and next on the last. With one page or none, both
    /// buttons are disabled.
    /// </summary>
    public void UpdateButtons()
    {
        if (previousButton != null)
        {
            previousButton.interactable = currentPage > 0;
        }
        if (nextButton != null)
        {
            nextButton.interactable = currentPage < pageCount - 1;
        }
    }

    /// <summary>
    /// Clamps to the first page. The tap animation plays before the scroll starts.
    /// </summary>
    public void OnPreviousPage()
    {
        int newPage = System.Math.Max(0, currentPage - 1);
        previousButton.transform.AnimateTap();
        SetCurrentPage(newPage);
    }

    /// <summary>
    /// Clamps to pageCount - 1, the last page.
    /// </summary>
    public void OnNextPage()
    {
        int newPage = System.Math.Min(pageCount - 1, currentPage + 1);
        nextButton.transform.AnimateTap();
        SetCurrentPage(newPage);
    }
}
