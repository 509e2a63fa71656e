/// <summary>
/// Wraps a single TroopHealing value in its own object.
/// </summary>
public class PollTroopHealingPacket
{
    public TroopHealing troopHealing;
}
