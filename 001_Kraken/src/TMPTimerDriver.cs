using TMPro;
using UnityEngine;

/// <summary>
/// Shows a tracker's remaining time on a TextMeshPro text (on this object unless set).
/// </summary>
public class TMPTimerDriver : BaseTextTimerDriver
{
    public TMP_Text textView;
    private Font legacyFont;

    protected override void OnAwake()
    {
        if (textView == null)
        {
            textView = GetComponent<TMP_Text>();
        }
        base.OnAwake();
    }

    public override string text
    {
        get { return textView.text; }
        set { textView.text = value; }
    }

    public override Color color
    {
        get { return textView.color; }
        set { textView.color = value; }
    }

    /// <summary>
    /// TextMeshPro draws with tmpFont; a legacy font set by a style is kept for reading only.
    /// </summary>
    public override Font font
    {
        get { return legacyFont; }
        set { legacyFont = value; }
    }

    public override TMP_FontAsset tmpFont
    {
        get { return textView.font; }
        set
        {
            if (value != null)
            {
                textView.font = value;
            }
        }
    }

    public override Material material
    {
        get { return textView.fontSharedMaterial; }
        set
        {
            if (value != null)
            {
                textView.fontSharedMaterial = value;
            }
        }
    }
}
