/*
 * Fades a set of Graphics and ColorGradients in and out as one screen transition, using DOTween
 * sequences. Setup runs first. It picks the splash image or the gradient background, moves the
 * content, recolors the swap graphics while keeping their alpha, and records whether the splash
 * was requested. An immediate TransitionOn sets every alpha to 1 and returns null. Otherwise,
 * TransitionOn and TransitionOff snap every target to the start alpha and insert all tweens at
 * time 0, so they run in parallel. The returned sequence lasts one fade duration. TransitionOff
 * always animates, and it uses only 20% of animOutDuration when the splash was requested.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using JALMELIO.Utility;

public class TransitionOverlayController : MonoBehaviour
{
    //Configuration
    public Graphic[] graphics;

    /// <summary>
    /// Gradients fade both their top and bottom colors together.
    /// </summary>
    public ColorGradient[] gradients;

    public float animInDuration;
    public float animOutDuration;

    //Initialized state
    private bool showSplashImage;

    public Image backgroundImage;
    public GameObject backgroundGradient;
    public Vector2 offsetWithBackground;
    public Vector2 offsetWithGradient;
    public RectTransform contentTransform;

    public Color colorWithBackground;
    public Color colorWithGradient;
    public Graphic[] colorSwapGraphics;

    /// <summary>
    /// Alpha endpoints for every fade: fully transparent and fully opaque.
    /// </summary>
    private const float offAlpha = 0f;
    private const float onAlpha = 1f;

    public void Setup(bool showSplashBackground)
    {
        //Move spinner depending on whether or not it's using the background
        contentTransform.anchoredPosition = showSplashBackground ? offsetWithBackground : offsetWithGradient;

        //Assign color scheme depending on whether or not it's using the background
        Color color;
        // The splash image is used only when a sprite is assigned. Example: Setup(true) with a
        // null sprite shows the gradient and its color, but content still uses
        // offsetWithBackground and fade-out is still shortened.
        if (showSplashBackground && backgroundImage.sprite != null)
        {
            backgroundImage.gameObject.SetActive(true);
            backgroundGradient.SetActive(false);
            color = colorWithBackground;
        }
        else
        {
            // Clearing the sprite means a later Setup(true) also falls back to the gradient until
            // a sprite is assigned again.
            backgroundImage.sprite = null;
            backgroundImage.gameObject.SetActive(false);
            backgroundGradient.SetActive(true);
            color = colorWithGradient;
        }

        //Assign color
        foreach (Graphic graphic in colorSwapGraphics)
        {
            // Only RGB comes from the scheme; each graphic keeps its own alpha, because color is a
            // struct reassigned per iteration.
            color.a = graphic.color.a;

            graphic.color = color;
        }

        //Assign show splash image
        showSplashImage = showSplashBackground;
    }

    public Sequence TransitionOn(bool immediate)
    {
        // An immediate transition returns a null sequence, so callers must check for null before
        // chaining on it.
        float animDuration = 0f;
        Sequence sequence = null;
        if (immediate)
        {
            foreach (Graphic graphic in graphics)
            {
                SetGraphicAlpha(graphic, onAlpha);
            }

            foreach (ColorGradient gradient in gradients)
            {
                SetGradientAlpha(gradient, onAlpha);
            }
        }
        else
        {
            animDuration = animInDuration;

            //Build animation sequence
            sequence = DOTween.Sequence();
            foreach (Graphic graphic in graphics)
            {
                AnimateGraphicAlpha(graphic, offAlpha, onAlpha, animDuration, sequence);
            }

            foreach (ColorGradient gradient in gradients)
            {
                AnimateGradientAlpha(gradient, offAlpha, onAlpha, animDuration, sequence);
            }

            // Returned after starting, so callers can attach completion handlers or wait on it.
            sequence.Play();
        }

        return sequence;
    }

    public Sequence TransitionOff()
    {
        // Example: animOutDuration 1.0 gives a 0.2 s fade when the splash was requested, 1.0 s
        // otherwise.
        float animDuration = showSplashImage ? animOutDuration * 0.2f : animOutDuration;

        //Build animation sequence
        Sequence sequence = DOTween.Sequence();
        foreach (Graphic graphic in graphics)
        {
            AnimateGraphicAlpha(graphic, onAlpha, offAlpha, animDuration, sequence);
        }

        foreach (ColorGradient gradient in gradients)
        {
            AnimateGradientAlpha(gradient, onAlpha, offAlpha, animDuration, sequence);
        }

        sequence.Play();

        return sequence;
    }

    private void AnimateGraphicAlpha(Graphic graphic, float startAlpha, float endAlpha, float duration, Sequence sequence)
    {
        // Snapping to the start alpha first means the fade always covers the full range, whatever
        // alpha the graphic had.
        SetGraphicAlpha(graphic, startAlpha);
        // Inserting at 0 makes all tweens overlap, so the sequence lasts one duration, not the
        // sum.
        sequence.Insert(0f,
            DOTween.ToAlpha(
                () => graphic.color,
                color => graphic.color = color,
                endAlpha,
                duration));
    }

    private void SetGraphicAlpha(Graphic graphic, float targetAlpha)
    {
        Color currentGraphicColor = graphic.color;
        // Only alpha changes; the graphic's RGB is kept.
        graphic.color = new Color(currentGraphicColor.r, currentGraphicColor.g, currentGraphicColor.b, targetAlpha);
    }

    private void AnimateGradientAlpha(ColorGradient gradient, float startAlpha, float endAlpha, float duration, Sequence sequence)
    {
        SetGradientAlpha(gradient, startAlpha);
        // The tween reads only the top alpha, but each step writes both colors, so top and bottom
        // alpha stay equal.
        sequence.Insert(0f,
            DOTween.To(
                () => gradient.topColor.a,
                x => SetGradientAlpha(gradient, x),
                endAlpha,
                duration));
    }

    private void SetGradientAlpha(ColorGradient gradient, float targetAlpha)
    {
        Color topColor = gradient.topColor;
        Color bottomColor = gradient.bottomColor;
        // RGB of both colors is kept and only their alpha is replaced.
        gradient.SetGradient(
            new Color(topColor.r, topColor.g, topColor.b, targetAlpha),
            new Color(bottomColor.r, bottomColor.g, bottomColor.b, targetAlpha));
    }
}
