// Stand-in for DOTween (Demigiant): the UI module's shortcut tweens (rect transforms, canvas groups, graphics, layout, scroll, slider).
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return Vector2Tween(target, () => target.anchoredPosition, x => target.anchoredPosition = x, endValue, duration, AxisConstraint.None, snapping);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return Vector2Tween(target, () => target.anchoredPosition, x => target.anchoredPosition = x, new Vector2(endValue, 0), duration, AxisConstraint.X, snapping);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return Vector2Tween(target, () => target.anchoredPosition, x => target.anchoredPosition = x, new Vector2(0, endValue), duration, AxisConstraint.Y, snapping);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return Vector2Tween(target, () => target.sizeDelta, x => target.sizeDelta = x, endValue, duration, AxisConstraint.None, snapping);
        }

        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration)
        {
            TweenerCore<float, float, FloatOptions> t = DOTween.To(() => target.alpha, x => target.alpha = x, endValue, duration);
            t.target = target;
            return t;
        }

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration)
        {
            TweenerCore<Color, Color, ColorOptions> t = DOTween.ToAlpha(() => target.color, x => target.color = x, endValue, duration);
            t.target = target;
            return t;
        }

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration)
        {
            TweenerCore<Color, Color, ColorOptions> t = DOTween.To(() => target.color, x => target.color = x, endValue, duration);
            t.target = target;
            return t;
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOMinSize(this LayoutElement target, Vector2 endValue, float duration, bool snapping = false)
        {
            return Vector2Tween(target, () => new Vector2(target.minWidth, target.minHeight), x =>
            {
                target.minWidth = x.x;
                target.minHeight = x.y;
            }, endValue, duration, AxisConstraint.None, snapping);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOPreferredSize(this LayoutElement target, Vector2 endValue, float duration, bool snapping = false)
        {
            return Vector2Tween(target, () => new Vector2(target.preferredWidth, target.preferredHeight), x =>
            {
                target.preferredWidth = x.x;
                target.preferredHeight = x.y;
            }, endValue, duration, AxisConstraint.None, snapping);
        }

        public static Tweener DOHorizontalNormalizedPos(this ScrollRect target, float endValue, float duration, bool snapping = false)
        {
            TweenerCore<float, float, FloatOptions> t = DOTween.To(() => target.horizontalNormalizedPosition, x => target.horizontalNormalizedPosition = x, endValue, duration);
            t.target = target;
            t.plugOptions.snapping = snapping;
            return t;
        }

        public static TweenerCore<float, float, FloatOptions> DOValue(this Slider target, float endValue, float duration, bool snapping = false)
        {
            TweenerCore<float, float, FloatOptions> t = DOTween.To(() => target.value, x => target.value = x, endValue, duration);
            t.target = target;
            t.plugOptions.snapping = snapping;
            return t;
        }

        private static TweenerCore<Vector2, Vector2, VectorOptions> Vector2Tween(object target, DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration, AxisConstraint axis, bool snapping)
        {
            TweenerCore<Vector2, Vector2, VectorOptions> t = new TweenerCore<Vector2, Vector2, VectorOptions>(getter, setter, endValue, duration, new Vector2Plugin());
            t.target = target;
            t.plugOptions.axisConstraint = axis;
            t.plugOptions.snapping = snapping;
            return t;
        }
    }
}
