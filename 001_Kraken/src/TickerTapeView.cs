/*
 * Turns a ScrollRect into a ticker that scrolls its content horizontally in a seamless loop when
 * the content is wider than the viewport. ReloadContent clones contentView into content. While
 * animating, the clone is shown and content widens to hold both copies. A linear tween then moves
 * the normalized position to where the clone lines up with the original, so restarting looks
 * continuous. Dragging kills the tween and releasing resumes it from the current position.
 * ReloadContent must run before animation can start, since StartAnimation uses the clone.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(HorizontalLayoutGroup))]
public class TickerTapeView : ScrollRect {

    [Header("TickerTapeView")]
    public RectTransform contentView;

    public float animationSpeed = 50;

    private HorizontalLayoutGroup layoutGroup;

    private RectTransform duplicateContentView;

    private bool animating;

    public float contentWidth
    {
        get { return contentView.sizeDelta.x; }
        set
        {
            contentView.sizeDelta = new Vector2(value, contentView.sizeDelta.y);

            if (duplicateContentView != null)
            {
                duplicateContentView.sizeDelta = contentView.sizeDelta;
            }

            UpdateContent();
        }
    }

    private void Enable()
    {
        StartAnimation();
    }

    private void Disable()
    {
        StopAnimation();
    }

    protected override void Awake()
    {
        base.Awake();

        // The padding and spacing of this layout group feed the width calculations below.
        layoutGroup = content.GetComponent<HorizontalLayoutGroup>();
        if (layoutGroup == null)
        {
            layoutGroup = content.gameObject.AddComponent<HorizontalLayoutGroup>();
        }
    }

    public void ReloadContent()
    {
        StopAnimation();

        if (duplicateContentView != null)
        {
            Destroy(duplicateContentView.gameObject);
        }

        duplicateContentView = Instantiate(contentView, content, false);
        duplicateContentView.gameObject.SetActive(false);

        UpdateContent();
        StartAnimation();
    }

    private void UpdateContent()
    {
        // Example with contentWidth 300, padding 10 on each side and spacing 20: idle gives
        // 300+20+20=340, and animating gives 600+20=620.
        if (animating)
        {
            content.sizeDelta = new Vector2(contentWidth * 2 + layoutGroup.padding.horizontal, content.sizeDelta.y);
        } else
        {
            content.sizeDelta = new Vector2(contentWidth + layoutGroup.padding.horizontal + layoutGroup.spacing, content.sizeDelta.y);
        }
    }

    private void StartAnimation()
    {
        if (!animating)
        {
            // Animation starts only when content overflows the viewport's width.
            if (content.sizeDelta.x > ((RectTransform)transform).rect.width)
            {
                animating = true;

                duplicateContentView.gameObject.SetActive(true);
                UpdateContent();

                Animate();
            }
        }
    }

    private void Animate()
    {
        // Example: content 620 and viewport 200 give a range of 420, and end = 320/420 ≈ 0.762,
        // the point where the clone reaches the viewport's left edge.
        float contentSize = content.sizeDelta.x - ((RectTransform)transform).rect.width;
        float end = (contentWidth + layoutGroup.spacing) / contentSize;

        if (horizontalNormalizedPosition > end)
        {
            // A position past end, for example after a drag, wraps back by end, since both copies
            // look identical.
            horizontalNormalizedPosition -= end;
        }

        // Duration is the remaining pixels divided by speed: from 0, 0.762*420/50 = 320/50 = 6.4
        // seconds.
        float duration = (end - horizontalNormalizedPosition) * contentSize / animationSpeed;

        if (horizontalNormalizedPosition > 0)
        {
            // A partial run goes to end once and then calls Animate again to wrap. A run from 0
            // loops forever, jumping back to 0 at end.
            this.DOHorizontalNormalizedPos(end, duration).SetEase(Ease.Linear).OnComplete(() => Animate());
        } else
        {
            this.DOHorizontalNormalizedPos(end, duration).SetEase(Ease.Linear).SetLoops(-1);
        }
    }

    private void StopAnimation()
    {
        if (animating)
        {
            animating = false;
            // This kills tweens targeting this view without completing them, so the position stays
            // where it was.
            DOTween.Kill(this, false);

            duplicateContentView.gameObject.SetActive(false);
            UpdateContent();
        }
    }

    public override void OnBeginDrag(UnityEngine.EventSystems.PointerEventData data)
    {
        base.OnBeginDrag(data);

        if (animating)
        {
            // animating stays true, so OnEndDrag knows to resume the scrolling.
            DOTween.Kill(this, false);
        }
    }

    public override void OnEndDrag(UnityEngine.EventSystems.PointerEventData data)
    {
        base.OnEndDrag(data);

        if (animating)
        {
            Animate();
        }
    }
}
