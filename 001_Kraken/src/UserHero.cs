/*
 * Holds one hero a player has, as plain data plus derived views. Tier, rank and level-curve
 * entries are looked up on demand in the TechTreeStore tech tree by heroType. The hatch, rank-up,
 * tier-up and relic checks build on those lookups, and IsActionable combines them with the
 * HeroStore progress timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class UserHero
{
    // ======================================================================================================================
    // Enums.
    // ======================================================================================================================
    public enum Sort
    {
        DEFAULT,
        HERO_TYPE,
        HERO_TIER,
        HERO_LEVEL
    }

    // ======================================================================================================================
    // Fields.
    // ======================================================================================================================
    public bool active;
    public bool unlocked;
    public int heroType;
    public int heroTier;
    public int heroRank;
    public int level;
    public long experience;
    public long levelExperienceStart;
    public long? levelExperienceEnd;
    public int shards;
    public int rankShardsStart;
    public int? rankShardsEnd;
    /// <summary>
    /// Bit mask of filled relic slots: bit n-1 set means slot n is filled.
    /// </summary>
    public int relicsFilled;
    /// <summary>
    /// Together with locationId, this says where the hero is: both null means home, and both set
    /// means away, with this holding a MarchType value.
    /// </summary>
    public int? locationType;
    public int? locationId;
    public bool defending;
    public ulong rowVersion;

    // ======================================================================================================================
    // Instance methods.
    // ======================================================================================================================

    public UserHero(
        int heroType, int heroTier, int heroRank,
        int level, bool active, long experience, long levelExperienceStart, long? levelExperienceEnd,
        int shards, int rankShardsStart, int? rankShardsEnd,
        int relicsFilled, int? locationType, int? locationId, bool defending, ulong rowVersion)
    {
        this.heroType = heroType;
        this.heroTier = heroTier;
        this.heroRank = heroRank;
        this.level = level;
        this.active = active;
        this.experience = experience;
        this.levelExperienceStart = levelExperienceStart;
        this.levelExperienceEnd = levelExperienceEnd;
        this.shards = shards;
        this.rankShardsStart = rankShardsStart;
        this.rankShardsEnd = rankShardsEnd;
        this.relicsFilled = relicsFilled;
        this.locationType = locationType;
        this.locationId = locationId;
        this.defending = defending;
        this.rowVersion = rowVersion;
    }

    public static UserHero DeepCopy(UserHero other)
    {
        // Builds a new hero through the constructor from the source's values; every passed value
        // is a value type or nullable value, so nothing is shared with the source.
        return new UserHero(
            other.heroType, other.heroTier, other.heroRank,
            other.level, other.active, other.experience, other.levelExperienceStart, other.levelExperienceEnd,
            other.shards, other.rankShardsStart, other.rankShardsEnd,
            other.relicsFilled, other.locationType, other.locationId, other.defending, other.rowVersion);
    }

    // Attributes.
    public HeroTier HeroTier
    {
        get
        {
            // An unhatched hero has no tier. Otherwise the tier is found in two steps, by heroType
            // then by heroTier, and any missing map or null entry gives null.
            if (!active)
            {
                return null;
            }
            Dictionary<int, HeroTier> tierIdMapping = Singleton<TechTreeStore>.Instance.techTree.heroTiers.GetValueOrNull(heroType);
            if (tierIdMapping == null)
            {
                return null;
            }
            HeroTier tier = null;
            if (!tierIdMapping.TryGetValue(heroTier, out tier) || tier == null)
            {
                return null;
            }
            return tier;
        }
        private set { }
    }

    public HeroLevelCurve LevelCurve
    {
        get
        {
            if (!active)
            {
                return null;
            }
            // The curve is reached through the tier's levelCurveId, so it is null whenever
            // HeroTier is.
            HeroTier heroTier = HeroTier;
            if (heroTier == null)
            {
                return null;
            }
            HeroLevelCurve levelCurve = Singleton<TechTreeStore>.Instance.techTree.heroLevelCurves.GetValueOrNull(heroTier.levelCurveId);
            if (levelCurve == null)
            {
                return null;
            }
            return levelCurve;
        }
        private set { }
    }

    public HeroRank HeroRank
    {
        get
        {
            if (!active)
            {
                return null;
            }
            // Uses the same two-step lookup as HeroTier, by heroType then heroRank.
            Dictionary<int, HeroRank> rankMapping = Singleton<TechTreeStore>.Instance.techTree.heroRanks.GetValueOrNull(heroType);
            if (rankMapping == null)
            {
                return null;
            }
            HeroRank rank = null;
            if (!rankMapping.TryGetValue(heroRank, out rank) || rank == null)
            {
                return null;
            }
            return rank;
        }
        private set { }
    }

    public long? LevelExperienceEnd
    {
        get
        {
            // A stored value wins. Otherwise the target is the experience required for the next
            // level: a level 4 hero reads curve entry 5, and a missing entry gives null.
            if (levelExperienceEnd.HasValue)
            {
                return levelExperienceEnd;
            }
            HeroLevelCurve curve = LevelCurve;
            if (curve == null)
            {
                return null;
            }
            HeroLevelCurveItem item = null;
            if (!curve.levels.TryGetValue(level + 1, out item) || item == null)
            {
                return null;
            }
            return item.experienceRequired;
        }
        private set { }
    }

    public int? RankShardsEnd
    {
        get
        {
            // A stored value wins; otherwise the static GetMaxShardsForRank supplies the target
            // for this type and rank.
            if (rankShardsEnd.HasValue)
            {
                return rankShardsEnd;
            }
            return HeroRank.GetMaxShardsForRank(heroType, heroRank);
        }
        private set { }
    }

    public bool IsRelicSlotFilled(int slotId)
    {
        // Slot 3 tests mask 4, so relicsFilled 5 (binary 101) marks slots 1 and 3 as filled and
        // slot 2 as empty. An inactive hero reports no slot as filled.
        if (!active)
        {
            return false;
        }
        // Assume slotId count from 1 to N.
        return ((1 << (slotId - 1)) & relicsFilled) > 0;
    }

    public bool CanHatch()
    {
        if (active)
        {
            // Already hatched.
            return false;
        }
        if (!unlocked)
        {
            return false;
        }
        // A hero with 30 shards against a target of 30 can hatch; with no target it cannot.
        int? requiredShards = RankShardsEnd;
        if (!requiredShards.HasValue)
        {
            return false;
        }
        return shards >= requiredShards.Value;
    }

    public bool CanRankUp()
    {
        if (!active)
        {
            // Cannot rank up when not hatched.
            return false;
        }
        // Uses the same shard test as CanHatch, but only for hatched heroes.
        int? requiredShards = RankShardsEnd;
        if (!requiredShards.HasValue)
        {
            return false;
        }
        return shards >= requiredShards.Value;
    }

    public bool CanTierUp()
    {
        if (!active)
        {
            return false;
        }
        Dictionary<int, HeroTier> tierIdMapping;
        // Tier-up needs a tier heroTier + 1 defined for this hero type and every relic slot of the
        // current tier filled.
        if (!Singleton<TechTreeStore>.Instance.techTree.heroTiers.TryGetValue(heroType, out tierIdMapping) || tierIdMapping == null)
        {
            return false;
        }
        HeroTier nextTier;
        if (!tierIdMapping.TryGetValue(heroTier + 1, out nextTier) || nextTier == null)
        {
            // No more tiers available.
            return false;
        }
        HeroTier curTier = HeroTier;
        foreach (int slotId in curTier.relicSlots.Keys)
        {
            if (!IsRelicSlotFilled(slotId))
            {
                return false;
            }
        }
        return true;
    }

    public bool HasRelicToEquipOrCraft()
    {
        HeroTier tier = HeroTier;
        if (tier == null)
        {
            return false;
        }

        foreach (KeyValuePair<int, HeroTierRelicSlot> relicSlotPair in tier.relicSlots)
        {
            // DragonRelic judges each slot from this hero and the slot definition; the first owned
            // or craftable relic ends the scan.
            DragonRelic relicInSlot = new DragonRelic(this, relicSlotPair.Value);

            // Show red dot on hero node.
            if (relicInSlot.state == DragonRelic.State.OWNED || relicInSlot.state == DragonRelic.State.CRAFTABLE)
            {
                return true;
            }
        }
        return false;
    }

    public bool IsActionable()
    {
        // The progress timer blocks only tier-up and rank-up; relic and hatch actions still count
        // while it runs.
        bool isProgressTimerRunning = Singleton<HeroStore>.Instance.IsProgressTimerRunning();
        return (
            HasRelicToEquipOrCraft() ||
            (CanTierUp() && !isProgressTimerRunning) ||
            (CanRankUp() && !isProgressTimerRunning) ||
            CanHatch());
    }

    public Dictionary<string, float> GetAttributes(bool includeAbilities = false)
    {
        // HeroService computes the attributes from the current type, tier, rank, level and relic
        // mask.
        return HeroService.DetermineHeroAttributes(heroType, heroTier, heroRank, level, relicsFilled, includeAbilities);
    }

    public bool IsMarching(MarchType marchType, int marchId)
    {
        // A hero at home, with both location fields null, never matches.
        return locationType == (int)marchType && locationId == marchId;
    }

    public bool IsDefendingCity()
    {
        // A defending hero sits at the CITY march type with the current user's id as its location
        // id.
        int gameUserId = UserStore.Instance.gameUser.userId;
        return active && locationType == (int)MarchType.CITY && locationId == gameUserId;
    }

    public bool IsAttackingLandPVE()
    {
        return active && locationType == (int)MarchType.LIVE_WORLD && locationId != null;
    }

    public bool IsHome()
    {
        // IsHome and IsAway are not opposites: an inactive hero, or one with only one location
        // field set, is neither.
        return active && locationType == null && locationId == null;
    }

    public bool IsAway()
    {
        return active && locationType != null && locationId != null;
    }

    // Static methods.

    public static bool IsOwned(UserHero hero)
    {
        return hero != null && hero.active;
    }

    public static bool CanSendHero(UserHero hero)
    {
        // Only a non-null, active hero at home can be sent.
        return hero != null && hero.IsHome();
    }
}
