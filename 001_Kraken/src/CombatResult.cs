/// <summary>
/// Combat outcomes: NONE is 0, and the rest are PVE and PVP cases.
/// </summary>
public enum CombatResult
{
    NONE = 0,
    NORMAL = 1,
    PVE_KILL = 2,
    PVE_INVALID = 3,
    PVP_SHIELD = 4,
    PVP_TELEPORT = 5,
    PVP_INVALID = 6,
    PVP_WITHDRAW = 7,
    PVE_WITHDRAW = 8
}
