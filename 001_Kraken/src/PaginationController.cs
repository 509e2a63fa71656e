/*
 * Pages a horizontal strip of content by swipe. Update turns a press and release that moves far
 * enough, mostly sideways, into a one-page step. It then slides pageContainer's offsetMin toward
 * the offset that centres that page and snaps once close. Page size and count come from
 * paginationDelegate in Reload, which must run before there are pages to move between; the
 * indicator dots are the children found under indicatorContainer in Awake.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(UnityEngine.UI.Image))]
[RequireComponent(typeof(UnityEngine.UI.Mask))]
public class PaginationController : MonoBehaviour
{
    public RectTransform pageContainer;
    public RectTransform indicatorContainer;

    public IPaginationDelegate paginationDelegate { get; set; }
    public int page { get; private set; }

    private int pageCount;
    private float pageWidth;
    private float interactionStartTime;
    private float viewWidth;
    /// <summary>
    /// Replaced in Awake by 2% of the screen diagonal, for example about 44 pixels on a 1080 by
    /// 1920 screen.
    /// </summary>
    private static float MIN_SWIPE_DISTANCE = 10;

    /// <summary>
    /// Divides pageWidth to give the largest step toward a higher offset in one frame.
    /// </summary>
    private static readonly float PAGINATING_DURATION = 3f;

    private readonly List<PaginationIndicatorController> indicators = new List<PaginationIndicatorController>();

    /// <summary>
    /// Update reads this property and does nothing while it is false, which is its starting value.
    /// </summary>
    public bool enabled
    {
        get; set;
    }

    void Awake()
    {
        viewWidth = (transform as RectTransform).rect.width;

        Vector3 screenVector = new Vector3(Screen.width, Screen.height, 0);
        MIN_SWIPE_DISTANCE = 0.02f * screenVector.magnitude;

        foreach (Transform child in indicatorContainer)
        {
            PaginationIndicatorController indicator = child.GetComponent<PaginationIndicatorController>();
            if (indicator != null)
            {
                indicators.Add(indicator);
            }
        }
    }

    /// <summary>
    /// Zero means no pending gesture; both are reset after a page change so one swipe moves one
    /// page.
    /// </summary>
    private Vector3 mouseDownPos = Vector3.zero;
    private Vector3 mouseUpPos = Vector3.zero;

    void Update()
    {
        if (!enabled)
        {
            return;           
        }

        if (Input.GetMouseButtonDown(0))
        {
            mouseDownPos = Input.mousePosition;
            mouseUpPos = Input.mousePosition;
        }

        if (Input.GetMouseButtonUp(0))
        {
            mouseUpPos = Input.mousePosition;
        }

        if (mouseDownPos != mouseUpPos && mouseDownPos != Vector3.zero && mouseUpPos != Vector3.zero) {

            Vector2 mouseDelta = (mouseUpPos - mouseDownPos);
            // A rightward swipe goes back a page and a leftward one forward, staying within the
            // page range.
            if (mouseDelta.magnitude > MIN_SWIPE_DISTANCE && Mathf.Abs(mouseDelta.x) > Mathf.Abs(mouseDelta.y))
            {
                if (mouseDelta.x > 0 && page > 0)
                {
                    --page;
                    mouseUpPos = Vector3.zero;
                    mouseDownPos = Vector3.zero;
                }
                else if (mouseDelta.x < 0 && page < pageCount - 1) 
                {
                    ++page;
                    mouseUpPos = Vector3.zero;
                    mouseDownPos = Vector3.zero;
                }
            }
        }

        float targetPageOffsetMin = GetPageOffset(page);
        float delta = targetPageOffsetMin - pageContainer.offsetMin.x;

        // Close enough counts as arrived: the offset is snapped exactly and the dots are
        // refreshed.
        if (Mathf.Abs(delta) < 0.0001f)
        {
            SetPage(page);
            SetIndicator(page);
        }
        else
        {
            // For example, a pageWidth of 800 allows at most 800 / 3 ≈ 266.7 units per frame when
            // delta is positive.
            delta = Mathf.Min(delta, delta / Mathf.Abs(delta) * pageWidth / PAGINATING_DURATION);
            pageContainer.offsetMin = new Vector2(pageContainer.offsetMin.x + delta, pageContainer.offsetMin.y);
        }
    }

    public void Reload()
    {
        pageWidth = paginationDelegate.GetPageWidth(this);
        pageCount = paginationDelegate.GetPageCount(this);
        pageContainer.sizeDelta = new Vector2(pageWidth * pageCount, pageContainer.sizeDelta.y);
        SetPage(page);
        SetIndicator(page);
    }

    public void SetPage(int page)
    {
        this.page = page;
        pageContainer.offsetMin = new Vector2(GetPageOffset(page), pageContainer.offsetMin.y);
    }

    /// <summary>
    /// Dots are matched to pages by index, so pages beyond the dot count light none.
    /// </summary>
    public void SetIndicator(int page)
    {
        for(int i = 0; i < indicators.Count; i++)
        {
            if (i == page)
            {
                indicators[i].SetOn();
            }
            else 
            {
                indicators[i].SetOff();
            }
        }
    }
    /// <summary>
    /// Centres page p in the view: viewWidth 1000, pageWidth 800 and p 2 give -1600 + 100 = -1500.
    /// </summary>
    private float GetPageOffset(int p)
    {
        return -pageWidth * p + (viewWidth - pageWidth) / 2;
    }

    /// <summary>
    /// Raises the container's bottom edge by the indicator height to leave room for the dots, or
    /// drops it to 0 when they are hidden.
    /// </summary>
    public void EnableInidicators(bool enabled)
    {
        if (indicatorContainer != null)
        {
            pageContainer.offsetMin = new Vector2(pageContainer.offsetMin.x, enabled ? indicatorContainer.rect.height : 0f);
            indicatorContainer.gameObject.SetActive(enabled);
        }
    }
}
