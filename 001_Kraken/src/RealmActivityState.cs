/// <summary>
/// The server's state of a realm activity (the activity's state field), by what it means for the
/// activity: a scheduled reinforcement still takes marches (ActivityState.ALLOW_JOIN); an ended
/// one's object is gone (ActivityState.ACTIVITY_OBJECT_ENDED).
/// </summary>
public enum RealmActivityState
{
    SCHEDULED = (int)ActivityState.ALLOW_JOIN,
    ENDED = (int)ActivityState.ACTIVITY_OBJECT_ENDED
}
