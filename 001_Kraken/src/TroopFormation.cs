/// <summary>
/// A troop's formation; with its type it picks the troop's attribute target
/// (AttributeTarget.TROOP_TYPE{type}_FORMATION{formation}).
/// </summary>
public enum TroopFormation
{
    FORMATION1 = 1,
    FORMATION2 = 2,
    FORMATION3 = 3
}
