/// <summary>
/// A troop's type; with its formation it picks the troop's attribute target
/// (AttributeTarget.TROOP_TYPE{type}_FORMATION{formation}).
/// </summary>
public enum TroopType
{
    TYPE1 = 1,
    TYPE2 = 2
}
