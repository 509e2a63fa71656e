/// <summary>
/// Holds the hero fields that dragon setup reads to choose assets and a name.
/// </summary>
public class DisplayedHero {
    public int heroType;
    public int heroRank;
    public int heroTier;
    public int level;
    public HeroRank stats;
}
