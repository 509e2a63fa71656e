/*
 * A ScrollRect that can bring a chosen child into view, either at once or through an iTween
 * animation. It also turns each scroll axis and its scrollbar on only when the content is larger
 * than the viewport on that axis. Awake stores the axes enabled in the inspector, and these set
 * the upper limit for UpdateScrollability.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace JALMELIO.UI
{
    public class ExtendedScrollRect : ScrollRect
    {
        private bool canScrollVertical;
        private bool canScrollHorizontal;

        private new void Awake()
        {
            base.Awake();

            canScrollVertical = vertical;
            canScrollHorizontal = horizontal;
        }

        public void ScrollTo(RectTransform target, Vector2 focus, bool immediate)
        {
            if (target != null)
            {
                if (!immediate)
                {
                    StartCoroutine(SnapToCoroutine(target, focus));
                }
                else
                {
                    UpdateNormalizedPosition(GetNormalizedContentPosition(target, focus));
                }
            }
        }

        public void ScrollTo(RectTransform target, Vector2 focus)
        {
            ScrollTo(target, focus, false);
        }

        public void ScrollTo(RectTransform target)
        {
            ScrollTo(target, new Vector2(0.5f, 0.5f));
        }

        private Vector2 GetNormalizedContentPosition(RectTransform target, Vector2 focus)
        {
            // The point inside the target at the focus fractions; e.g. focus (0.5, 0.5) is its
            // center.
            Vector2 targetCenter = target.rect.position + new Vector2(target.rect.size.x * focus.x, target.rect.size.y * focus.y);

            Vector2 targetPosition = (Vector2)content.InverseTransformPoint(target.transform.TransformPoint(targetCenter)) + new Vector2(content.rect.width * content.pivot.x, content.rect.height * (1 - content.pivot.y));
            Vector2 contentPosition = targetPosition - new Vector2(viewport.rect.size.x * focus.x, -viewport.rect.size.y * (1 - focus.y));

            Vector2 viewportDifference = content.rect.size - viewport.rect.size;

            // A normalized y of 1 is the top. E.g. take a top-pivoted content 1000 high in a
            // viewport 200 high, with the focus point 500 below the top and focus y 0.5. Then
            // contentPosition.y is -500 + 100 = -400, and 1 + (-400 / 800) gives 0.5.
            return new Vector2(viewportDifference.x > 0 ? Mathf.Clamp01(contentPosition.x / viewportDifference.x) : 0, viewportDifference.y > 0 ? Mathf.Clamp01(1 + (contentPosition.y / viewportDifference.y)) : 1);
        }

        private IEnumerator SnapToCoroutine(RectTransform target, Vector2 focus)
        {
            // Waits for the end of the frame so that layout is settled before the target is
            // measured.
            yield return new WaitForEndOfFrame();
            Vector2 normalizedContentPosition = GetNormalizedContentPosition(target, focus);
            // The tween is named so that OnScroll can stop it. iTween calls
            // UpdateNormalizedPosition by name on each update, so that method must keep this name.
            iTween.ValueTo(gameObject, iTween.Hash("name", "scrollTween", "from", normalizedPosition, "to", normalizedContentPosition, "speed", 4.0f, "onupdate", "UpdateNormalizedPosition", "easetype", iTween.EaseType.easeOutQuint));
        }

        public void UpdateNormalizedPosition(Vector2 newPosition)
        {
            normalizedPosition = newPosition;
        }

        public override void OnScroll(PointerEventData data)
        {
            iTween.StopByName("scrollTween");
            base.OnScroll(data);
        }

        public void UpdateScrollability()
        {
            StartCoroutine(UpdateScrollabilityCoroutine());
        }

        private IEnumerator UpdateScrollabilityCoroutine()
        {
            // An axis stays enabled only if it was enabled at Awake and the content overflows on
            // it.
            yield return new WaitForEndOfFrame();

            bool scrollingVertical = canScrollVertical && content.rect.height > viewport.rect.height;
            bool scrollingHorizontal = canScrollHorizontal && content.rect.width > viewport.rect.width;

            //If its scrolling, let it happen, if not, reset it to the top left
            if (!scrollingVertical && !scrollingHorizontal)
            {
                normalizedPosition = new Vector2(0, 1);
            }
            vertical = scrollingVertical;
            horizontal = scrollingHorizontal;

            if (verticalScrollbar != null)
            {
                verticalScrollbar.gameObject.SetActive(scrollingVertical);
            }
            if (horizontalScrollbar != null)
            {
                horizontalScrollbar.gameObject.SetActive(scrollingHorizontal);
            }
        }
    }
}
