/// <summary>
/// Building states, numbered from NOTOWNED at 1 to UNDERCONSTRUCTION at 3.
/// </summary>
public enum BuildingState
{
    NOTOWNED = 1,
    OWNED = 2,
    UNDERCONSTRUCTION = 3,
}
