using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;



/// <summary>
/// A controller used to animate the fading in and out of the HUD and darken the background.
/// </summary>
public class FadeController : MonoBehaviour
{
    /// <summary>
    /// The image to fade in and out.
    /// </summary>
    public Image                image;
    /// <summary>
    /// The canvas group backing the HUD as a whole to fade out.
    /// </summary>
    public CanvasGroup   canvasGroup;
    /// <summary>
    /// The color to fade to.
    /// </summary>
    private Color               fadeColor;
    private Color               clearColor;
    /// <summary>
    /// The duration of the fade.
    /// </summary>
    public float                duration = 0.5f;


    /// <summary>
    /// Storing the fadeColor as the initial color of the image, based on how it's configured in editor.
    /// </summary>
    private void Awake() {

        // Store the fade color and the same color with zero alpha.
        fadeColor = image.color;
        // The clear color keeps the editor RGB with zero alpha, so a fade out only changes
        // transparency.
        clearColor = fadeColor;
        clearColor.a = 0;
    }

    /// <summary>
    /// In animated mode, fade in from 0 to fadeColor alpha.
    /// Not animated, just set fadeColor as the color of the image
    /// </summary>
    /// <param name="animated">Whether we fade with animation or not.</param>
    public void FadeIn(bool animated)
    {
        // Catch clicks while the background is shown.
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;
        // Killing running tweens first stops an earlier fade from overriding this one when fades
        // are triggered back to back.
        image.DOKill();

        if (animated) {
            // Only alpha is tweened, from whatever the image currently shows, so an interrupted
            // fade continues from its midpoint.
            image.DOFade(fadeColor.a, duration).SetEase(Ease.InOutSine);
        } 
        else {
            image.color = fadeColor;
        }
    }

    /// <summary>
    /// In animated mode, fade out from fadeColor to 0 alpha.
    /// Not animated, just set nothing (clear) as the color of the image.
    /// </summary>
    /// <param name="animated">Whether we fade with animation or not.</param>
    public void FadeOut(bool animated)
    {
        // Let clicks pass through again, we're fading out.
        canvasGroup.interactable = false;
        // Input is released at the start of the fade out, so clicks pass through while the image
        // is still visible.
        canvasGroup.blocksRaycasts = false;
        image.DOKill();

        if (animated) {
            image.DOFade(0, duration).SetEase(Ease.InOutSine);
        }
        else {
            image.color = clearColor;
        }
    }
}
