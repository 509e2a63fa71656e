/*
 * Holds DOTween extension methods for small UI feedback: a shrinking tap pulse, a scale pop when a
 * label's text or an image's sprite changes, and canvas-group fades. Each helper completes or
 * kills the tweens already on its target before starting a new one. That way, rapid repeated calls
 * start from a settled state instead of stacking.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Kraken.AnimationExtentions
{
    public static class AnimationExtension
    {
        public static void AnimateTap(this Transform transform)
        {
            // DOKill(true) completes running tweens before killing them, so the scale is settled
            // before the negative punch shrinks it first.
            transform.DOKill(true);
            Pop(transform, -0.15f);
        }

        public static void AnimateTextPop(this TextMeshProUGUI label, string text, float amount = 0.15f)
        {
            Transform transform = label.transform;

            transform.DOComplete();

            label.SetText(text);

            Pop(transform, amount);
        }

        public static void AnimateSpritePop(this Image image, Sprite sprite, bool animateNoChange = false)
        {
            Transform transform = image.transform;

            transform.DOComplete();

            // An unchanged sprite skips the pop unless animateNoChange is set; earlier tweens are
            // still completed first.
            if (!animateNoChange && sprite == image.sprite)
                return;

            image.sprite = sprite;

            Pop(transform, 0.25f);
        }

        private static void Pop(Transform transform, float amount)
        {
            // Punch lasts 0.25 s with vibrato 2 and elasticity 0.2; a negative amount shrinks
            // before it springs back.
            transform.DOPunchScale(
                new Vector3(amount, amount, 1), 
                0.25f, 2, 0.2f);
        }

        public static void AnimateFade(this CanvasGroup canvasGroup, float alpha)
        {
            // Completing first makes a new fade start from the previous target alpha; every fade
            // takes 0.15 s.
            canvasGroup.DOComplete();
            canvasGroup.DOFade(alpha, 0.15f);
        }

        public static void AnimateFadeIn(this CanvasGroup canvasGroup)
        {
            canvasGroup.AnimateFade(1);
        }

        public static void AnimateFadeOut(this CanvasGroup canvasGroup)
        {
            canvasGroup.AnimateFade(0);
        }
    }
}
