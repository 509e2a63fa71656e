/// <summary>
/// Quest progress: IDLE is 0, IN_PROGRESS 1 and FINISHED 2.
/// </summary>
public enum QuestStatus
{
    IDLE = 0,
    IN_PROGRESS = 1,
    FINISHED = 2
}
