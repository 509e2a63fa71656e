/// <summary>
/// Training job whose ToString gives amount and the tech-tree troop name. If the name is missing it
/// falls back to "troop" for amount 1 and "troops" otherwise, including 0.
/// </summary>
public class TroopTraining {
    public int troopId;
    public int amount;
    public int startDate;
    public int completionDate;

    public override string ToString() {
        Troop troop;
        string name;
        if (Singleton<TechTreeStore>.Instance.techTree.troops.TryGetValue(troopId, out troop))
            name = troop.name;
        else
            name = (amount != 1) ? new LocalizedString("troops") : new LocalizedString("troop");

        return string.Format(new LocalizedString("{0} {1}"), amount, name);
    }
}
