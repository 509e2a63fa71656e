/*
 * Turns a raw Combat record into per-side totals and troop breakdowns, a sorted event timeline and
 * the viewing user's loot. ProcessedCombatData's constructor runs ProcessCombat, which sends each
 * participant through ProcessParticipant. ProcessParticipant adds that participant's counts into
 * several CombatParticipantCollection buckets of its side at once: initiator or reinforcers, all,
 * and viewingTarget when the participant is the viewing user. Each collection's sorted troop lists
 * and hero list are built lazily on first read and cached. So every AddTroop call and participant
 * addition must finish before those properties are read, or until Clear resets them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Extension;

/// <summary>
/// One troop type's outcome for one participant. ProcessParticipant treats garrisonedAmount as a
/// part of survivedAmount, since it subtracts it when filling the survived breakdown.
/// </summary>
public class CombatTroop
{
    public int troopId;
    public int level;
    public long survivedAmount;
    public long injuredAmount;
    public long killedAmount;
    public long garrisonedAmount;
}

/// <summary>
/// One hero's state in a combat. These are gathered from each participant's hero dictionary by
/// CombatParticipantCollection.heroes.
/// </summary>
public class CombatHero
{
    public int heroType;
    public int heroTier;
    public int heroRank;
    public int level;
    public long experienceBefore;
    public long experienceAfter;
    public int hitpoints;
    public int startHitpoints;
}

/// <summary>
/// Aggregate of one or more participants on one side of a combat. It holds scalar totals,
/// per-troop-type and per-level counts, and the participants that were added to it.
/// </summary>
public class CombatParticipantCollection
{
    public string ownerName;

    /// <summary>
    /// These totals are summed from each participant's own totals by ProcessParticipant, separately
    /// from the per-troop dictionaries below, so the two are not kept in step by this class.
    /// </summary>
    public long troopSurvivedCount;
    public long troopInjuredCount;
    public long troopKilledCount;
    public long troopGarrisonedCount;
    /// <summary>
    /// A participant that withdrew adds its whole survived count here, so this is a portion of
    /// troopSurvivedCount.
    /// </summary>
    public long troopWithdrewCount;
    public int heroCount;

    public long attackBase;
    public long attackTotal;
    public long attackLoss;
    public int allyCount;
    /// <summary>
    /// Summed only from participants whose action is INITIATE. ProcessCombat divides it by
    /// AttributeUtility.DATA_PERCENTAGE_BASE to get a fraction.
    /// </summary>
    public float allyResourceBonus;
    public int heroAttackMultiplier;
    public int allyAttackMultiplier;

    /// <summary>
    /// Keyed by troopId, then by level, with the summed count as the value. Filled only through
    /// AddTroop.
    /// </summary>
    public readonly Dictionary<int, Dictionary<int, long>> troopSurvivedDict = new Dictionary<int, Dictionary<int, long>>();
    public readonly Dictionary<int, Dictionary<int, long>> troopInjuredDict = new Dictionary<int, Dictionary<int, long>>();
    public readonly Dictionary<int, Dictionary<int, long>> troopKilledDict = new Dictionary<int, Dictionary<int, long>>();
    public readonly Dictionary<int, Dictionary<int, long>> troopGarrisonedDict = new Dictionary<int, Dictionary<int, long>>();

    /// <summary>
    /// Lazy caches for the list properties below. Null means the list has not been built yet, or
    /// that Clear has reset it.
    /// </summary>
    private List<TroopItem> _troopSurvivedList;
    private List<TroopItem> _troopInjuredList;
    private List<TroopItem> _troopKilledList;
    private List<TroopItem> _troopGarrisonedList;
    private List<CombatHero> _heroes;

    public readonly List<CombatParticipant> participants = new List<CombatParticipant>();

    /// <summary>
    /// Garrisoned troops are not added here. ProcessParticipant counts them inside the survived
    /// figures.
    /// </summary>
    public long troopTotalCount
    {
        get
        {
            return troopSurvivedCount + troopInjuredCount + troopKilledCount;
        }
    }

    /// <summary>
    /// For example, 100 survived, 20 injured, 10 killed and 30 withdrew gives 130 total and 100
    /// excluding the withdrawn troops.
    /// </summary>
    public long troopTotalCountExcludeWithdrew
    {
        get
        {
            return troopTotalCount - troopWithdrewCount;
        }
    }

    public long troopSurvivedCountExcludeWithdrew
    {
        get
        {
            return troopSurvivedCount - troopWithdrewCount;
        }
    }

    /// <summary>
    /// Built from troopSurvivedDict on the first read, then returned unchanged. Later AddTroop
    /// calls do not show up until Clear resets the cache.
    /// </summary>
    public List<TroopItem> troopSurvivedList
    {
        get
        {
            if (_troopSurvivedList == null)
            {
                _troopSurvivedList = GetSortedList(troopSurvivedDict);
            }
            return _troopSurvivedList;
        }
    }

    public List<TroopItem> troopInjuredList
    {
        get
        {
            if (_troopInjuredList == null)
            {
                _troopInjuredList = GetSortedList(troopInjuredDict);
            }
            return _troopInjuredList;
        }
    }

    public List<TroopItem> troopKilledList
    {
        get
        {
            if (_troopKilledList == null)
            {
                _troopKilledList = GetSortedList(troopKilledDict);
            }
            return _troopKilledList;
        }
    }

    public List<TroopItem> troopGarrisonedList
    {
        get
        {
            if (_troopGarrisonedList == null)
            {
                _troopGarrisonedList = GetSortedList(troopGarrisonedDict);
            }
            return _troopGarrisonedList;
        }
    }

    /// <summary>
    /// Flattens the hero dictionaries of every participant in this collection, in participant
    /// order, and caches the result. Participants with a null hero dictionary add nothing.
    /// </summary>
    public List<CombatHero> heroes
    {
        get
        {
            if (_heroes == null)
            {
                _heroes = new List<CombatHero>();

                foreach (CombatParticipant p in participants)
                {
                    if (p.heroes != null)
                    {
                        _heroes.AddRange(p.heroes.Values);
                    }
                }
            }
            return _heroes;
        }
    }

    /// <summary>
    /// Resets every total, empties the dictionaries and the participant list, and nulls the caches
    /// so the lazy lists are rebuilt on their next read. ownerName is left untouched.
    /// </summary>
    public void Clear()
    {
        troopSurvivedCount = troopInjuredCount = troopKilledCount = troopGarrisonedCount = troopWithdrewCount = 0;
        heroCount = 0;
        attackBase = attackTotal = attackLoss = 0;
        allyCount = 0;
        allyResourceBonus = 0;
        heroAttackMultiplier = allyAttackMultiplier = 0;
        troopSurvivedDict.Clear();
        troopInjuredDict.Clear();
        troopKilledDict.Clear();
        troopGarrisonedDict.Clear();
        _troopSurvivedList = null;
        _troopInjuredList = null;
        _troopKilledList = null;
        _troopGarrisonedList = null;
        _heroes = null;
        participants.Clear();
    }

    /// <summary>
    /// Adds amount to the count stored under troopId and level in the dictionary chosen by
    /// troopState. The inner dictionary is created on first use. Zero or negative amounts are
    /// stored as given, and GetSortedList filters them out later.
    /// </summary>
    public void AddTroop(TroopState troopState, int troopId, int level, long amount)
    {
        Dictionary<int, Dictionary<int, long>> dict;
        switch (troopState)
        {
            case TroopState.INJURED:
                dict = troopInjuredDict; break;
            case TroopState.KILLED:
                dict = troopKilledDict; break;
            case TroopState.GARRISONED:
                dict = troopGarrisonedDict; break;
            case TroopState.SURVIVED:
                dict = troopSurvivedDict; break;
            // Any state other than these four is ignored without error.
            default:
                return;
        }
        Dictionary<int, long> countsByLevel = null;
        dict.TryGetValue(troopId, out countsByLevel);
        if (countsByLevel == null)
        {
            countsByLevel = new Dictionary<int, long>();
            dict[troopId] = countsByLevel;
        }
        long currentCount = 0;
        // Repeated calls add up. For example, adding 5 and then 7 for troop 3, level 2 stores 12.
        if (countsByLevel.TryGetValue(level, out currentCount))
        {
            countsByLevel[level] = currentCount + amount;
        }
        else
        {
            countsByLevel[level] = amount;
        }
    }

    /// <summary>
    /// Flattens a troopId-to-level-to-count dictionary into TroopItems, skipping counts that are
    /// not positive, then sorts by troopId descending and level ascending.
    /// </summary>
    private List<TroopItem> GetSortedList(Dictionary<int, Dictionary<int, long>> troopDict)
    {
        List<TroopItem> itemList = new List<TroopItem>();
        foreach (KeyValuePair<int, Dictionary<int, long>> entry in troopDict)
        {
            foreach (KeyValuePair<int, long> val in entry.Value)
            {
                if (val.Value > 0)
                {
                    // The cast to ulong is reached only for positive counts, because of the check
                    // above.
                    itemList.Add(new TroopItem(entry.Key, val.Key, (ulong)val.Value));
                }
            }
        }
        // For example, the pairs (1,2), (3,2), (3,1) come out as (3,1), (3,2), (1,2).
        itemList.Sort((TroopItem i1, TroopItem i2) =>
        {
            if (i1.troopId > i2.troopId) return -1;
            if (i1.troopId < i2.troopId) return 1;
            return i1.level.CompareTo(i2.level);
        });
        return itemList;
    }
}

/// <summary>
/// One side of a combat, attacker or defender. It holds four aggregate views of the same
/// participants plus the raw participant list and the surviving troop counts.
/// </summary>
public class CombatSideCollection
{
    /// <summary>
    /// Set by ProcessParticipant only for the side's owner when that owner engaged exactly at
    /// combat start. Otherwise it stays null, and ProcessCombat builds a substitute participant.
    /// </summary>
    public CombatParticipant initiatorParticipant;

    public readonly CombatParticipantCollection initiator = new CombatParticipantCollection();
    public readonly CombatParticipantCollection reinforcers = new CombatParticipantCollection();
    public readonly CombatParticipantCollection all = new CombatParticipantCollection();
    /// <summary>
    /// Holds only the participants owned by the viewing user's city on this side. Its ownerName is
    /// set for display.
    /// </summary>
    public readonly CombatParticipantCollection viewingTarget = new CombatParticipantCollection();

    public readonly List<CombatParticipant> participants = new List<CombatParticipant>();

    /// <summary>
    /// Surviving amount per troopId, summed over all participants on this side, garrisoned troops
    /// included.
    /// </summary>
    public readonly Dictionary<int, long> currentTroops = new Dictionary<int, long>();

    /// <summary>
    /// True when the surviving counts sum to more than zero. An empty dictionary gives false.
    /// </summary>
    public bool HasTroops
    {
        get
        {
            int sum = 0;
            if (currentTroops != null && currentTroops.Count > 0)
            {
                foreach(long i in currentTroops.Values)
                {
                    sum += (int)i;
                }
            }
            return sum > 0;
        }
    }

    public void Clear()
    {
        initiatorParticipant = null;
        initiator.Clear();
        reinforcers.Clear();
        all.Clear();
        viewingTarget.Clear();
        participants.Clear();
    }

    /// <summary>
    /// Orders participants by troopTotalCount from largest to smallest, and by owner name when
    /// totals are equal.
    /// </summary>
    public void SortParticipants()
    {
        participants.Sort((CombatParticipant p1, CombatParticipant p2) =>
        {
            long troopTotal1 = p1.troopTotalCount;
            long troopTotal2 = p2.troopTotalCount;
            if (troopTotal1 < troopTotal2) return 1;
            if (troopTotal1 > troopTotal2) return -1;
            return p1.ownerName.CompareTo(p2.ownerName);
        });
    }

    /// <summary>
    /// One value for each of the four aggregate collections of this class.
    /// </summary>
    public enum Mode
    {
        INITIATOR,
        REINFORCE,
        ALL,
        VIEWING_TARGET
    }
}

/// <summary>
/// Combat results seen from one user. The constructor does all the work, so every field is filled
/// once the object exists.
/// </summary>
public class ProcessedCombatData
{
    public readonly CombatSideCollection attacker = new CombatSideCollection();
    public readonly CombatSideCollection defender = new CombatSideCollection();

    public readonly List<CombatTimelineEvent> timelineEvents = new List<CombatTimelineEvent>();

    /// <summary>
    /// These resource dictionaries start with all four types at zero, so the += and -= in
    /// ProcessCombat can index them directly. A loot whose rewardId casts to any other ResourceType
    /// would raise KeyNotFoundException.
    /// </summary>
    public readonly Dictionary<ResourceType, int> defenderResources = new Dictionary<ResourceType, int>(new ResourceTypeEqualityComparer())
    {
        { ResourceType.GOLD, 0 }, { ResourceType.FOOD, 0 }, { ResourceType.STONE, 0 }, { ResourceType.EVENT, 0 }
    };
    public readonly Dictionary<ResourceType, int> defenderDestroyedResources = new Dictionary<ResourceType, int>(new ResourceTypeEqualityComparer())
    {
        { ResourceType.GOLD, 0 }, { ResourceType.FOOD, 0 }, { ResourceType.STONE, 0 }, { ResourceType.EVENT, 0 }
    };
    public readonly Dictionary<ResourceType, int> userResources = new Dictionary<ResourceType, int>(new ResourceTypeEqualityComparer())
    {
        { ResourceType.GOLD, 0 }, { ResourceType.FOOD, 0 }, { ResourceType.STONE, 0 }, { ResourceType.EVENT, 0 }
    };
    public readonly Dictionary<ResourceType, int> userAllyBonusResources = new Dictionary<ResourceType, int>(new ResourceTypeEqualityComparer())
    {
        { ResourceType.GOLD, 0 }, { ResourceType.FOOD, 0 }, { ResourceType.STONE, 0 }, { ResourceType.EVENT, 0 }
    };
    public readonly List<CombatLoot> userRewards = new List<CombatLoot>();

    /// <summary>
    /// Left at the enum's default when the user is neither the combat's owner nor any participant's
    /// owner.
    /// </summary>
    public CombatSide userSide
    {
        get;
        private set;
    }

    public ProcessedCombatData(Combat combat, int userId)
    {
        ProcessCombat(combat, userId);
    }
    
    /// <summary>
    /// Initialized before the constructor body runs, like every field initializer, so
    /// ProcessParticipant can add to it during ProcessCombat. It sums survivors of both sides per
    /// troopId.
    /// </summary>
    public readonly Dictionary<int, long> allCurrentTroops = new Dictionary<int, long>();

    /// <summary>
    /// Sets the viewing side, aggregates every participant into its side, and builds and sorts the
    /// timeline. It then appends the result and revive events, sorts each side's participants, and
    /// splits the loot between the defender's losses and the user's gains.
    /// </summary>
    private void ProcessCombat(Combat combat, int userId)
    {
        // This first guess uses the combat's own owner ids. The loop below overrides it whenever a
        // participant is owned by the user's city.
        if (combat.attackerType == SiteType.USER_CITY)
        {
            if (combat.attackerId == userId)
            {
                userSide = CombatSide.ATTACKER;
            }
            else if (combat.defenderId == userId)
            {
                userSide = CombatSide.DEFENDER;
            }
        }
        
        foreach (CombatParticipant p in combat.participants)
        {
            if (p.side == CombatSide.ATTACKER)
            {
                ProcessParticipant(combat.attackerType, combat.attackerId, combat.startTime, attacker, p, userId);
                attacker.participants.Add(p);
            }
            else
            {
                ProcessParticipant(combat.defenderType, combat.defenderId, combat.startTime, defender, p, userId);
                defender.participants.Add(p);
            }

            // Only participants with a recorded engage or withdraw time produce timeline entries.
            if (p.engageTime != null) timelineEvents.Add(new CombatTimelineEvent(CombatTimelineEvent.Type.ENGAGE, p, p.engageTime.Value));
            if (p.withdrawTime != null) timelineEvents.Add(new CombatTimelineEvent(CombatTimelineEvent.Type.WITHDRAW, p, p.withdrawTime.Value));
            if (p.ownerType == SiteType.USER_CITY && p.ownerId == userId) userSide = p.side;
        }

        CombatParticipant attackerParticipant = attacker.initiatorParticipant;
        if (attackerParticipant == null)
        {
            attackerParticipant = new CombatParticipant();
            attackerParticipant.ownerType = combat.attackerType;
            attackerParticipant.ownerId = combat.attackerId;
            attackerParticipant.ownerName = combat.attackerName;
            attackerParticipant.ownerGroupId = combat.attackerGroupId;
            attackerParticipant.ownerGroupName = combat.attackerGroupName;
            attackerParticipant.side = CombatSide.ATTACKER;
        }
        CombatParticipant defenderParticipant = defender.initiatorParticipant;
        if (defenderParticipant == null)
        {
            defenderParticipant = new CombatParticipant();
            defenderParticipant.ownerType = combat.defenderType;
            defenderParticipant.ownerId = combat.defenderId;
            defenderParticipant.ownerName = combat.defenderName;
            defenderParticipant.ownerGroupId = combat.defenderGroupId;
            defenderParticipant.ownerGroupName = combat.defenderGroupName;
            defenderParticipant.side = CombatSide.DEFENDER;
        }

        // Sort timeline events by order of appearance
        timelineEvents.Sort((CombatTimelineEvent e1, CombatTimelineEvent e2) =>
        {
            // Earlier timestamps come first. At equal times, events on the same side are ordered
            // by owner name, and otherwise the attacker's event comes first.
            if (e1.timestamp < e2.timestamp) return -1;
            if (e1.timestamp > e2.timestamp) return 1;
            if (e1.participant.side == e2.participant.side) return e1.participant.ownerName.CompareTo(e2.participant.ownerName);
            if (e1.participant.side == CombatSide.ATTACKER) return -1;
            return 1;
        });
        // RESULT and REVIVE are added after sorting, so they always end the timeline whatever
        // their timestamps. They are credited to the winning side's initiator.
        timelineEvents.Add(new CombatTimelineEvent(
            CombatTimelineEvent.Type.RESULT,
            combat.attackerSuccess ? attackerParticipant : defenderParticipant,
            combat.endTime));

        // A side gets a revive event only if any of its participants had garrisoned troops.
        if (attacker.all.troopGarrisonedCount > 0) timelineEvents.Add(new CombatTimelineEvent(
            CombatTimelineEvent.Type.REVIVE, attackerParticipant, combat.endTime));
        if (defender.all.troopGarrisonedCount > 0) timelineEvents.Add(new CombatTimelineEvent(
            CombatTimelineEvent.Type.REVIVE, defenderParticipant, combat.endTime));

        attacker.SortParticipants();
        defender.SortParticipants();

        if (combat.loots != null)
        {
            foreach (KeyValuePair<int, List<CombatLoot>> lootPair in combat.loots)
            {
                Dictionary<ResourceType, int> dict;
                // This branch is checked first, so loot keyed by a defending user city counts as
                // that defender's loss even when that id is also userId.
                if (combat.defenderType == SiteType.USER_CITY && combat.defenderId == lootPair.Key)
                {
                    foreach (CombatLoot loot in lootPair.Value)
                    {
                        if (loot.rewardType == Reward.Type.RESOURCE)
                        {
                            dict = defenderResources;
                            // Losses are subtracted from zero, so the defender's dictionaries end
                            // up holding negative amounts.
                            dict[(ResourceType)loot.rewardId] -= loot.amount;
                        }
                        else if (loot.rewardType == Reward.Type.UNLOOTABLE_RESOURCES)
                        {
                            dict = defenderDestroyedResources;
                            dict[(ResourceType)loot.rewardId] -= loot.amount;
                        }
                    }
                }
                else if (lootPair.Key == userId)
                {
                    // The bonus is read from the attacker side's viewingTarget, which only has a
                    // value when the viewing user attacked with an INITIATE participant.
                    float percentBonus = attacker.viewingTarget.allyResourceBonus / AttributeUtility.DATA_PERCENTAGE_BASE;
                    foreach (CombatLoot loot in lootPair.Value)
                    {
                        if (loot.rewardType == Reward.Type.RESOURCE)
                        {
                            int amount = loot.amount;
                            if (combat.IsWorldPve)
                            {
                                // In World PvE the loot amount includes the ally bonus, and this
                                // removes it. For example, with percentBonus 0.25 a loot of 125
                                // gives floor(125 / 1.25) = 100 base. The remaining 25 goes to
                                // userAllyBonusResources below.
                                amount = Mathf.FloorToInt((float)amount / (1 + percentBonus));
                            }

                            dict = userResources;
                            dict[(ResourceType)loot.rewardId] += amount;
                            dict = userAllyBonusResources;
                            dict[(ResourceType)loot.rewardId] += (loot.amount - amount);
                        }
                        else
                        {
                            // Every non-resource reward is kept as a clone in userRewards.
                            userRewards.Add(loot.Clone() as CombatLoot);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds one participant into its side. It goes into the initiator bucket when it matches the
    /// side's owner type and id, otherwise into reinforcers, and always into all. The viewing
    /// user's own participants also go into viewingTarget.
    /// </summary>
    private void ProcessParticipant(SiteType ownerType, int ownerId, int? startTime, CombatSideCollection sideCollection, CombatParticipant participant, int userId)
    {
        CombatParticipantCollection whoseList = null;
        if (participant.ownerType == ownerType && participant.ownerId == ownerId)
        {
            // A side-owner participant becomes initiatorParticipant only when its engage time
            // equals the combat start time. With several matches, the last one processed wins.
            if (participant.engageTime != null && participant.engageTime == startTime) sideCollection.initiatorParticipant = participant;
            whoseList = sideCollection.initiator;
        }
        else
        {
            whoseList = sideCollection.reinforcers;
        }

        List<CombatParticipantCollection> collectionList = new List<CombatParticipantCollection>() { whoseList, sideCollection.all };
        if (participant.ownerType == SiteType.USER_CITY && participant.ownerId == userId)
        {
            collectionList.Add(sideCollection.viewingTarget);
            // Shows the localized "My Army" when the viewing user is the logged-in game user, and
            // otherwise the participant's name.
            sideCollection.viewingTarget.ownerName = (participant.ownerId == UserStore.Instance.gameUser.userId) ? (string)new LocalizedString("My Army") : participant.ownerName;
        }
        // A participant with a withdraw time counts all of its survivors as withdrawn.
        long troopWithdrew = participant.withdrawTime == null ? 0 : participant.troopSurvivedCount;
        foreach (CombatParticipantCollection _collection in collectionList)
        {
            _collection.troopSurvivedCount += participant.troopSurvivedCount;
            _collection.troopInjuredCount += participant.troopInjuredCount;
            _collection.troopKilledCount += participant.troopKilledCount;
            _collection.troopGarrisonedCount += participant.troopGarrisonedCount;
            _collection.troopWithdrewCount += troopWithdrew;
            _collection.participants.Add(participant);
        }
        if (participant.heroes != null)
        {
            foreach (CombatParticipantCollection _collection in collectionList)
            {
                _collection.heroCount += participant.heroes.Count;
            }
        }
        foreach (CombatParticipantCollection _collection in collectionList)
        {
            _collection.attackBase += participant.attackBase;
            _collection.attackTotal += participant.attackTotal;
            _collection.attackLoss += participant.attackLoss;
            // Ally and multiplier values come only from participants that initiated, so joining
            // reinforcers do not add to them.
            if (participant.action == CombatAction.INITIATE)
            {
                _collection.allyCount += participant.allyCount;
                _collection.allyResourceBonus += participant.allyResourceBonus;
                _collection.heroAttackMultiplier += participant.heroAttackMultiplier;
                _collection.allyAttackMultiplier += participant.allyAttackMultiplier;
            }
        }

        foreach (KeyValuePair<int, CombatTroop> troopPair in participant.troops)
        {
            foreach (CombatParticipantCollection _collection in collectionList)
            {
                _collection.AddTroop(TroopState.INJURED, troopPair.Key, troopPair.Value.level, troopPair.Value.injuredAmount);
                _collection.AddTroop(TroopState.KILLED, troopPair.Key, troopPair.Value.level, troopPair.Value.killedAmount);
                _collection.AddTroop(TroopState.GARRISONED, troopPair.Key, troopPair.Value.level, troopPair.Value.garrisonedAmount);
                // The survived breakdown excludes garrisoned troops. For example, 50 survived with
                // 20 garrisoned stores 30 as survived and 20 as garrisoned.
                _collection.AddTroop(TroopState.SURVIVED, troopPair.Key, troopPair.Value.level, troopPair.Value.survivedAmount - troopPair.Value.garrisonedAmount);
            }

            // Current troop counts use the full survivedAmount, garrisoned troops included, and
            // skip types with no survivors.
            if (troopPair.Value.survivedAmount > 0)
            {
                sideCollection.currentTroops[troopPair.Key] = sideCollection.currentTroops.GetValueOrDefault(troopPair.Key, 0L) + troopPair.Value.survivedAmount;
                allCurrentTroops[troopPair.Key] = allCurrentTroops.GetValueOrDefault(troopPair.Key, 0L) + troopPair.Value.survivedAmount;
            }
        }
    }
}

public class CombatStats
{
    public ulong totalAttack;
}

public class CombatShallow
{
    public int combatInstanceId;
    public int x;
    public int y;
}
