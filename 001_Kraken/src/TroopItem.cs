/// <summary>
/// Row item holding a troop id, its level and an unsigned amount.
/// </summary>
public class TroopItem: TroopRowItem
{
    public int troopId;
    public int level;
    public ulong amount;

    public TroopItem (int troopId, int level, ulong amount)
    {
        this.troopId = troopId;
        this.level = level;
        this.amount = amount;
    }
}
