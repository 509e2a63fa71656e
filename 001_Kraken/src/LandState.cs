/// <summary>
/// Land states spaced by hundreds, from LOCKED at 100 to BUILT at 600.
/// </summary>
public enum LandState
{
    LOCKED = 100,
    PVE = 200,
    UNEXPLORED = 300,
    COLLECTABLE = 400,
    UNBUILT = 500,
    BUILT = 600,
}
