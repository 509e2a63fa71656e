/// <summary>
/// Keys of ResourceStore.userEnergy the city reads by name: the energy that troop healing spends.
/// </summary>
public static class ResourceElement
{
    public const int ENERGY = (int)EnergyType.TROOP_HEAL;
}
