
/// <summary>
/// Realm character kinds; Undefined is the 0 default.
/// </summary>
public enum RealmCharacterType
{
    Undefined = 0,
    Troop = 1,
    Dragon = 2,
    Scout = 3,
    Trader = 4,
    Wizard = 5,
    Medic = 6
}
