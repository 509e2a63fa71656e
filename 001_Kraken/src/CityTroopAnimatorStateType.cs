/// <summary>
/// Troop animator states in the city; UNDEFINED is the 0 default.
/// </summary>
public enum CityTroopAnimatorStateType : int
{
    UNDEFINED = 0,
    IDLE = 1,
    FIGHTING = 2,
    MOVING = 3,
    VICTORY = 4,
    DEATH = 5
}
