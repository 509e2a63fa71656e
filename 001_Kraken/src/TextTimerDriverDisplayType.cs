/// <summary>
/// How a text timer driver writes the remaining time: "1h 5m 3s", "01:05:03" or "1h 5m".
/// </summary>
public enum TextTimerDriverDisplayType
{
    DISPLAY_TIME,
    DISPLAY_TIME_PADDED,
    DISPLAY_TIME_ABBREVIATED
}
