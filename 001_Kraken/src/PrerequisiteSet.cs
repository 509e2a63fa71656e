/*
 * Decides whether the current player meets a set of unlock conditions, with one condition tree per
 * category such as tech requirements, hero stats, items, land, troops, quests and clan rank. Each
 * Are...Met check parses its tree once to learn which ids it refers to. It then copies the
 * player's current numbers for those ids from the matching store into a static dictionary shared
 * by all instances, and evaluates the tree against it. AreMet runs the checks in a fixed order and
 * stops at the first failure, which may leave a message in failureMessage. Merge combines two sets
 * so that both must hold, and PrerequisiteSetConverter builds instances from JSON.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using Newtonsoft.Json;
using UnityEngine;

[JsonConverterAttribute(typeof(PrerequisiteSetConverter))]
[Serializable]
public class PrerequisiteSet
{
	/// <summary>
	/// Scratch map from requirement id to the player's level, shared by every instance;
	/// AreRequirementsMet clears and refills it on each call, so its contents mean something only
	/// during that call. Each static map below plays the same role for its category.
	/// </summary>
	private static Dictionary<int, int> requirementMetValues = new Dictionary<int, int>();

	/// <summary>
	/// Condition tree for this category; when it is null the category imposes nothing and its check
	/// returns true. The same holds for every other BasePrerequisite field here.
	/// </summary>
	public JALMELIO.Prerequisite.BasePrerequisite requirements;

	private static Dictionary<int, int> heroLevelMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite heroLevels;

	private static Dictionary<int, int> heroShardMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite heroShards;

	private static Dictionary<int, int> heroRankMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite heroRanks;

	private static Dictionary<int, int> heroTierMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite heroTiers;

	private static Dictionary<int, int> heroRelicMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite heroRelics;

	private static Dictionary<int, int> heroDefencesMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite heroDefences;

	private static Dictionary<int, int> itemsOwnedValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite itemsOwned;

	private static Dictionary<int, int> landStateMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite landStates;

	private static Dictionary<int, int> troopsOwnedMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite troopsOwned;

	private static Dictionary<int, int> troopsInjuredMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite troopsInjured;

	private static Dictionary<int, int> questsUncollectedMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite questsUncollected;

	private static Dictionary<int, int> clanRankMetValues = new Dictionary<int, int>();

	public JALMELIO.Prerequisite.BasePrerequisite clanRanks;

	/// <summary>
	/// Set only when a check fails with showFailure true; AreMet resets it to null after a full
	/// pass, but a failure with showFailure false or an incompatible set leaves the previous text
	/// in place.
	/// </summary>
	[NonSerialized]
	public string failureMessage;

	/// <summary>
	/// Only AreRequirementsMet fills this and the next two fields, and only when the failing id is
	/// found in the tech tree; the other checks leave them untouched.
	/// </summary>
	[NonSerialized]
	public RequirementType failureRequirementType;

	[NonSerialized]
	public int failureRequirementId;

	[NonSerialized]
	public int failureRequirementValue;

	/// <summary>
	/// Ids referenced by the requirements tree, filled by Parse on the first check and reused
	/// afterwards; assigning a new tree to requirements later does not rebuild it. Each key set
	/// below follows the same pattern for its category.
	/// </summary>
	[NonSerialized]
	private HashSet<int> _requirementKeys;

	[NonSerialized]
	private HashSet<int> _heroLevelKeys;

	[NonSerialized]
	private HashSet<int> _heroShardKeys;

	[NonSerialized]
	private HashSet<int> _heroRankKeys;

	[NonSerialized]
	private HashSet<int> _heroTierKeys;

	[NonSerialized]
	private HashSet<int> _heroRelicKeys;

	[NonSerialized]
	private HashSet<int> _heroDefenceKeys;

	[NonSerialized]
	private HashSet<int> _itemsOwnedKeys;

	[NonSerialized]
	private HashSet<int> _landStateKeys;

	[NonSerialized]
	private HashSet<int> _troopsOwnedKeys;

	[NonSerialized]
	private HashSet<int> _troopsInjuredKeys;

	[NonSerialized]
	private HashSet<int> _questsUncollectedKeys;

	[NonSerialized]
	private HashSet<int> _clanRanksKeys;

	/// <summary>
	/// Property names PrerequisiteSetConverter accepts; any other key in the JSON object marks the
	/// set incompatible.
	/// </summary>
	[NonSerialized]
	public static readonly HashSet<string> SUPPORTED_PROPERTIES = new HashSet<string>{"requirements", "hero_levels", "hero_shards", "hero_ranks", "hero_tiers", "hero_relics", "hero_defences", "items_owned", "land_states", "troops_owned", "troops_injured", "quests_uncollected", "clan_ranks"};

	/// <summary>
	/// PrerequisiteSetConverter sets this to false when the JSON held an unsupported key, and
	/// AreMet then returns false before running any check.
	/// </summary>
	public bool compatible = true;

	/// <summary>
	/// Compares tech tree requirements with the player's levels from RequirementStore; on failure
	/// it can look the failing id up in the tech tree to build the message and fill the failure
	/// fields.
	/// </summary>
	public bool AreRequirementsMet(bool showFailure = true)
	{
		int key = 0;
		int value = 0;
		if (this.requirements != null)
		{
			if (this._requirementKeys == null)
			{
				this._requirementKeys = new HashSet<int>();
				this.requirements.Parse(ref this._requirementKeys);
			}
			// Clearing first matters because the map still holds values from the previous call,
			// possibly made by another instance.
			PrerequisiteSet.requirementMetValues.Clear();
			UserRequirement userRequirement = null;
			using (HashSet<int>.Enumerator enumerator = this._requirementKeys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					// Ids the player has no record for are left out of the map rather than set to
					// zero.
					if (Singleton<RequirementStore>.Instance.userRequirements.TryGetValue(current, out userRequirement))
					{
						PrerequisiteSet.requirementMetValues[current] = userRequirement.level;
					}
				}
			}
			// After a failed Eval the code uses key as the id that failed and value as the level
			// shown in the message.
			if (!this.requirements.Eval(PrerequisiteSet.requirementMetValues, ref key, ref value))
			{
				if (showFailure)
				{
					Requirement requirement;
					if (Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(key, out requirement))
					{
						this.failureMessage = string.Format(new LocalizedString("{0} lvl {1}"), requirement.name, value);
						this.failureRequirementType = requirement.type;
						this.failureRequirementId = requirement.id;
						this.failureRequirementValue = value;
					}
					else
					{
						this.failureMessage = new LocalizedString("Unknown Requirement Failure.");
					}
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Same pattern as AreRequirementsMet, using each owned hero's level from HeroStore; the
	/// message names the hero found by HeroTier.GetHeroTier(key, 1).
	/// </summary>
	public bool AreHeroLevelsMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.heroLevels != null)
		{
			if (this._heroLevelKeys == null)
			{
				this._heroLevelKeys = new HashSet<int>();
				this.heroLevels.Parse(ref this._heroLevelKeys);
			}
			PrerequisiteSet.heroLevelMetValues.Clear();
			UserHero value = null;
			using (HashSet<int>.Enumerator enumerator = this._heroLevelKeys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					// Heroes the player does not own get no entry in the map.
					if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(current, out value))
					{
						PrerequisiteSet.heroLevelMetValues[current] = value.level;
					}
				}
			}
			if (!this.heroLevels.Eval(PrerequisiteSet.heroLevelMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					HeroTier heroTier = HeroTier.GetHeroTier(key, 1);
					if (heroTier != null)
					{
						this.failureMessage = string.Format(new LocalizedString("{0} lvl {1}"), heroTier.name, id);
					}
					else
					{
						this.failureMessage = new LocalizedString("Unknown Hero Level Failure.");
					}
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Same as AreHeroLevelsMet, but compares each owned hero's shard count.
	/// </summary>
	public bool AreHeroShardsMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.heroShards != null)
		{
			if (this._heroShardKeys == null)
			{
				this._heroShardKeys = new HashSet<int>();
				this.heroShards.Parse(ref this._heroShardKeys);
			}
			PrerequisiteSet.heroShardMetValues.Clear();
			UserHero value = null;
			using (HashSet<int>.Enumerator enumerator = this._heroShardKeys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(current, out value))
					{
						PrerequisiteSet.heroShardMetValues[current] = value.shards;
					}
				}
			}
			if (!this.heroShards.Eval(PrerequisiteSet.heroShardMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					HeroTier heroTier = HeroTier.GetHeroTier(key, 1);
					if (heroTier != null)
					{
						this.failureMessage = string.Format(new LocalizedString("{0} shards {1}"), heroTier.name, id);
					}
					else
					{
						this.failureMessage = new LocalizedString("Unknown Hero Shard Failure.");
					}
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Same as AreHeroLevelsMet, but compares each owned hero's heroRank value.
	/// </summary>
	public bool AreHeroRanksMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.heroRanks != null)
		{
			if (this._heroRankKeys == null)
			{
				this._heroRankKeys = new HashSet<int>();
				this.heroRanks.Parse(ref this._heroRankKeys);
			}
			PrerequisiteSet.heroRankMetValues.Clear();
			UserHero value = null;
			using (HashSet<int>.Enumerator enumerator = this._heroRankKeys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(current, out value))
					{
						PrerequisiteSet.heroRankMetValues[current] = value.heroRank;
					}
				}
			}
			if (!this.heroRanks.Eval(PrerequisiteSet.heroRankMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					HeroTier heroTier = HeroTier.GetHeroTier(key, 1);
					if (heroTier != null)
					{
						this.failureMessage = string.Format(new LocalizedString("{0} rank {1}"), heroTier.name, id);
					}
					else
					{
						this.failureMessage = new LocalizedString("Unknown Hero Rank Failure.");
					}
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Same as AreHeroLevelsMet, but compares each owned hero's heroTier value.
	/// </summary>
	public bool AreHeroTiersMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.heroTiers != null)
		{
			if (this._heroTierKeys == null)
			{
				this._heroTierKeys = new HashSet<int>();
				this.heroTiers.Parse(ref this._heroTierKeys);
			}
			PrerequisiteSet.heroTierMetValues.Clear();
			UserHero value = null;
			using (HashSet<int>.Enumerator enumerator = this._heroTierKeys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(current, out value))
					{
						PrerequisiteSet.heroTierMetValues[current] = value.heroTier;
					}
				}
			}
			if (!this.heroTiers.Eval(PrerequisiteSet.heroTierMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					HeroTier heroTier = HeroTier.GetHeroTier(key, 1);
					if (heroTier != null)
					{
						this.failureMessage = string.Format(new LocalizedString("{0} tier {1}"), heroTier.name, id);
					}
					else
					{
						this.failureMessage = new LocalizedString("Unknown Hero Tier Failure.");
					}
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Same as AreHeroLevelsMet, but compares each owned hero's relicsFilled count.
	/// </summary>
	public bool AreHeroRelicsMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.heroRelics != null)
		{
			if (this._heroRelicKeys == null)
			{
				this._heroRelicKeys = new HashSet<int>();
				this.heroRelics.Parse(ref this._heroRelicKeys);
			}
			PrerequisiteSet.heroRelicMetValues.Clear();
			UserHero value = null;
			using (HashSet<int>.Enumerator enumerator = this._heroRelicKeys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(current, out value))
					{
						PrerequisiteSet.heroRelicMetValues[current] = value.relicsFilled;
					}
				}
			}
			if (!this.heroRelics.Eval(PrerequisiteSet.heroRelicMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					HeroTier heroTier = HeroTier.GetHeroTier(key, 1);
					if (heroTier != null)
					{
						this.failureMessage = string.Format(new LocalizedString("{0} relic {1}"), heroTier.name, id);
					}
					else
					{
						this.failureMessage = new LocalizedString("Unknown Hero Relic Failure.");
					}
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Compares defending status as a number: 1 when the hero is defending, 0 when not, and no
	/// entry for heroes the player does not own.
	/// </summary>
	public bool AreHeroDefencesMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.heroDefences != null)
		{
			if (this._heroDefenceKeys == null)
			{
				this._heroDefenceKeys = new HashSet<int>();
				this.heroDefences.Parse(ref this._heroDefenceKeys);
			}
			PrerequisiteSet.heroDefencesMetValues.Clear();
			UserHero value = null;
			using (HashSet<int>.Enumerator enumerator = this._heroDefenceKeys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					if (Singleton<HeroStore>.Instance.userHeroes.TryGetValue(current, out value))
					{
						PrerequisiteSet.heroDefencesMetValues[current] = (value.defending ? 1 : 0);
					}
				}
			}
			if (!this.heroDefences.Eval(PrerequisiteSet.heroDefencesMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					HeroTier heroTier = HeroTier.GetHeroTier(key, 1);
					if (heroTier != null)
					{
						this.failureMessage = string.Format(new LocalizedString("{0} lvl {1}"), heroTier.name, id);
					}
					else
					{
						this.failureMessage = new LocalizedString("Unknown Hero Defences Failure.");
					}
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Compares item counts from ItemStore; the failure message names the item found in the tech
	/// tree's item table.
	/// </summary>
	public bool AreItemsOwnedMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.itemsOwned != null)
		{
			if (this._itemsOwnedKeys == null)
			{
				this._itemsOwnedKeys = new HashSet<int>();
				this.itemsOwned.Parse(ref this._itemsOwnedKeys);
			}
			PrerequisiteSet.itemsOwnedValues.Clear();
			UserCounterUnit value = null;
			using (HashSet<int>.Enumerator enumerator = this._itemsOwnedKeys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					if (Singleton<ItemStore>.Instance.userItems.TryGetValue(current, out value))
					{
						PrerequisiteSet.itemsOwnedValues[current] = value.count;
					}
					else
					{
						// Unlike the hero checks, ids missing from ItemStore are written as 0, so
						// a condition on an unowned item sees a count of zero.
						PrerequisiteSet.itemsOwnedValues[current] = 0;
					}
				}
			}
			if (!this.itemsOwned.Eval(PrerequisiteSet.itemsOwnedValues, ref key, ref id))
			{
				if (showFailure)
				{
					CounterUnit item = Singleton<TechTreeStore>.Instance.techTree.items.GetValueOrNull(key, false);
					if (item != null)
					{
						this.failureMessage = string.Format(new LocalizedString("{0} count {1}"), item.name, id);
					}
					else
					{
						this.failureMessage = new LocalizedString("Unknown City Failure.");
					}
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Compares one combined number per land id, taken from LandStore; land ids the player has no
	/// state for get no entry.
	/// </summary>
	public bool AreLandStatesMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.landStates != null)
		{
			if (this._landStateKeys == null)
			{
				this._landStateKeys = new HashSet<int>();
				this.landStates.Parse(ref this._landStateKeys);
			}
			PrerequisiteSet.landStateMetValues.Clear();
			UserLandState value = null;
			using (HashSet<int>.Enumerator enumerator = this._landStateKeys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					if (Singleton<LandStore>.Instance.userLandStates.TryGetValue(current, out value))
					{
						// The state, building level and PvE index are summed into one value, with
						// null levels counted as 0; for example state 2 with building level 3 and
						// no PvE index gives 5.
						PrerequisiteSet.landStateMetValues[current] = (int)value.state;
						PrerequisiteSet.landStateMetValues[current] += value.buildingLevel.GetValueOrDefault();
						PrerequisiteSet.landStateMetValues[current] += value.landPveIndex.GetValueOrDefault();
					}
				}
			}
			// No lookup is done for the failing id here, so only a generic message is set.
			if (!this.landStates.Eval(PrerequisiteSet.landStateMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					this.failureMessage = new LocalizedString("Unknown City Failure.");
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Compares troop counts from TroopStore, where id 0 stands for the total of all troop types.
	/// </summary>
	public bool AreTroopsOwnedMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.troopsOwned != null)
		{
			if (this._troopsOwnedKeys == null)
			{
				this._troopsOwnedKeys = new HashSet<int>();
				this.troopsOwned.Parse(ref this._troopsOwnedKeys);
			}
			PrerequisiteSet.troopsOwnedMetValues.Clear();
			// When id 0 is referenced, every troop type is loaded and summed because the total
			// needs them all; otherwise only the referenced types are read.
			if (this._troopsOwnedKeys.Contains(0))
			{
				ulong totalTroops = 0uL;
				using (Dictionary<int, ulong>.Enumerator enumerator = Singleton<TroopStore>.Instance.allTroops.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						KeyValuePair<int, ulong> current = enumerator.Current;
						// Store counts are ulong but map values are int, so any count at or above
						// int.MaxValue is stored as int.MaxValue.
						PrerequisiteSet.troopsOwnedMetValues[current.Key] = ((current.Value < int.MaxValue) ? ((int)current.Value) : int.MaxValue);
						totalTroops += current.Value;
					}
				}
				// For example, counts of 3,000,000,000 and 5 give a first entry of 2,147,483,647
				// and a total of 3,000,000,005, which is also stored as 2,147,483,647.
				PrerequisiteSet.troopsOwnedMetValues[0] = ((totalTroops < int.MaxValue) ? ((int)totalTroops) : int.MaxValue);
			}
			else
			{
				ulong troopCount = 0uL;
				using (HashSet<int>.Enumerator enumerator2 = this._troopsOwnedKeys.GetEnumerator())
				{
					while (enumerator2.MoveNext())
					{
						int current2 = enumerator2.Current;
						if (Singleton<TroopStore>.Instance.allTroops.TryGetValue(current2, out troopCount))
						{
							PrerequisiteSet.troopsOwnedMetValues[current2] = ((troopCount < int.MaxValue) ? ((int)troopCount) : int.MaxValue);
						}
					}
				}
			}
			if (!this.troopsOwned.Eval(PrerequisiteSet.troopsOwnedMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					this.failureMessage = new LocalizedString("Unknown Troop Owned Failure.");
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Compares injured troops plus troops currently healing, per type, with id 0 again meaning the
	/// overall total.
	/// </summary>
	public bool AreTroopsInjuredMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.troopsInjured != null)
		{
			if (this._troopsInjuredKeys == null)
			{
				this._troopsInjuredKeys = new HashSet<int>();
				this.troopsInjured.Parse(ref this._troopsInjuredKeys);
			}
			PrerequisiteSet.troopsInjuredMetValues.Clear();
			if (this._troopsInjuredKeys.Contains(0))
			{
				ulong totalInjured = 0uL;
				using (Dictionary<int, ulong>.Enumerator enumerator = Singleton<TroopStore>.Instance.allInjuredTroops.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						KeyValuePair<int, ulong> current = enumerator.Current;
						PrerequisiteSet.troopsInjuredMetValues[current.Key] = ((current.Value < int.MaxValue) ? ((int)current.Value) : int.MaxValue);
						totalInjured += current.Value;
					}
				}
				// Healing amounts are added on top of the injured counts; healing entries with a
				// key of 0 or below go only into the total, not into a per-type entry.
				using (Dictionary<int, TroopHealing>.Enumerator enumerator2 = Singleton<TroopStore>.Instance.troopHealings.GetEnumerator())
				{
					while (enumerator2.MoveNext())
					{
						KeyValuePair<int, TroopHealing> current2 = enumerator2.Current;
						if (current2.Key > 0)
						{
							// GetValueOrDefault gives 0 for a type that is healing but has no
							// injured entry; for example 10 injured and 4 healing give 14.
							ulong injuredAndHealing = (ulong)PrerequisiteSet.troopsInjuredMetValues.GetValueOrDefault(current2.Key, 0) + current2.Value.amount;
							PrerequisiteSet.troopsInjuredMetValues[current2.Key] = ((injuredAndHealing < int.MaxValue) ? ((int)injuredAndHealing) : int.MaxValue);
						}
						totalInjured += current2.Value.amount;
					}
				}
				PrerequisiteSet.troopsInjuredMetValues[0] = ((totalInjured < int.MaxValue) ? ((int)totalInjured) : int.MaxValue);
			}
			else
			{
				ulong injuredCount = 0uL;
				TroopHealing troopHealing = null;
				// Without id 0 only the referenced types are read, and each gets an entry from
				// injured troops, from healing, or from both added together.
				foreach (int current3 in this._troopsInjuredKeys)
				{
					if (Singleton<TroopStore>.Instance.allInjuredTroops.TryGetValue(current3, out injuredCount))
					{
						PrerequisiteSet.troopsInjuredMetValues[current3] = ((injuredCount < int.MaxValue) ? ((int)injuredCount) : int.MaxValue);
					}
					if (Singleton<TroopStore>.Instance.troopHealings.TryGetValue(current3, out troopHealing))
					{
						ulong injuredAndHealing = (ulong)PrerequisiteSet.troopsInjuredMetValues.GetValueOrDefault(current3, 0) + troopHealing.amount;
						PrerequisiteSet.troopsInjuredMetValues[current3] = ((injuredAndHealing < int.MaxValue) ? ((int)injuredAndHealing) : int.MaxValue);
					}
				}
			}
			if (!this.troopsInjured.Eval(PrerequisiteSet.troopsInjuredMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					this.failureMessage = new LocalizedString("Unknown Troop Injured Failure.");
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Compares each city quest's uncollected level from QuestStore, using 0 for quests that have
	/// none.
	/// </summary>
	public bool AreQuestsUncollectedMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.questsUncollected != null)
		{
			if (this._questsUncollectedKeys == null)
			{
				this._questsUncollectedKeys = new HashSet<int>();
				this.questsUncollected.Parse(ref this._questsUncollectedKeys);
			}
			PrerequisiteSet.questsUncollectedMetValues.Clear();
			// Every city quest is loaded, not only the referenced ids.
			using (List<CityQuest>.Enumerator enumerator = Singleton<QuestStore>.Instance.cityQuests.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					CityQuest current = enumerator.Current;
					PrerequisiteSet.questsUncollectedMetValues[current.questId] = ((!current.uncollectedLevel.HasValue) ? 0 : current.uncollectedLevel.Value);
				}
			}
			// Then every referenced id is given an entry, 0 when no city quest matched, so each
			// parsed id has a value in the map.
			foreach (int current2 in this._questsUncollectedKeys)
			{
				PrerequisiteSet.questsUncollectedMetValues[current2] = PrerequisiteSet.questsUncollectedMetValues.GetValueOrDefault(current2, 0);
			}
			if (!this.questsUncollected.Eval(PrerequisiteSet.questsUncollectedMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					this.failureMessage = new LocalizedString("Unknown Uncollected Quest Failure.");
				}
				return false;
			}
		}
		return true;
	}

	public bool AreClanRanksMet(bool showFailure = true)
	{
		int key = 0;
		int id = 0;
		if (this.clanRanks != null)
		{
			if (this._clanRanksKeys == null)
			{
				this._clanRanksKeys = new HashSet<int>();
				this.clanRanks.Parse(ref this._clanRanksKeys);
			}
			// rank stays -1 when groupInfo.val is null.
			int rank = -1;
			if (Singleton<GroupStore>.Instance.groupInfo.val != null)
			{
				// A PENDING role is counted as JUNIORY_ASSOCIATE_PEON; any other role is used as
				// its numeric value.
				rank = (int)((Singleton<GroupStore>.Instance.groupInfo.val.role != Role.PENDING) ? Singleton<GroupStore>.Instance.groupInfo.val.role : Role.JUNIORY_ASSOCIATE_PEON);
			}
			PrerequisiteSet.clanRankMetValues.Clear();
			// Every parsed id is first set to 0, then id 0 is overwritten with the rank, so only
			// id 0 carries the player's rank.
			foreach (int current in this._clanRanksKeys)
			{
				PrerequisiteSet.clanRankMetValues[current] = 0;
			}
			PrerequisiteSet.clanRankMetValues[0] = rank;
			if (!this.clanRanks.Eval(PrerequisiteSet.clanRankMetValues, ref key, ref id))
			{
				if (showFailure)
				{
					// rank is the numeric role value, so the message shows a number rather than a
					// rank name.
					this.failureMessage = string.Format(new LocalizedString("player rank is {0} instead of {1}"), rank, id);
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Runs the checks in the order below and returns at the first false, so failureMessage
	/// describes only the first failing category; it is reset to null only when every check passes.
	/// </summary>
	public bool AreMet(bool showFailure = true)
	{
		// An incompatible set fails before any check and without setting failureMessage.
		if (!this.compatible)
		{
			return false;
		}
		if (!this.AreRequirementsMet(showFailure))
		{
			return false;
		}
		if (!this.AreHeroLevelsMet(showFailure))
		{
			return false;
		}
		if (!this.AreHeroShardsMet(showFailure))
		{
			return false;
		}
		if (!this.AreHeroRanksMet(showFailure))
		{
			return false;
		}
		if (!this.AreHeroTiersMet(showFailure))
		{
			return false;
		}
		if (!this.AreHeroRelicsMet(showFailure))
		{
			return false;
		}
		if (!this.AreHeroDefencesMet(showFailure))
		{
			return false;
		}
		if (!this.AreItemsOwnedMet(showFailure))
		{
			return false;
		}
		if (!this.AreLandStatesMet(showFailure))
		{
			return false;
		}
		if (!this.AreTroopsOwnedMet(showFailure))
		{
			return false;
		}
		if (!this.AreTroopsInjuredMet(showFailure))
		{
			return false;
		}
		if (!this.AreQuestsUncollectedMet(showFailure))
		{
			return false;
		}
		if (!this.AreClanRanksMet(showFailure))
		{
			return false;
		}
		this.failureMessage = null;
		return true;
	}

	/// <summary>
	/// A null set counts as met.
	/// </summary>
	public static bool ArePrerequisitesMet(PrerequisiteSet preReqs, bool showFailure = true)
	{
		return preReqs == null || preReqs.AreMet(showFailure);
	}

	/// <summary>
	/// Wraps both trees in an ALL set so both must hold; the result is never null, even when one or
	/// both inputs are null, in which case the set holds those null entries.
	/// </summary>
	private static JALMELIO.Prerequisite.BasePrerequisite MergePrerequisites(JALMELIO.Prerequisite.BasePrerequisite leftItem, JALMELIO.Prerequisite.BasePrerequisite rightItem)
	{
		return new JALMELIO.Prerequisite.SetPrerequisite
		{
			type = JALMELIO.Prerequisite.PrerequisiteType.ALL,
			prerequisites = new List<JALMELIO.Prerequisite.BasePrerequisite>
			{
				leftItem,
				rightItem
			}
		};
	}

	/// <summary>
	/// The merged set is compatible only when both inputs are, so a false flag on either input
	/// carries over.
	/// </summary>
	public static PrerequisiteSet Merge(PrerequisiteSet left, PrerequisiteSet right)
	{
		// When one side is null the other instance itself is returned, not a copy, so later
		// changes to the result affect that input.
		if (left == null)
		{
			return right;
		}
		if (right == null)
		{
			return left;
		}
		// The new instance has its own empty key caches, so the merged trees are parsed on its
		// first check.
		return new PrerequisiteSet
		{
			clanRanks = PrerequisiteSet.MergePrerequisites(left.clanRanks, right.clanRanks),
			heroLevels = PrerequisiteSet.MergePrerequisites(left.heroLevels, right.heroLevels),
			heroShards = PrerequisiteSet.MergePrerequisites(left.heroShards, right.heroShards),
			heroRanks = PrerequisiteSet.MergePrerequisites(left.heroRanks, right.heroRanks),
			heroTiers = PrerequisiteSet.MergePrerequisites(left.heroTiers, right.heroTiers),
			heroRelics = PrerequisiteSet.MergePrerequisites(left.heroRelics, right.heroRelics),
			heroDefences = PrerequisiteSet.MergePrerequisites(left.heroDefences, right.heroDefences),
			itemsOwned = PrerequisiteSet.MergePrerequisites(left.itemsOwned, right.itemsOwned),
			landStates = PrerequisiteSet.MergePrerequisites(left.landStates, right.landStates),
			questsUncollected = PrerequisiteSet.MergePrerequisites(left.questsUncollected, right.questsUncollected),
			requirements = PrerequisiteSet.MergePrerequisites(left.requirements, right.requirements),
			troopsOwned = PrerequisiteSet.MergePrerequisites(left.troopsOwned, right.troopsOwned),
			troopsInjured = PrerequisiteSet.MergePrerequisites(left.troopsInjured, right.troopsInjured),
			compatible = left.compatible && right.compatible
		};
	}
}
