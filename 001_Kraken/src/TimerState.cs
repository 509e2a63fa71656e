/// <summary>
/// States of a timer tracker. STATE_IDLE is the value of a tracker whose state was never checked,
/// so the first CheckState always counts as a transition.
/// </summary>
public enum TimerState
{
    STATE_IDLE = 0,
    STATE_UNSTARTED,
    STATE_INDEFINITE,
    STATE_RUNNING,
    STATE_HELPABLE,
    STATE_FREE,
    STATE_FINISHED,
    STATE_CLEANED,

    /// <summary>
    /// The finished state under the name the crafting callers use.
    /// </summary>
    COMPLETE = STATE_FINISHED
}
