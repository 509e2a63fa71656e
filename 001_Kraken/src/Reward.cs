/*
 * Defines a serializable reward value (type, id, amount) with value equality and cloning, plus
 * static helpers that turn a reward type and id into display data: name, description, owned
 * amount, cap, level, rarity, value label, sort ranks, stars and biome. Each helper switches on
 * Type and reads one of the singleton stores: tech tree definitions for static data, and
 * player-side stores such as bank, resources, items, heroes and clan rewards for live state.
 * Unhandled types and failed lookups fall through to an empty string, 0 or a fixed default. The
 * offsetAmount parameters subtract an amount from the current total before the value is worked
 * out.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine;

/// <summary>
/// One reward entry. rewardId is read differently per type: a resource index for RESOURCE, a tech
/// tree key for items, equipment, chests and requirements, and a hero or clan chest key for the
/// hero and clan types.
/// </summary>
[Serializable]
public class Reward : ICloneable, IEquatable<Reward>
{
    /// <summary>
    /// The numbers are set explicitly so each member keeps the same integer value no matter where
    /// it sits in the list. Adding or reordering members does not shift existing ones.
    /// </summary>
    public enum Type
    {
        ROLL = 0,
        JEWEL = 1,
        RESOURCE = 2,
        ITEM = 3,
        EQUIPMENT = 4,
        CHEST = 5,
        REQUIREMENT = 6,
        HERO_EXPERIENCE = 7,
        HERO_SHARD = 8,
        CLAN_CHEST_EXPERIENCE = 9,
        CLAN_CHEST_KEYS = 10,
        UNLOOTABLE_RESOURCES = 11,
        CLAN_CHEST = 12,
        SENDER_AND_CLAN_SHARED_CLAN_CHEST = 13,
        USER_ENERGY = 14,
        HERO_UNLOCK = 15,
        CLAN_ONLY_SHARED_CLAN_CHEST = 16,
        HERO_HIRE = 17,
        TROOP = 18,

        /// <summary>
        /// NONE sits well apart from the contiguous 0–18 range, so it never clashes with a member
        /// appended after TROOP.
        /// </summary>
        NONE = 9999999
    }

    /// <summary>
    /// Chooses which branch every static helper below takes for this reward.
    /// </summary>
    public Type rewardType;
    /// <summary>
    /// For RESOURCE and UNLOOTABLE_RESOURCES, only ids 1–4 get a name or description; any other id
    /// yields an empty string.
    /// </summary>
    public int rewardId;
    /// <summary>
    /// Compared in Equals and hashed, so two rewards that differ only in amount are not equal.
    /// </summary>
    public int amount;

    /// <summary>
    /// Without arguments this builds a zero-amount JEWEL reward with id 1.
    /// </summary>
    public Reward()
    {
        rewardType = Type.JEWEL;
        rewardId = 1;
        amount = 0;
    }

    public Reward(Type rewardType, int rewardId, int amount)
    {
        this.rewardType = rewardType;
        this.rewardId = rewardId;
        this.amount = amount;
    }

    /// <summary>
    /// All three fields are value types, so the copy shares no state with the source. Changing one
    /// afterwards does not affect the other.
    /// </summary>
    public object Clone()
    {
        var reward = new Reward
        {
            rewardType = this.rewardType,
            rewardId = this.rewardId,
            amount = this.amount
        };
        return reward;
    }

    /// <summary>
    /// Value equality over all three fields.
    /// </summary>
    public bool Equals(Reward other)
    {
        return rewardType == other.rewardType && rewardId == other.rewardId && amount == other.amount;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Uses an exact type match rather than "is", so an instance of a class derived from Reward
        // never compares equal to a plain Reward.
        if (obj.GetType() != typeof(Reward)) return false;
        return Equals((Reward)obj);
    }

    public override int GetHashCode()
    {
        // XOR of the three field hashes, consistent with Equals because both use the same fields.
        // Int hashes are the values themselves, so swapped values collide: id 3 with amount 5 and
        // id 5 with amount 3 hash the same. The fields are public and mutable, so changing a
        // reward after it is stored in a hashed collection changes its hash.
        return rewardType.GetHashCode() ^ rewardId.GetHashCode() ^ amount.GetHashCode();
    }

    public RewardDescription AsRewardDescription()
    {
        // Passes amount as both of the last two arguments and null for the two in between, so the
        // description covers exactly this one amount.
        return new RewardDescription(rewardType, rewardId, null, null, amount, amount);
    }

    /// <summary>
    /// Returns true for the types whose GetName resolves a tech tree or hero/clan chest name. It
    /// returns false for ROLL, JEWEL, RESOURCE, CLAN_CHEST_EXPERIENCE, CLAN_CHEST_KEYS,
    /// UNLOOTABLE_RESOURCES, USER_ENERGY, TROOP and NONE.
    /// </summary>
    public static bool ShouldShowName(Type rewardType)
    {
        switch (rewardType)
        {
            case Type.ITEM:
            case Type.EQUIPMENT:
            case Type.CHEST:
            case Type.REQUIREMENT:
            case Type.HERO_EXPERIENCE:
            case Type.HERO_SHARD:
            case Type.CLAN_CHEST:
            case Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST:
            case Type.HERO_UNLOCK:
            case Type.CLAN_ONLY_SHARED_CLAN_CHEST:
            case Type.HERO_HIRE:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Builds a display name from tech tree data. Generic-string lookups fall back to an empty
    /// string when the key is missing. Definition lookups fall back to a localized "Unknown ..."
    /// text, so a bad id still produces visible text rather than null.
    /// </summary>
    public static string GetName(Type rewardType, int rewardId)
    {
        switch (rewardType)
        {
            case Type.JEWEL:
                return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                    GenericStrings.RESOURCE_POINTS_NAME, string.Empty);
            case Type.RESOURCE:
            case Type.UNLOOTABLE_RESOURCES:
            {
                // RESOURCE and UNLOOTABLE_RESOURCES share the same four name keys, chosen by
                // rewardId 1–4.
                switch (rewardId)
                {
                    case 1:
                        return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                            GenericStrings.RESOURCE_RES1_NAME, string.Empty);
                    case 2:
                        return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                            GenericStrings.RESOURCE_RES2_NAME, string.Empty);
                    case 3:
                        return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                            GenericStrings.RESOURCE_RES3_NAME, string.Empty);
                    case 4:
                        return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                            GenericStrings.RESOURCE_RES4_NAME, string.Empty);
                    default:
                        return string.Empty;
                }
            }
            case Type.ITEM:
                CounterUnit item = null;
                // TryGetValue leaves item null on a miss, which the null check below turns into
                // the fallback text.
                Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(rewardId, out item);
                return item != null ? item.name : (string)new LocalizedString("Unknown Item");
            case Type.EQUIPMENT:
                ExperienceUnit equipment = null;
                Singleton<TechTreeStore>.Instance.techTree.equipment.TryGetValue(rewardId, out equipment);
                return equipment != null ? equipment.name : (string)new LocalizedString("Unknown Equipment");
            case Type.CHEST:
                RewardContainer container = null;
                Singleton<TechTreeStore>.Instance.techTree.rewardContainers.TryGetValue(rewardId, out container);
                return container != null ? container.name : (string)new LocalizedString("Unknown Chest");
            case Type.REQUIREMENT:
                Requirement requirement = null;
                Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(rewardId, out requirement);
                return requirement != null ? requirement.name : (string)new LocalizedString("Unknown Requirement");
            case Type.HERO_EXPERIENCE:
                string heroName = (string)new LocalizedString("Unknown Dragon");
                Dictionary<int, HeroRank> ranksHeroExperience;
                HeroRank heroExperienceChest;
                // Hero names come from the rank-1 entry of heroRanks[rewardId]. If either the hero
                // or its rank 1 is missing, the "Unknown Dragon" default is kept and still
                // formatted, for example into "Unknown Dragon Experience" in the English template.
                if (Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(rewardId, out ranksHeroExperience) && ranksHeroExperience.TryGetValue(1, out heroExperienceChest))
                {
                    heroName = heroExperienceChest.name;
                }
                return string.Format((string)new LocalizedString("{0} Experience"), heroName);
            case Type.HERO_SHARD:
                string heroNameShard = (string)new LocalizedString("Unknown Dragon");

                Dictionary<int, HeroRank> ranksHeroShard;
                HeroRank heroChest;
                if (Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(rewardId, out ranksHeroShard) && ranksHeroShard.TryGetValue(1, out heroChest))
                {
                    heroNameShard = heroChest.name;
                }
                return string.Format((string)new LocalizedString("{0} Shards"), heroNameShard);
            case Type.HERO_UNLOCK:
            // HERO_UNLOCK and HERO_HIRE share the same "Unlock {0}" name.
            case Type.HERO_HIRE:
                string heroNameUnlock = (string)new LocalizedString("Unknown Dragon");

                Dictionary<int, HeroRank> ranksHeroUnlock;
                HeroRank heroUnlock;
                if (Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(rewardId, out ranksHeroUnlock) && ranksHeroUnlock.TryGetValue(1, out heroUnlock))
                {
                    heroNameUnlock = heroUnlock.name;
                }
                return string.Format((string)new LocalizedString("Unlock {0}"), heroNameUnlock);
            case Type.CLAN_CHEST_EXPERIENCE:
                return (string)new LocalizedString("Clan experience");
            case Type.CLAN_CHEST_KEYS:
                return (string)new LocalizedString("Clan chest keys");
            // All three clan chest types resolve their name from clanChests by rewardId and share
            // one template.
            case Type.CLAN_CHEST:
            case Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST:
            case Type.CLAN_ONLY_SHARED_CLAN_CHEST:
                string clanChestName = (string)new LocalizedString("Unknown Clan Chest");
                ClanChest clanChest;
                if (Singleton<TechTreeStore>.Instance.techTree.clanChests.TryGetValue(rewardId, out clanChest))
                {
                    clanChestName = clanChest.name;
                }
                return string.Format((string)new LocalizedString("{0} chests"), clanChestName);
            // ROLL, USER_ENERGY, TROOP and NONE land here.
            default:
                return (string)new LocalizedString("Unknown Reward");
        }
    }

    /// <summary>
    /// Returns a description string, or an empty string when the type is not handled or its lookup
    /// fails. Each handled case either returns directly or breaks to the shared empty return at the
    /// end. EQUIPMENT, CHEST, ROLL, UNLOOTABLE-free types aside, RESOURCE and UNLOOTABLE_RESOURCES
    /// use the same four keys as GetName.
    /// </summary>
    public static string GetDescription(Type rewardType, int rewardId)
    {
        switch (rewardType)
        {
            case Type.JEWEL:
                return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                    GenericStrings.REWARD_DESCRIPTION_POINTS, string.Empty);
            case Type.RESOURCE:
            case Type.UNLOOTABLE_RESOURCES:
            {
                switch (rewardId)
                {
                    case 1:
                        return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                            GenericStrings.REWARD_DESCRIPTION_RES1, string.Empty);
                    case 2:
                        return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                            GenericStrings.REWARD_DESCRIPTION_RES2,
                            string.Empty);
                    case 3:
                        return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                            GenericStrings.REWARD_DESCRIPTION_RES3,
                            string.Empty);
                    case 4:
                        return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                            GenericStrings.REWARD_DESCRIPTION_RES4,
                            string.Empty);
                    default:
                        return string.Empty;
                }
            }
            case Type.ITEM:
                CounterUnit item;
                Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(rewardId, out item);
                // An item with an empty description also breaks, so callers get an empty string
                // rather than the item's blank text.
                if (item != null && !string.IsNullOrEmpty(item.description))
                {
                    return item.description;
                }
                break;
            case Type.REQUIREMENT:
                Requirement requirement;
                Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(rewardId, out requirement);
                if (requirement != null && !string.IsNullOrEmpty(requirement.description))
                {
                    return requirement.description;
                }
                break;
            case Type.HERO_EXPERIENCE:
                Dictionary<int, HeroRank> ranksHeroExperience;
                HeroRank heroExperienceChest;
                // Hero descriptions fill a generic template with the rank-1 entry's name as {0}
                // and its description as {1}.
                if (Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(rewardId, out ranksHeroExperience) && ranksHeroExperience.TryGetValue(1, out heroExperienceChest))
                {
                    return string.Format(Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                     GenericStrings.REWARD_DESCRIPTION_HERO_EXP, string.Empty), heroExperienceChest.name, heroExperienceChest.description);
                }
                break;
            case Type.HERO_SHARD:
                Dictionary<int, HeroRank> ranksHeroShard;
                HeroRank heroChest;
                if (Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(rewardId, out ranksHeroShard) && ranksHeroShard.TryGetValue(1, out heroChest))
                {
                    return string.Format(Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                    GenericStrings.REWARD_DESCRIPTION_HERO_SHARDS, string.Empty), heroChest.name, heroChest.description);
                }
                break;
            case Type.CLAN_CHEST_EXPERIENCE:
                return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                    GenericStrings.REWARD_DESCRIPTION_CLAN_CHEST_EXPERIENCE,
                    string.Empty);
            case Type.CLAN_CHEST_KEYS:
                return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                    GenericStrings.REWARD_DESCRIPTION_CLAN_CHEST_KEYS,
                    string.Empty);
            case Type.CLAN_CHEST:
                ClanChest clanChest;
                // Returns the chest's own description unformatted, unlike the two shared clan
                // chest cases below.
                if (Singleton<TechTreeStore>.Instance.techTree.clanChests.TryGetValue(rewardId, out clanChest) && clanChest != null)
                {
                    return clanChest.description;
                }
                break;
            case Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST:
                ClanChest clanChestSender;
                if (Singleton<TechTreeStore>.Instance.techTree.clanChests.TryGetValue(rewardId, out clanChestSender) && clanChestSender != null)
                {
                    return string.Format(Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(GenericStrings.REWARD_DESCRIPTION_CLAN_CHEST_KEYS,string.Empty), clanChestSender.name, clanChestSender.description);
                }
                break;
            case Type.CLAN_ONLY_SHARED_CLAN_CHEST:
                ClanChest clanChestMember;
                if (Singleton<TechTreeStore>.Instance.techTree.clanChests.TryGetValue(rewardId, out clanChestMember) && clanChestMember != null)
                {
                    return string.Format(Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(GenericStrings.REWARD_DESCRIPTION_CLAN_CHEST_KEYS, string.Empty), clanChestMember.description);
                }
                break;
            case Type.USER_ENERGY:
                return Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                    GenericStrings.REWARD_DESCRIPTION_USER_ENERGY, string.Empty);
            case Type.HERO_UNLOCK:
                Dictionary<int, HeroRank> ranksHeroUnlock;
                HeroRank heroUnlock;
                if (Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(rewardId, out ranksHeroUnlock) && ranksHeroUnlock.TryGetValue(1, out heroUnlock))
                {
                    return string.Format(Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                        GenericStrings.REWARD_DESCRIPTION_HERO_UNLOCK, string.Empty), heroUnlock.name, heroUnlock.description);
                }
                break;
            case Type.HERO_HIRE:
                Dictionary<int, HeroRank> ranksHeroHire;
                HeroRank heroHire;
                if (Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(rewardId, out ranksHeroHire) && ranksHeroHire.TryGetValue(1, out heroHire))
                {
                    return string.Format(Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                        GenericStrings.REWARD_DESCRIPTION_HERO_HIRE, string.Empty), heroHire.name, heroHire.description);
                }
                break;
            case Type.TROOP:
                Troop troop;
                Singleton<TechTreeStore>.Instance.techTree.troops.TryGetValue(rewardId, out troop);
                // A troop with an empty name is treated like a missing one. The second format
                // argument comes from TroopService.GetTroopStats rather than from the troop
                // definition.
                if (troop != null && !string.IsNullOrEmpty(troop.name))
                {
                    return string.Format(Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(
                        GenericStrings.REWARD_DESCRIPTION_TROOPS, string.Empty), troop.name, TroopService.GetTroopStats(troop).description);
                }
                break;
        }
        // Shared fallback for every case that breaks, and for EQUIPMENT, CHEST, ROLL and NONE.
        return string.Empty;
    }

    /// <summary>
    /// Returns how much of this reward the player currently holds, minus offsetAmount. Most
    /// branches clamp at 0 with Mathf.Max, but the experience and key branches do not and can
    /// return negatives. A missing store entry gives 0.
    /// </summary>
    public static int GetOwnedAmount(Type rewardType, int rewardId, int offsetAmount = 0)
    {
        switch (rewardType)
        {
            case Type.JEWEL:
                // Reads the bank account amount under key 2, or 0 if absent. For example, 150 held
                // with an offset of 200 gives max(0, -50) = 0.
                return Mathf.Max(0, Singleton<BankStore>.Instance.bankAccountAmounts.GetValueOrDefault(2, 0) - offsetAmount);
            case Type.RESOURCE:
                Resource resource;
                if (Singleton<ResourceStore>.Instance.displayedResources.TryGetValue(rewardId, out resource))
                {
                    // The resource amount is cast to int before the subtraction, which drops any
                    // fractional part.
                    return Mathf.Max(0, (int)resource.amount - offsetAmount);
                }
                break;
            case Type.ITEM:
                UserCounterUnit userItem = null;
                if (Singleton<ItemStore>.Instance.userItems.TryGetValue(rewardId, out userItem))
                {
                    return Mathf.Max(0, userItem.count - offsetAmount);
                }
                break;
            case Type.EQUIPMENT:
                UserExperienceUnit userEquipment = null;
                if (Singleton<EquipmentStore>.Instance.unitMappedUserEquipment.TryGetValue(rewardId, out userEquipment))
                {
                    return Mathf.Max(0, userEquipment.experience - offsetAmount);
                }
                break;
            case Type.CHEST:
                UserRewardContainer userRewardContainer = null;
                if (Singleton<ChestStore>.Instance.chests.TryGetValue(rewardId, out userRewardContainer))
                {
                    return Mathf.Max(0, userRewardContainer.count - offsetAmount);
                }
                break;
            case Type.REQUIREMENT:
                UserRequirement userRequirement = null;
                if (Singleton<RequirementStore>.Instance.userRequirements.TryGetValue(rewardId, out userRequirement))
                {
                    // Returns the requirement level directly and ignores offsetAmount.
                    return userRequirement.level;
                }
                break;
            // Only active heroes count. The result is experience within the current level, not
            // total experience.
            case Type.HERO_EXPERIENCE:
                UserHero heroExperience;
                if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(rewardId, out heroExperience) && heroExperience != null && heroExperience.active)
                {
                    // With no offset, the stored level start is used as-is.
                    if (offsetAmount == 0)
                    {
                        return (int) (heroExperience.experience - heroExperience.levelExperienceStart);
                    }
                    else
                    {
                        // With an offset, the level is worked out again for the reduced
                        // experience, floored at 0. For example, 1200 experience with an offset of
                        // 300 gives 900; if the range's lower level needs 800, the result is 100.
                        var offsetRange = heroExperience.LevelCurve.GetLevelRangeForExperience(Math.Max(0, heroExperience.experience - offsetAmount));
                        var offsetedStart = offsetRange.lowerLevel.experienceRequired;
                        return (int) (heroExperience.experience - offsetAmount - offsetedStart);
                    }
                }
                break;
            case Type.HERO_SHARD:
                UserHero heroShard;
                if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(rewardId, out heroShard) && heroShard != null)
                {
                    // A hero with a running rank timer measures shards past the end of the rank
                    // being reached (RankShardsEnd, or 0 if unset). Otherwise it measures past
                    // rankShardsStart.
                    var isRanking = Singleton<HeroStore>.Instance.heroRankTimers.ContainsKey(heroShard.heroType);
                    int shardsEnd;
                    if (isRanking)
                    {
                        shardsEnd = heroShard.RankShardsEnd.HasValue ? heroShard.RankShardsEnd.Value : 0;
                    }
                    else
                    {
                        shardsEnd = heroShard.rankShardsStart;
                    }
                    // For example, 50 shards, an offset of 10 and shardsEnd 30 give 10.
                    return Mathf.Max(0, heroShard.shards - offsetAmount - shardsEnd);
                }
                break;
            case Type.HERO_UNLOCK:
            case Type.HERO_HIRE:
                UserHero heroUnlock;
                if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(rewardId, out heroUnlock) && heroUnlock != null)
                {
                    // Unlock and hire count as 0 or 1. For example, an unlocked hero with an
                    // offset of 1 gives 0.
                    int unlocked = heroUnlock.unlocked ? 1 : 0;
                    return Mathf.Max(0, unlocked - offsetAmount);
                }
                break;
            case Type.CLAN_CHEST_EXPERIENCE:
                var clanChestRewardStats = Singleton<ClanRewardStore>.Instance.rewardStats.val;
                if (clanChestRewardStats != null)
                {
                    // Progress within the current clan reward level. It is not clamped and is 0
                    // when rewardStats has no value.
                    return (int) (clanChestRewardStats.experience - offsetAmount -
                                  clanChestRewardStats.levelExperienceStart);
                }
                break;
            case Type.CLAN_CHEST_KEYS:
                var clanChestRewardStatsKeys = Singleton<ClanRewardStore>.Instance.rewardStats.val;
                if (clanChestRewardStatsKeys != null)
                {
                    // Unlike most branches, this is not clamped, so it can go negative when
                    // offsetAmount exceeds the keys held.
                    return clanChestRewardStatsKeys.keys - offsetAmount;
                }
                break;
            case Type.CLAN_CHEST:
            case Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST:
            case Type.CLAN_ONLY_SHARED_CLAN_CHEST:
                // Counts every clan chest in the store, ignoring both rewardId and offsetAmount.
                return Singleton<ClanRewardStore>.Instance.chests.Count;
        }
        // Reached by ROLL, UNLOOTABLE_RESOURCES, USER_ENERGY, TROOP, NONE and every failed lookup.
        return 0;
    }

    /// <summary>
    /// Returns the upper bound that pairs with GetOwnedAmount, using -1 for no cap and 0 when
    /// nothing applies. offsetAmount only affects HERO_EXPERIENCE.
    /// </summary>
    public static int GetOwnedCap(Type rewardType, int rewardId, int offsetAmount = 0)
    {
        switch (rewardType)
        {
            case Type.JEWEL:
                return -1; //means unlimited/infinite storage
            case Type.RESOURCE:
                return -1;
            case Type.ITEM:
                CounterUnit item = null;
                if (Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(rewardId, out item))
                {
                    // The cap comes from the item definition, not the player's inventory, and is
                    // -1 when maxCount is unset.
                    return item.maxCount.HasValue ? item.maxCount.Value : -1;
                }
                break;
            case Type.EQUIPMENT:
                UserExperienceUnit userEquipment = null;
                // Owned equipment uses its own experience requirement.
                if (Singleton<EquipmentStore>.Instance.unitMappedUserEquipment.TryGetValue(rewardId, out userEquipment))
                {
                    return userEquipment.ExperienceRequired();
                }
                ExperienceUnit unit;
                ExperienceUnitLevelCurve curve;
                // Unowned equipment falls back to the experience cost of level 0 of the unit's
                // level curve.
                if (Singleton<TechTreeStore>.Instance.techTree.equipment.TryGetValue(rewardId, out unit) && Singleton<TechTreeStore>.Instance.techTree.equipmentCurves.TryGetValue(unit.levelCurveId, out curve))
                {
                    return curve.levels[0].experienceCost;
                }
                break;
            case Type.CHEST:
                return -1;
            case Type.REQUIREMENT:
                Requirement requirement = null;
                if (Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(rewardId, out requirement))
                {
                    // The cap is the number of defined levels, matching GetOwnedAmount returning
                    // the current level.
                    return requirement.levels.Count;
                }
                break;
            case Type.HERO_EXPERIENCE:
                UserHero heroExperience;
                if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(rewardId, out heroExperience) && heroExperience != null && heroExperience.active)
                {
                    // With no offset and a known end, the cap is the width of the current level.
                    // If the end is unset, even an offset of 0 takes the recompute path below.
                    if (offsetAmount == 0 && heroExperience.levelExperienceEnd.HasValue)
                    {
                        return (int) (heroExperience.levelExperienceEnd.Value - heroExperience.levelExperienceStart);
                    }
                    else
                    {
                        // Works out the level range at the reduced experience, so the cap matches
                        // the offset amount from GetOwnedAmount.
                        var offsetRange = heroExperience.LevelCurve.GetLevelRangeForExperience(Math.Max(0, heroExperience.experience - offsetAmount));
                        // A missing lower bound counts as 0 and a missing upper bound as -1.
                        var offsetedStart = offsetRange.lowerLevel != null ? offsetRange.lowerLevel.experienceRequired : 0;
                        var offsetedEnd = offsetRange.upperLevel != null ? offsetRange.upperLevel.experienceRequired : -1;
                        return (int) (offsetedEnd - offsetedStart);
                    }
                }
                break;
            case Type.HERO_SHARD:
                UserHero heroShard;
                if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(rewardId, out heroShard) && heroShard != null && heroShard.active)
                {
                    // The cap is the shard span of the current rank. For example, start 30 and end
                    // 80 give 50. Without an end it is uncapped (-1).
                    if (heroShard.RankShardsEnd.HasValue)
                    {
                        var shardsStart = heroShard.rankShardsStart;
                        var shardsEnd = heroShard.RankShardsEnd.Value;
                        return shardsEnd - shardsStart;
                    }
                    else
                    {
                        return -1;
                    }
                }
                break;
            case Type.HERO_UNLOCK:
            case Type.HERO_HIRE:
                // Pairs with the 0/1 value from GetOwnedAmount.
                return 1;
            case Type.CLAN_CHEST_EXPERIENCE:
                var chestRewardStats = Singleton<ClanRewardStore>.Instance.rewardStats.val;
                if (chestRewardStats != null)
                {
                    // With no level end, this falls through to the final return 0 rather than -1.
                    long? chestExperienceEnd = chestRewardStats.levelExperienceEnd;
                    if (chestExperienceEnd != null)
                        return (int)chestExperienceEnd.Value - (int)chestRewardStats.levelExperienceStart;
                }
                break;
            case Type.CLAN_CHEST_KEYS:
                var chestRewardStatsKeys = Singleton<ClanRewardStore>.Instance.rewardStats.val;
                if (chestRewardStatsKeys != null)
                {
                    // The key cap comes from configuration, but only once clan reward stats are
                    // loaded; otherwise it is -1.
                    return Singleton<ConfigStore>.Instance.keysForClanChest;
                }
                return -1;
            case Type.CLAN_CHEST:
            case Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST:
            case Type.CLAN_ONLY_SHARED_CLAN_CHEST:
                return -1;
        }
        // Reached by ROLL, UNLOOTABLE_RESOURCES, USER_ENERGY, TROOP, NONE and failed lookups.
        return 0;
    }

    /// <summary>
    /// Returns the level to show beside the amount and cap, or 0 for types without levels and for
    /// failed lookups. offsetAmount only changes the HERO_EXPERIENCE result.
    /// </summary>
    public static int GetCurrentLevel(Type rewardType, int rewardId, int offsetAmount = 0)
    {
        switch (rewardType)
        {
            case Type.EQUIPMENT:
                UserExperienceUnit userEquipment = null;
                if (Singleton<EquipmentStore>.Instance.unitMappedUserEquipment.TryGetValue(rewardId, out userEquipment))
                {
                    return userEquipment.level;
                }
                break;
            case Type.REQUIREMENT:
                UserRequirement userRequirement = null;
                if (Singleton<RequirementStore>.Instance.userRequirements.TryGetValue(rewardId, out userRequirement))
                {
                    return userRequirement.level;
                }
                break;
            case Type.HERO_EXPERIENCE:
                UserHero userHero;
                if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(rewardId, out userHero) && userHero != null && userHero.active)
                {
                    if (offsetAmount == 0)
                    {
                        return userHero.level;
                    }
                    else
                    {
                        // lowerId of the recomputed range is the level the hero would be at with
                        // offsetAmount removed, floored at 0 experience.
                        var offsetedLevel = userHero.LevelCurve.GetLevelRangeForExperience(Math.Max(0, userHero.experience - offsetAmount)).lowerId;
                        return offsetedLevel;
                    }
                }
                break;
            case Type.HERO_SHARD:
                UserHero heroShard;
                if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(rewardId, out heroShard) && heroShard != null && heroShard.active)
                {
                    // For shards, the hero's rank serves as the level, and only for active heroes.
                    return heroShard.heroRank;
                }
                break;
            case Type.CLAN_CHEST_EXPERIENCE:
                var clanChestRewardStats = Singleton<ClanRewardStore>.Instance.rewardStats.val;
                if (clanChestRewardStats != null)
                {
                    return clanChestRewardStats.level;
                }
                break;
            case Type.CLAN_CHEST:
            case Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST:
            case Type.CLAN_ONLY_SHARED_CLAN_CHEST:
                return 0;
        }
        // Reached by every type not listed above and by failed lookups.
        return 0;
    }

    /// <summary>
    /// True only for EQUIPMENT and ITEM, the two types whose GetRarity reads a per-definition
    /// value.
    /// </summary>
    public static bool	ShouldShowRarity(Type rewardType)
    {
        switch (rewardType)
        {
            case Type.EQUIPMENT:
            case Type.ITEM:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// EQUIPMENT and ITEM take rarity from their definitions. The other listed types return fixed
    /// tiers: 2, 3, 4 or 5.
    /// </summary>
    public static int GetRarity(Type rewardType, int rewardId)
    {
        switch (rewardType)
        {
            case Type.EQUIPMENT:
                ExperienceUnit equipment;
                if (Singleton<TechTreeStore>.Instance.techTree.equipment.TryGetValue(rewardId, out equipment))
                {
                    return equipment.rarity;
                }
                break;
            case Type.ITEM:
                CounterUnit item;
                if (Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(rewardId, out item))
                {
                    return item.rarity;
                }
                break;
            case Type.CLAN_CHEST_EXPERIENCE:
                return 2;
            case Type.REQUIREMENT:
            case Type.CLAN_CHEST_KEYS:
                return 3;
            case Type.JEWEL:
                return 4;
            case Type.HERO_SHARD:
            case Type.HERO_UNLOCK:
			case Type.HERO_HIRE:
                return 5;
        }
        // Default tier for unlisted types and for EQUIPMENT or ITEM ids that are not found.
        return 1;
    }

    /// <summary>
    /// Returns a short value label for a reward card. Hero unlock and hire get "NEW". Items are
    /// formatted by their counter unit type, and everything else gets an empty string.
    /// </summary>
    public static string GetValue(Type rewardType, int rewardId)
    {
        switch (rewardType)
        {
            case Type.HERO_UNLOCK:
            case Type.HERO_HIRE:
            {
                return (string)new LocalizedString("NEW");
            }
            case Type.ITEM:
            {
                CounterUnit item;
                Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(rewardId, out item);
                if (item == null)
                {
                    return string.Empty;
                }
                // The branch depends on the item definition's type, and each branch casts to the
                // subclass that carries the value it formats.
                switch (item.type)
                {
                    // DragonFood shows its DisplayValue as an XP figure, for example "{0} XP"
                    // filled with the formatted number.
                    case CounterUnitType.DragonFood:
                        var foodItem = item as InventoryCounterUnit;
                        return string.Format((string)new LocalizedString("{0} XP"),
                            KrakenUtility.FormatDecimal((long) foodItem.DisplayValue, true, true));
                    case CounterUnitType.PveEnergy:
                    case CounterUnitType.ResourceToken:
                    case CounterUnitType.PointsToken:
                        var tokenItem = item as InventoryCounterUnit;
                        return KrakenUtility.FormatDecimal((long) tokenItem.DisplayValue, true, true);
                    // Speedups and shields treat DisplayValue as seconds and show it as an
                    // abbreviated time span.
                    case CounterUnitType.SpeedupToken:
                    case CounterUnitType.Shield:
                        var speedupItem = item as InventoryCounterUnit;
                        return KrakenUtility.FormatAbbreviatedTimeSpan(
                            TimeSpan.FromSeconds(speedupItem.DisplayValue), true, 0);
                    // Relics show their star count, formatted with different flags from the other
                    // numeric labels.
                    case CounterUnitType.Relic:
                        var relicItem = item as RelicCounterUnit;
                        return KrakenUtility.FormatDecimal(relicItem.stars, false, false);
                    default:
                        return string.Empty;
                }
            }
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Looks up the per-type order in the RewardDisplayOrder asset. A type missing from
    /// sortOrderByType ranks as 0.
    /// </summary>
    public static int GetRewardTypeSortRank(Type rewardType)
    {
        return SingletonScriptableObject<RewardDisplayOrder>.Instance.sortOrderByType.GetValueOrDefault(rewardType);
    }

    /// <summary>
    /// Ranks rewards within one type. It reads a different definition field for each type:
    /// sortType, sortingOrder or sortRank. Unknown ids and other types give 0.
    /// </summary>
    public static int GetSortRank(Type rewardType, int rewardId)
    {
        switch (rewardType)
        {
            case Type.ITEM:
                CounterUnit item = null;
                Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(rewardId, out item);
                return item != null ? item.sortType : 0;
            case Type.EQUIPMENT:
                ExperienceUnit equipment = null;
                Singleton<TechTreeStore>.Instance.techTree.equipment.TryGetValue(rewardId, out equipment);
                return equipment != null ? equipment.sortType : 0;
            case Type.CHEST:
                RewardContainer container = null;
                Singleton<TechTreeStore>.Instance.techTree.rewardContainers.TryGetValue(rewardId, out container);
                return container != null ? container.sortingOrder : 0;
            case Type.REQUIREMENT:
                Requirement requirement = null;
                Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(rewardId, out requirement);
                return requirement != null ? requirement.sortRank : 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Only relic items have stars. Any other type, a missing item or a non-relic item gives 0.
    /// </summary>
    public static int GetStars(Type rewardType, int rewardId)
    {
        switch (rewardType)
        {
            case Type.ITEM:
                CounterUnit item;
                Singleton<TechTreeStore>.Instance.techTree.items.TryGetValue(rewardId, out item);
                if (item != null && item is RelicCounterUnit)
                {
                    return ((RelicCounterUnit) item).stars;
                }
                break;
        }
        return 0;
    }

    /// <summary>
    /// Only HERO_SHARD has a biome, taken from tier 1 of heroTiers[rewardId]. A missing or null
    /// tier map or tier gives 0.
    /// </summary>
    public static int GetBiome(Type rewardType, int rewardId)
    {
        switch (rewardType)
        {
            case Type.HERO_SHARD:
                Dictionary<int, HeroTier> tiers = null;
                if (Singleton<TechTreeStore>.Instance.techTree.heroTiers.TryGetValue(rewardId, out tiers))
                {
                    if (tiers != null)
                    {
                        HeroTier tier;
                        if (tiers.TryGetValue(1, out tier))
                        {
                            if (tier != null)
                            {
                                return tier.biome;
                            }
                        }
                    }
                }
                break;
        }
        return 0;
    }

    /// <summary>
    /// Previews are off for the two shared clan chest types and for troops; every other type allows
    /// one.
    /// </summary>
    public static bool CanPreview(Type rewardType)
    {
        return rewardType != Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST
            && rewardType != Type.CLAN_ONLY_SHARED_CLAN_CHEST
            && rewardType != Type.TROOP;
    }

    /// <summary>
    /// TROOP is the only type that cannot be revealed.
    /// </summary>
    public static bool CanReveal(Type rewardType)
    {
        return rewardType != Type.TROOP;
    }
}
