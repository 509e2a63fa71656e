/*
 * Styles one heading row for prerequisite lists. With an overallMet value it uses the special
 * font, size and height, and the met or unmet colour; without one it uses the base style. Both
 * branches give the layout element the same minimum and preferred height, so the row keeps a fixed
 * height.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PrerequisiteTextDisplay : MonoBehaviour
{
    public TextMeshProUGUI textView;
    public LayoutElement layoutElement;

    [Space]
    public Color baseColor;
    public Color metColor;
    public Color unmetColor;

    [Space]
    public TMP_FontAsset baseFont;
    public float baseFontSize;

    public TMP_FontAsset specialFont;
    public float specialFontSize;

    [Space]
    public float baseHeight = 30;
    public float specialHeight = 47;

    public void Setup (string content, bool? overallMet = null) {
        textView.text = content;
        textView.fontStyle = FontStyles.Normal;
        float height;
        // PrerequisiteDisplayRoot passes a value only for its top title, so only that title gets
        // the special style.
        if (overallMet.HasValue) {
            textView.color = overallMet.Value ? metColor : unmetColor;
            textView.font = specialFont;
            // Font sizes are cast to int, so a size of 24.7 becomes 24.
            textView.fontSize = (int)specialFontSize;
            height = layoutElement.minHeight = layoutElement.preferredHeight = specialHeight;
        }
        else {
            textView.color = baseColor;
            textView.font = baseFont;
            textView.fontSize = (int)baseFontSize;
            height = layoutElement.minHeight = layoutElement.preferredHeight = baseHeight;
        }
    }
}
