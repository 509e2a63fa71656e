/// <summary>
/// Energy kinds: PVE is 1 and TROOP_HEAL is 2.
/// </summary>
public enum EnergyType
{
    PVE = 1,
    TROOP_HEAL = 2
}
