using TMPro;

/// <summary>
/// A countdown written to a TextMeshPro text.
/// </summary>
public class TimerTMPController : BaseTimerTextController
{
    public TMP_Text textView;

    protected override void SetText(string text)
    {
        textView.text = text;
    }
}
