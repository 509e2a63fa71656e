/// <summary>
/// Hero row item. One constructor sets only the level and customization seed; the other sets type,
/// tier, rank and level and leaves the seed zero.
/// </summary>
public class HeroItem: TroopRowItem
{
    public int heroType;
    public int heroTier;
    public int heroRank;
    public int level;
    public int customizationSeed;

    public HeroItem (int level, int customizationSeed)
    {
        this.level = level;
        this.customizationSeed = customizationSeed;
    }

    public HeroItem (int heroType, int heroTier, int heroRank, int level)
    {
        this.heroType = heroType;
        this.heroTier = heroTier;
        this.heroRank = heroRank;
        this.level = level;
    }
}
