/// <summary>
/// Task row states from UNSTARTED at 0 to FINISHED at 6.
/// </summary>
public enum TaskListItemState
{
    UNSTARTED = 0,
    ONGOING = 1,
    ONGOING_LEADERBOARD = 2,
    COLLECTABLE = 3,
    LOCKED = 4,
    LOCKED_JOIN_CLAN = 5,
    FINISHED = 6
}
