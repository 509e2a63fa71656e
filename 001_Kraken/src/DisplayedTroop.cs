/// <summary>
/// Holds the troop fields that troop setup reads: id, level and stats name.
/// </summary>
public class DisplayedTroop {
    public int troopId;
    public int level;
    public TroopStats stats;
    public ulong amount;
}
