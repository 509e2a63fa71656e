/// <summary>
/// Realm character animator states; UNDEFINED is the 0 default.
/// </summary>
public enum RealmCharacterAnimatorStateType : int
{
    UNDEFINED = 0,
    IDLE = 1,
    MOVE = 2,
    CELEBRATE = 3,
    ATTACK = 4,
    DEATH = 5
}
