/*
 * Offsets a button's content, swaps its two-color gradient and fades its content group while
 * pressed, then restores all three on release. Start records the resting position, so Press and
 * Release are meant to run after it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonContentController : UIBehaviour
{
    [Header("Button Tint")]
    public ColorGradient colorGradient;
    public Color32[] normalColor;
    public Color32[] pressedColor;

    [Header("Content Offset")]
    public CanvasGroup contentGroup;

    [Range(0f, 1f)]
    public float pressFade;

    public Transform contentTransform;
    public Vector3 pressOffset;
    private Vector3 localOffset;

    protected override void Start()
    {
        base.Start();
        // Captured once as the resting position, and both Press and Release compute from it, so
        // repeated presses never add the offset twice.
        localOffset = contentTransform.localPosition;
    }

    public void Press()
    {
        contentTransform.localPosition = localOffset + pressOffset;
        // Needs at least two colors, index 0 for the top and 1 for the bottom; a shorter array
        // leaves the gradient as it is.
        if (pressedColor.Length > 1 && colorGradient != null)
        {
            colorGradient.topColor = pressedColor[0];
            colorGradient.bottomColor = pressedColor[1];
        }
        if (contentGroup != null)
        {
            contentGroup.alpha = pressFade;
        }
    }

    public void Release()
    {
        contentTransform.localPosition = localOffset;
        if (normalColor.Length > 1 && colorGradient != null)
        {
            colorGradient.topColor = normalColor[0];
            colorGradient.bottomColor = normalColor[1];
        }
        if (contentGroup != null)
        {
            contentGroup.alpha = 1f;
        }
    }
}
