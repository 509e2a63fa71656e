/// <summary>
/// Side in combat: NONE is 0, then ATTACKER and DEFENDER.
/// </summary>
public enum CombatSide
{
    NONE = 0,
    ATTACKER = 1,
    DEFENDER = 2
}
