/// <summary>
/// Dragon animator states in the city; UNDEFINED is the 0 default.
/// </summary>
public enum CityDragonAnimatorStateType : int
{
    UNDEFINED = 0,
    FLY = 1,
    GLIDE = 2,
    FIGHT = 3,
    BREATH = 4
}
