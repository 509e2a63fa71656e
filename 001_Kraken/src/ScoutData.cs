/*
 * Holds a scout report on one target: its identity, position, combat stats, and the troops and
 * heroes seen. The troop total and the sorted lists are computed lazily on first read and cached
 * by ScoutResult. ScoutTroop and ScoutHero convert to the shared TroopItem and HeroItem display
 * types.
 */
using System;
using System.Collections.Generic;

public class ScoutResult
{
    public int scoutInstanceId;
    public SiteType targetType;
    public int targetId;
    public string targetName;
    public int? targetGroupId;
    public string targetGroupName;
    public int x;
    public int y;
    public ulong power;
    public ulong attack;
    public ulong defence;
    public float rock;
    public float paper;
    public float scissors;
    public int allyCount;
    public int heroAttackMultiplier;
    public int allyAttackMultiplier;
    public int res1;
    public int res2;
    public int res3;
    public int res4;
    public List<ScoutTroop> troops;
    public List<ScoutHero> heroes;
    public bool viewed;
    public int timestamp;

    /// <summary>
    /// -1 marks "not computed yet". Any value of zero or more is a cached sum.
    /// </summary>
    private long _targetTroopTotal = -1;
    private long _reinforcerTroopTotal = -1;

    /// <summary>
    /// Set once Sort has run. Sorting happens in place, so the troops and heroes fields themselves
    /// stay reordered afterwards.
    /// </summary>
    private bool sorted = false;

    /// <summary>
    /// Sums troop amounts on first read and caches the result. Later changes to troops are not
    /// reflected, and troops must be non-null at that point.
    /// </summary>
    public long targetTroopTotal
    {
        get
        {
            if (_targetTroopTotal < 0)
            {
                _targetTroopTotal = 0;
                foreach (ScoutTroop t in troops)
                {
                    _targetTroopTotal += t.amount;
                }
            }
            return _targetTroopTotal;
        }
    }

    /// <summary>
    /// Always returns 0, so totalCount equals targetTroopTotal.
    /// </summary>
    public long reinforcerTroopTotal
    {
        get
        {
            return 0;
        }
    }

    public long totalCount
    {
        get
        {
            return targetTroopTotal;
        }
    }

    public List<ScoutTroop> sortedTroops
    {
        get
        {
            if (!sorted)
            {
                Sort();
            }
            return troops;
        }
    }

    public List<ScoutHero> sortedHeroes
    {
        get
        {
            if (!sorted)
            {
                Sort();
            }
            return heroes;
        }
    }

    /// <summary>
    /// Sorts both lists in one pass, so reading either sorted property requires both troops and
    /// heroes to be non-null.
    /// </summary>
    private void Sort()
    {
        troops.Sort((ScoutTroop t1, ScoutTroop t2) =>
        {
            // Troops go from largest amount to smallest, and equal amounts by troopId ascending.
            // For example, amounts 10, 40, 10 on ids 5, 2, 1 give ids 2, 1, 5. Heroes go from
            // highest level down.
            if (t1.amount == t2.amount)
            {
                return t1.troopId.CompareTo(t2.troopId);
            }
            return -t1.amount.CompareTo(t2.amount);
        });
        heroes.Sort((ScoutHero h1, ScoutHero h2) =>
        {
            return -h1.level.CompareTo(h2.level);
        });
        sorted = true;
    }

    /// <summary>
    /// A target counts as defended whenever any troops were reported.
    /// </summary>
    public bool hasDefence
    {
        get
        {
            return targetTroopTotal > 0;
        }
    }
}

public class ScoutTroop
{
    public int troopId;
    public int level;
    public long amount;
    public long garrisonedAmount;
    public long attack;
    public long defence;
    public long load;

    public TroopItem AsTroopItem()
    {
        return new TroopItem(troopId, level, (ulong)amount);
    }

    /// <summary>
    /// Per-unit value. For example, attack 300 over amount 100 gives 3.0. LoadStats and
    /// DefenceStats divide the same way.
    /// </summary>
    public float AttackStats
    {
        get
        {
            return (float)(attack * 1d / amount);
        }
    }

    public float DefenceStats
    {
        get
        {
            return (float)(defence * 1d / amount);
        }
    }

    public float LoadStats
    {
        get
        {
            return (float)(load * 1d / amount);
        }
    }
}

public class ScoutHero
{
    public int heroType;
    public int heroTier;
    public int heroRank;
    public int level;
    public bool inCity;
    public bool defending;

    public HeroItem AsHeroItem()
    {
        return new HeroItem(heroType, heroTier, heroRank, level);
    }
}

public class ScoutResultShallow
{
    public int scoutInstanceId;
    public SiteType targetType;
    public int targetId;
    public string targetName;
    public int? targetGroupId;
    public string targetGroupName;
    public int x;
    public int y;
}
