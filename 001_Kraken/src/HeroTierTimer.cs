/// <summary>
/// Tier timer holding start and completion times, a help flag, a hero type and an expected value.
/// </summary>
public class HeroTierTimer {
    public int startDate;
    public int completionDate;
    public bool helpRequested;
    public int heroType;
    public int expectedValue;
}
