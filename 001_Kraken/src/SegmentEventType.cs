/// <summary>
/// Segment event kinds; the numbers skip 3–4 and 7–8.
/// </summary>
public enum SegmentEventType
{
    SITE_ENTRY = 1,
    SITE_LEAVE = 2,
    MARCH_ENTRY = 5,
    MARCH_DELETION = 6,
    ACTIVITY_UPDATE = 9,
    ACTIVITY_END = 10
}
