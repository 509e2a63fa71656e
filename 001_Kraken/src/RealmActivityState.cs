/// <summary>
/// The server's state of a realm activity (the activity's state field).
/// </summary>
public enum RealmActivityState
{
    SCHEDULED = 1,
    ENDED = 2
}
