/*
 * Tech-tree record for one rank of a hero type, with static lookups into Singleton<TechTreeStore>
 * ranks keyed first by hero type and then by rank number. Abilities turns the ability ids into
 * HeroAbility objects each time it is read. HasMatchingAbility fills two reused scratch fields
 * with query keys built from an attribute and its context, modifier and target values. It then
 * tests them against the resolved abilities' attribute keys and clears the fields before
 * returning. GetRankRangeForShards finds the pair of ranks around a shard count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMELIO;

[Serializable]
public class HeroRank {
    public int heroType;
    public int heroRank;
    public string name;
    public string description;
    public string displayedAsset;

    public int costTime;
    public int costRes1;
    public int costRes2;
    public int costRes3;
    public int costRes4;
    public int costPoints;
    public int shardsRequired;

    public bool active;
    public List<int> abilities;

    /// <summary>
    /// Scratch buffers kept between calls to avoid new allocations; they hold data only while
    /// HasMatchingAbility runs.
    /// </summary>
    [NonSerialized]
    List<string>         matchingAbilityQueryStrings;
    [NonSerialized]
    HashSet<string>      matchingAbilityKeys;

    /// <summary>
    /// Builds a new array on each read, one slot per id. An id missing from heroAbilities leaves a
    /// null in its slot, and a null abilities list throws.
    /// </summary>
    public HeroAbility[] Abilities {
        get {
            var result = new HeroAbility[abilities.Count];
            for (int i = 0; i < abilities.Count; i++) {
                HeroAbility ability = null;
                Singleton<TechTreeStore>.Instance.techTree.heroAbilities.TryGetValue(abilities[i], out ability);
                result[i] = ability;
            }
            return result;
        }
        private set {}
    }

    /// <summary>
    /// Makes both buffers empty before a query, creating them on first use; the query-string list
    /// starts with room for 3, one per modifier kind it can add.
    /// </summary>
    void InitMatchingAbilityDataStructure() {
        if (matchingAbilityQueryStrings == null) {
            matchingAbilityQueryStrings = new List<string>(3);
        } else {
            matchingAbilityQueryStrings.Clear();
        }

        if (matchingAbilityKeys == null) {
            matchingAbilityKeys = new HashSet<string>();
        } else {
            matchingAbilityKeys.Clear();
        }
    }

    /// <summary>
    /// Empties the buffers but keeps them allocated, so the next query reuses them.
    /// </summary>
    void ClearMatchingAbilityDataStructure() {
        if (matchingAbilityQueryStrings != null) {
            matchingAbilityQueryStrings.Clear();
        }

        if (matchingAbilityKeys != null) {
            matchingAbilityKeys.Clear();
        }
    }
    /// <summary>
    /// Builds lower-case keys as context + target + modifier string, with "_" + index added for
    /// indexed targets, and checks whether any ability attribute key matches one.
    /// </summary>
    public bool HasMatchingAbility(AttributeType attribute, AttributeContext context = AttributeContext.NONE, AttributeModifier modifiers = AttributeModifier.ALL, AttributeTarget target = AttributeTarget.GENERAL, params IndexedAttributeTarget[] indexedTargets) {
        InitMatchingAbilityDataStructure();

        // Keys are built for every connected context and target returned here, not only the ones
        // passed in.
        var contexts = context.GetConnectedValues();
        var targets = target.GetConnectedValues();

        if (modifiers.HasFlag(AttributeModifier.ADDITION) || modifiers.HasFlag(AttributeModifier.BONUS) || modifiers.HasFlag(AttributeModifier.AFFIX)) {
            if (modifiers.HasFlag(AttributeModifier.ADDITION)) {
                matchingAbilityQueryStrings.Add(attribute.GetAdditionAttributeString());
            }
            if (modifiers.HasFlag(AttributeModifier.BONUS)) {
                matchingAbilityQueryStrings.Add(attribute.GetBonusAttributeString());
            }
            if (modifiers.HasFlag(AttributeModifier.AFFIX)) {
                matchingAbilityQueryStrings.Add(attribute.GetAffixAttributeString());
            }
        }
        // BOOST adds its string apart from the other three flags, so ALL can add up to four
        // modifier strings.
        if (modifiers.HasFlag(AttributeModifier.BOOST)) {
            matchingAbilityQueryStrings.Add(attribute.GetBoostAttributeString());
        }

        // Key count grows as modifier strings × contexts × (targets + indexed targets); for
        // example 2 modifiers, 1 context and 3 targets give 6 keys. Contexts or targets whose
        // string is null add no key.
        foreach (var m in matchingAbilityQueryStrings) {
            for (int ci = 0, count = contexts.Count; ci < count; ci++) {
                string c = contexts[ci].GetStringValue();
                if (c == null) {
                    continue;
                }

                // The target and the targets it connects to give keys without an index, as
                // AttributeStore reads them; indexed targets add their index.
                for (int ti = 0; ti < targets.Count; ti++) {
                    string t = targets[ti].GetStringValue();
                    if (t != null) {
                        matchingAbilityKeys.Add((c + t + m).ToLower());
                    }
                }

                if (indexedTargets != null) {
                    for (int ti = 0; ti < indexedTargets.Length; ti++) {
                        var target2 = indexedTargets[ti];
                        string t = target2.target.GetStringValue();
                        if (t == null) {
                            continue;
                        }

                        // For context "x", target "y", modifier "z" and index 2, this gives
                        // "xyz_2", lower-cased before it is stored.
                        string key = c + t + m + "_" + target2.index;
                        matchingAbilityKeys.Add(key.ToLower());
                    }
                }
            }
        }

        bool result = false;
        // The break leaves only the inner loop, so later abilities are still scanned, but result
        // cannot go back to false.
        foreach (var ability in Abilities) {
            // Null entries in Abilities are skipped; an ability with null attributes throws here.
            if (ability == null) {
                continue;
            }
            foreach (var key in ability.attributes.Keys) {
                // Ability keys are compared exactly as stored, while query keys are lower-cased,
                // so a key with upper-case letters never matches.
                if (matchingAbilityKeys.Contains(key)) {
                    result = true;
                    break;
                }
            }
        }

        // Clearing here keeps the keys of one query from showing up in the next.
        ClearMatchingAbilityDataStructure();
        return result;
    }

    /// <summary>
    /// Walks ranks 1..ranks.Count and returns the first rank whose shardsRequired exceeds shards,
    /// plus the rank before it. With rank 1 needing 10 and rank 2 needing 30, 15 shards give (2,
    /// rank 2, 1, rank 1). Shards at or above the last rank, or an unknown hero type, give Empty.
    /// </summary>
    public static HeroRankRange GetRankRangeForShards(int heroType, int shards) {
        Dictionary<int, HeroRank> ranks;
        if (!Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(heroType, out ranks)) {
            return HeroRankRange.Empty();
        }

        HeroRank lastRank = null;
        for (int i = 1; i <= ranks.Count; i++) {
            HeroRank rank = null;
            if (ranks.TryGetValue(i, out rank) && rank != null && shards < rank.shardsRequired) {
                return new HeroRankRange(i, rank, i - 1, lastRank);
            } else if (rank != null) {
                lastRank = rank;
            }
        }
        return HeroRankRange.Empty();
    }

    /// <summary>
    /// The shard cap for a rank is taken as the requirement of the next rank, so the highest rank
    /// gives null.
    /// </summary>
    public static int? GetMaxShardsForRank(int heroType, int heroRank) {
        return GetShardsRequiredForRank(heroType, heroRank+1);
    }

    /// <summary>
    /// Null when the hero type or rank is not in the tech tree, or when its entry is null.
    /// </summary>
    public static int? GetShardsRequiredForRank(int heroType, int heroRank) {
        Dictionary<int, HeroRank> ranks;
        if (!Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(heroType, out ranks) || ranks == null) {
            return null;
        }

        HeroRank rank;
        if (!ranks.TryGetValue(heroRank, out rank) || rank == null) {
            return null;
        }

        return rank.shardsRequired;
    }

    /// <summary>
    /// Same two-step lookup as above, but returns the whole record or null.
    /// </summary>
    public static HeroRank GetHeroRank(int heroType, int heroRank) {
        Dictionary<int, HeroRank> ranks;
        if (!Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(heroType, out ranks) || ranks == null) {
            return null;
        }

        HeroRank heroRankInfo;
        if (!ranks.TryGetValue(heroRank, out heroRankInfo) || heroRankInfo == null) {
            return null;
        }

        return heroRankInfo;
    }
}
