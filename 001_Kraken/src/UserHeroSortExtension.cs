/*
 * Orders heroes for each UserHero.Sort mode through an extension Compare on the enum. Each mode
 * falls back to finer keys on a tie and ends with level, then hero type, so heroes equal on every
 * key compare as 0.
 */
using System;

public static class UserHeroSortExtension
{
    public static int Compare(this UserHero.Sort sort, UserHero first, UserHero second)
    {
        switch (sort)
        {
            case UserHero.Sort.DEFAULT:
                return CompareByDefault(first, second);
            case UserHero.Sort.HERO_TYPE:
                return CompareByHeroType(first, second);
            case UserHero.Sort.HERO_TIER:
                return CompareByHeroTier(first, second);
            case UserHero.Sort.HERO_LEVEL:
                return CompareByHeroLevel(first, second);
            // Any Sort value not listed uses the default order.
            default:
                return CompareByDefault(first, second);
        }
    }

    private static int CompareByDefault(UserHero first, UserHero second)
    {
        // bool.CompareTo puts false before true. In an ascending sort, heroes that can hatch, then
        // hatched heroes, then those able to tier up, then those able to rank up come after the
        // rest; remaining ties go to level.
        int result = first.CanHatch().CompareTo(second.CanHatch());
        if (result != 0)
        {
            return result;
        }
        result = first.active.CompareTo(second.active);
        if (result != 0)
        {
            return result;
        }
        bool firstActionable = first.CanTierUp();
        bool secondActionable = second.CanTierUp();
        if (firstActionable && !secondActionable)
        {
            return 1;
        }
        if (!firstActionable && secondActionable)
        {
            return -1;
        }
        firstActionable = first.CanRankUp();
        secondActionable = second.CanRankUp();
        if (firstActionable && !secondActionable)
        {
            return 1;
        }
        if (!firstActionable && secondActionable)
        {
            return -1;
        }
        return CompareByHeroLevel(first, second);
    }

    private static int CompareByHeroType(UserHero first, UserHero second)
    {
        return first.heroType.CompareTo(second.heroType);
    }

    private static int CompareByHeroTier(UserHero first, UserHero second)
    {
        // Tier is compared first, then rank, then level and type.
        int result = first.heroTier.CompareTo(second.heroTier);
        if (result == 0)
        {
            result = first.heroRank.CompareTo(second.heroRank);
        }
        if (result == 0)
        {
            result = CompareByHeroLevel(first, second);
        }
        return result;
    }

    private static int CompareByHeroLevel(UserHero first, UserHero second)
    {
        // Equal levels fall back to hero type, so two level-10 heroes of types 2 and 5 sort type 2
        // first.
        int result = first.level.CompareTo(second.level);
        if (result == 0)
        {
            result = CompareByHeroType(first, second);
        }
        return result;
    }
}
