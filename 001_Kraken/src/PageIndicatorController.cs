/*
 * Shows one dot per page in a horizontally scrolling strip and highlights the current page. When
 * the dots are wider than the mask, it also scrolls the strip and shrinks dots near the edges of
 * the visible window. Setting pageCount clones or destroys dots from the template to match.
 * Setting page or pageCount both end in UpdateIndicators, which restyles every dot and tweens the
 * ScrollRect position and dot scales with DOTween.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using DG.Tweening;

[RequireComponent(typeof(RectMask2D))]
public class PageIndicatorController : MonoBehaviour
{
    public ScrollRect scrollRect;
    public RectTransform maskTransform;
    public RectTransform indicatorContainer;
    public PaginationIndicatorController indicator;

    /// <summary>
    /// Live clones of the template in page order, so index i is the dot for page i.
    /// </summary>
    private readonly List<PaginationIndicatorController> indicators = new List<PaginationIndicatorController>();

    private int _page;
    /// <summary>
    /// Number of dot positions kept between the active dot and the edge of the visible window
    /// before the strip scrolls.
    /// </summary>
    public int activeDotPadding = 2;

    public int page
    {
        get => _page;
        set
        {
            _page = value;
            UpdateIndicators();
        }
    }

    private int _pageCount;
    public int pageCount
    {
        get => _pageCount;
        set
        {
            _pageCount = value;
            UpdatePageCount();
        }
    }

    void Awake()
    {
        // The template stays hidden; clones are activated as they are made.
        indicator.gameObject.SetActive(false);
    }

    private void UpdatePageCount()
    {
        // Shrinking destroys the extra clones and drops them from the list; a higher or equal
        // count adds clones until there is one per page.
        if (pageCount < indicators.Count)
        {
            for(int i = pageCount; i < indicators.Count; i++) 
            {
                Destroy(indicators[i].gameObject);
            }
            indicators.RemoveRange(pageCount, indicators.Count - pageCount);
        }
        else 
        {
            for(int _p = indicators.Count; _p < pageCount; _p++ )
            {
                PaginationIndicatorController pageIndicator = Instantiate<PaginationIndicatorController>(indicator, indicatorContainer.transform, false);
                pageIndicator.gameObject.SetActive(true);
                indicators.Add(pageIndicator);
            }
        }

        UpdateIndicators();
    }

    private void UpdateIndicators()
    {
        for(int i = 0; i < indicators.Count; i++)
        {
            if (i == page)
            {
                indicators[i].SetOn(true);
            }
            else
            {
                indicators[i].SetOff();
            }
        }

        if (scrollRect != null && maskTransform != null)
        {
            bool willMove = indicatorContainer.rect.width > maskTransform.rect.width;
            float position = 0f;
            int visibleDotCount = 0;
            int firstDotIndex = 0;
            if (pageCount > 0)
            {
                if (indicatorContainer.rect.width > 0f)
                {
                    // Worked example: a container 200 wide with 10 pages gives dots 20 wide, and a
                    // 120-wide mask shows 6 of them. With page 7 and padding 2, firstDotIndex is 7
                    // - 4 = 3 and position is 3 / (10 - 6) = 0.75.
                    float dotWidth = indicatorContainer.rect.width / pageCount;
                    visibleDotCount = Mathf.RoundToInt(maskTransform.rect.width / dotWidth);
                    if (pageCount > visibleDotCount)
                    {
                        firstDotIndex = page - (visibleDotCount - activeDotPadding);
                        position = Mathf.Clamp((float)firstDotIndex / (float)(pageCount - visibleDotCount), 0, 1);
                    }
                }
            }
            // Stops any running scroll tween, so rapid page changes don't leave competing tweens.
            scrollRect.DOKill();

            int count = indicators.Count;

            if (willMove)
            {
                scrollRect.DOHorizontalNormalizedPos(position, 0.2f);

                for(int i = 0; i < count; i++)
                {
                    if (i == page)
                    {
                        // The active dot is skipped because SetOn has already reset its scale.
                        continue;
                    }
                    
                    PaginationIndicatorController indicator = indicators[i];
                    float scaleValue = 1f;

                    // Dots after the active page shrink when more than activeDotPadding dots
                    // follow it; in the example, dots 8 and 9 get scales 0.5 and 0.
                    int scalingDownFirstIndex = Mathf.Max(page, visibleDotCount - activeDotPadding);

                    if (pageCount - scalingDownFirstIndex > activeDotPadding)
                    {
                        if (i > scalingDownFirstIndex)
                        {
                            scaleValue = Mathf.Clamp(1.5f - (float)(i - scalingDownFirstIndex + 1) / (float)activeDotPadding, 0f, 1f);
                        }
                    }
                    // Dots at the left edge of the window grow back over activeDotPadding steps;
                    // with firstDotIndex 3, dots 3 and 4 get scales 0.5 and 1.
                    int scalingUpLastIndex = Mathf.Min(firstDotIndex, pageCount - visibleDotCount);
                    if (scalingUpLastIndex > 0)
                    {
                        if (i >= scalingUpLastIndex && i < scalingUpLastIndex + activeDotPadding)
                        {
                            scaleValue = Mathf.Clamp(.5f + (float)(i - scalingUpLastIndex) / (float)activeDotPadding, 0f, 1f);
                        }
                    }
                    indicator.transform.DOKill();
                    indicator.transform.DOScale(new Vector3(scaleValue, scaleValue, 1), 0.2f);
                }
            }
            else
            {
                // When all dots fit, the strip is set directly and every dot returns to full scale
                // without animation.
                scrollRect.normalizedPosition = new Vector2(position, scrollRect.normalizedPosition.x);

                for(int i = 0; i < count; i++)
                {
                    PaginationIndicatorController indicator = indicators[i];
                    indicator.transform.DOKill();
                    indicator.transform.localScale = Vector3.one;
                }
            }

        }
    }
}
