/*
 * Serializable toggle settings for Unity UI elements, each pairing a target with what it shows
 * when on and when off.
 */
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public struct CanvasGroupToggleState
{
    public CanvasGroup canvasGroup;
    public bool enabledOn;
}

[System.Serializable]
public struct GradientColorToggleState
{
    public ColorGradient colorGradient;
    public Color onTopColor;
    public Color onBottomColor;
    public Color offTopColor;
    public Color offBottomColor;
}

[System.Serializable]
public struct ImageActiveToggleState
{
    public Image image;
    public bool enabledOn;
}

/// <summary>
/// Holds both a legacy Text and a TextMeshPro label reference, together with the on and off colors.
/// </summary>
[System.Serializable]
public struct TextColorToggleState
{
    public Text text;
    public TMPro.TextMeshProUGUI tmpText;
    public Color onColor;
    public Color offColor;
}
