/// <summary>
/// Timer states read as the position of now against a segment timer's time bounds: a segment timer
/// stays unstarted until its start time is reached.
/// </summary>
public static class TimeBoundsState
{
    public const TimerState BEFORE_BOUNDS = TimerState.STATE_UNSTARTED;
}
