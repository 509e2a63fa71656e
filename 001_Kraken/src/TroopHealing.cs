/// <summary>
/// Healing job whose ToString gives amount plus troop name. A null or unknown troopId falls back to
/// "troops", or "troop" when amount is exactly 1.
/// </summary>
public class TroopHealing {
    public int? troopId;
    public ulong amount;
    public int startDate;
    public int completionDate;

    public override string ToString() {
        Troop troop;
        string name;
        if(troopId != null && Singleton<TechTreeStore>.Instance.techTree.troops.TryGetValue(troopId.Value, out troop))
            name = troop.name;
        else
            name = (amount != 1) ? new LocalizedString("troops") : new LocalizedString("troop");

        return string.Format(new LocalizedString("{0} {1}"), amount, name);
    }
}
