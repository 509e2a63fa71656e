using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a tracker's remaining time on a UI Text (on this object unless set).
/// </summary>
public class TextTimerDriver : BaseTextTimerDriver
{
    public Text textView;
    private TMP_FontAsset unusedTmpFont;

    protected override void OnAwake()
    {
        if (textView == null)
        {
            textView = GetComponent<Text>();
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

    public override Font font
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

    /// <summary>
    /// A UI Text draws with its font; a TextMeshPro font set by a style is kept for reading only.
    /// </summary>
    public override TMP_FontAsset tmpFont
    {
        get { return unusedTmpFont; }
        set { unusedTmpFont = value; }
    }

    public override Material material
    {
        get { return textView.material; }
        set { textView.material = value; }
    }
}
