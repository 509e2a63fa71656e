/// <summary>
/// What became of troops in a combat.
/// </summary>
public enum TroopState
{
    SURVIVED,
    INJURED,
    KILLED,
    GARRISONED
}
