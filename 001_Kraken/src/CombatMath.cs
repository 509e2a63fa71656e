/*
 * Static helpers that turn a march (troop id mapped to unit count, plus a list of hero types) into
 * march speed, attack, carry and gathering rate. Each troop id is looked up in the tech tree. Each
 * figure is then run through AttributeStore queries with per-troop, per-biome or per-hero-biome
 * targets. CalculateAttack reuses CalculateMarchStats with no site. Both attack paths share
 * GetAttackMultiplier for the hero and biome bonus.
 */
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine;

public class CombatMath
{
	/// <summary>
	/// Starts from the general march speed query. If there is at least one troop, that value is
	/// replaced by the slowest troop's own speed. The result is then multiplied by the smallest
	/// per-hero-biome factor. For example, troops at 3 and 5 with biome factors 1.2 and 0.9 give 3
	/// × 0.9 = 2.7.
	/// </summary>
	public static float CalculateMarchSpeed(
		IDictionary<int,
		ulong> troops,
		List<int> heroTypes,
		AttributeContext context)
	{
		var general = AttributeType.MARCH_SPEED;
		float speed = AttributeStore.Instance.Query(
			general,
			ConfigStore.Instance.GameConfig.val.marchSpeedBase,
			context,
			AttributeTarget.GENERAL,
			AttributeModifier.ALL);
		// Null means no troop seen yet, so the first troop's speed is compared with itself.
		float? slowestTroop = null;
		foreach(KeyValuePair<int, ulong> troopPair in troops)
		{
			Troop troop =
				TechTreeStore.Instance.techTree.troops[troopPair.Key];
			float newSpeed =
				TroopService.GetTroopAttributeSingle(
					troop,
					general);
			slowestTroop = Mathf.Min(
				slowestTroop ?? newSpeed,
				newSpeed);
		}
		if (null != slowestTroop)
		{
			speed = (float)slowestTroop;
		}
		// Deduplicating biomes means two heroes from one biome are queried only once.
		HashSet<int> representedBiomes = new HashSet<int>();
		foreach (int heroId in heroTypes)
		{
			int heroBiome = HeroService.GetHeroBiome(heroId);
			representedBiomes.Add(heroBiome);
		}
		float? slowestHeroBiome = null;
		foreach (int biome in representedBiomes)
		{
			float newSpeed =
				AttributeStore.Instance.QuerySingleIndexed(
					general,
					1.0f,
					context,
					AttributeTarget.GENERAL,
					AttributeModifier.ALL,
					AttributeTarget.PER_HERO_BIOME,
					biome);
			slowestHeroBiome = Mathf.Min(
				slowestHeroBiome ?? newSpeed,
				newSpeed);
		}
		if (null != slowestHeroBiome)
		{
			speed *= (float)slowestHeroBiome;
		}
		return speed;
	}

	/// <summary>
	/// Sums count-scaled attack and load over all troops. Attack then gets the hero/biome
	/// multiplier, plus the ally multiplier when ally stats exist. If the site has a resource node,
	/// carry is replaced by a gathering-load total.
	/// </summary>
	public static void CalculateMarchStats(
		IDictionary<int,
		ulong> troops,
		List<int> heroTypes,
		AttributeContext context,
		int biome,
		Site site,
		out float attack,
		out long carry)
	{
		attack = 0.0f;
		carry = 0;
		float tAttack = 0.0f;
		float tCarry = 0.0f;
		foreach (KeyValuePair<int, ulong> troopPair in troops)
		{
			Troop troop =
				TechTreeStore.Instance.techTree.troops[troopPair.Key];
			IndexedAttributeTarget[] targets =
				new IndexedAttributeTarget[2]
				{
					new IndexedAttributeTarget()
					{
						target = AttributeTarget.PER_TROOP,
						index = troopPair.Key
					},
					new IndexedAttributeTarget()
					{
						target = AttributeTarget.PER_BIOME,
						index = biome
					},
				};
			tAttack += TroopService.GetTroopAttribute(
				troop,
				AttributeType.ATTACK,
				(float)troopPair.Value,
				context,
				heroTypes,
				targets,
				biome);
			float tLoad = TroopService.GetTroopAttribute(
				troop,
				AttributeType.LOAD,
				(float)troopPair.Value,
				context,
				heroTypes,
				targets,
				biome);
			tCarry += tLoad;
		}
		// The cast truncates any fractional carry.
		carry = (long)tCarry;

		float attackMultiplier = GetAttackMultiplier(heroTypes, context, biome);
		attack = AttributeUtility.ApplyBonus(tAttack, 0.0f, attackMultiplier);
		if (AllyStore.Instance.Stats != null)
		{
			float allyAttack = AttributeStore.Instance.QuerySingleIndexed(
				AttributeType.ALLY_STATS_GAINED,
				AllyStore.Instance.Stats.GetAttackMultiplier(biome),
				AttributeContext.NONE,
				AttributeTarget.GENERAL,
				AttributeModifier.ALL,
				AttributeTarget.PER_BIOME,
				biome);
			attack = AttributeUtility.ApplyBonus(
				attack,
				0.0f,
				allyAttack);
		}

		// Gathering load starts from raw stats.load × count, not from the LOAD totals above.
		if (site != null && site.resourceNode != null)
		{
			var gatheringContext =
				GatheringUtility.GetAttributeContext(
					site.resourceNode.RewardType,
					site.resourceNode.rewardId);
			float cLoad = 0.0f;
			foreach (KeyValuePair<int, ulong> troopPair in troops)
			{
				var troop =
					TechTreeStore.Instance.techTree.troops[troopPair.Key];
				var stats = TroopService.GetTroopStats(troop);
				var targets =
					new IndexedAttributeTarget[2]
					{
						new IndexedAttributeTarget()
						{
							target = AttributeTarget.PER_TROOP,
							index = troopPair.Key
						},
						new IndexedAttributeTarget()
						{
							target = AttributeTarget.PER_BIOME, index = biome
						},
					};
				float load = (float)troopPair.Value * stats.load;
				cLoad += AttributeStore.Instance.Query(
					AttributeType.GATHERING_LOAD,
					load,
					gatheringContext,
					AttributeTarget.TROOPS,
					AttributeModifier.ALL,
					heroTypes,
					targets);
			}
			carry = (long)cLoad;
		}
	}

	/// <summary>
	/// Shared buffer that is cleared and refilled on every call of the UserHero overload and then
	/// handed on, so its contents last only until the next call.
	/// </summary>
	private static List<int> heroTypesCached = new List<int>();

	public static float GetAttackMultiplier(
		List<UserHero> heroes,
		AttributeContext context,
		int biome)
	{
		heroTypesCached.Clear();
		for (int i = 0; i < heroes.Count; ++i)
		{
			heroTypesCached.Add(heroes[i].heroType);
		}
		return GetAttackMultiplier(
			heroTypesCached,
			context,
			biome);
	}

	/// <summary>
	/// Counts heroes per biome and builds targets. Index 0 is the battle biome, followed by one
	/// PER_HERO_BIOME entry per distinct hero biome with multiplier = count. For example, heroes in
	/// biomes 2, 2 and 5 give {2:2, 5:1}, which makes three targets. The query starts from base 0.
	/// </summary>
	public static float GetAttackMultiplier(
		List<int> heroTypes,
		AttributeContext context,
		int biome)
	{
		var heroCount = new Dictionary<int, int>();
		foreach (int hero in heroTypes)
		{
			int heroBiome = HeroService.GetHeroBiome(hero);
			heroCount[heroBiome] = heroCount.GetValueOrDefault(
				heroBiome,
				0) + 1;
		}
		IndexedAttributeTarget[] buffTargets =
			new IndexedAttributeTarget[heroCount.Count + 1];
		buffTargets[0] =
			new IndexedAttributeTarget()
			{
				target = AttributeTarget.PER_BIOME,
				index = biome
			};
		int idx = 1;
		foreach (KeyValuePair<int, int> count in heroCount)
		{
			buffTargets[idx] =
				new IndexedAttributeTarget()
				{
					target = AttributeTarget.PER_HERO_BIOME,
					index = count.Key,
					multiplier = count.Value
				};
			++idx;
		}
		return AttributeStore.Instance.Query(
			AttributeType.ATTACK_MULTIPLIER,
			0,
			context,
			AttributeTarget.TROOPS,
			AttributeModifier.ALL,
			heroTypes,
			buffTargets);
	}

	/// <summary>
	/// Passing a null site skips the gathering-load branch, and the carry output is discarded.
	/// </summary>
	public static float CalculateAttack(
		IDictionary<int, ulong> troops,
		List<int> heroTypes,
		AttributeContext context,
		int biome)
	{
		float attack;
		long carry;
		CalculateMarchStats(
			troops,
			heroTypes,
			context,
			biome,
			null,
			out attack,
			out carry);
		return attack;
	}

	/// This thin doesn't account for site level, since currently the levels only
	/// boost the amount of items stored in the site, not the amount you can
	/// gather.
	public static void CalculateGatherRate(
		IDictionary<int,
		ulong> troops,
		List<int> heroTypes,
		AttributeContext context,
		int biome,
		Site site,
		out float gatheringRate)
	{
		// The site and its resource node are dereferenced without checks. The first loop computes
		// each troop type's carry and the total. The second loop weights each troop's gathering
		// rate by its share of that carry.
		ResourceNode resourceNode = site.resourceNode;
		gatheringRate = resourceNode.gatheringRatePerMin;
		var troopCarry = new Dictionary<int, long>();
		long totalCarry = 0;
		foreach (KeyValuePair<int, ulong> troopPair in troops)
		{
			var troop =
				TechTreeStore.Instance.techTree.troops[troopPair.Key];
			var stats = TroopService.GetTroopStats(troop);
			var targets =
				new IndexedAttributeTarget[2]
				{
					new IndexedAttributeTarget()
					{
						target = AttributeTarget.PER_TROOP,
						index = troopPair.Key
					},
					new IndexedAttributeTarget()
					{
						target = AttributeTarget.PER_BIOME,
						index = biome
					},
				};
			// The queried per-unit load is truncated to long before it is multiplied by the count,
			// so 2.7 becomes 2.
			troopCarry[troopPair.Key] =
				(long)AttributeStore.Instance.Query(
					AttributeType.LOAD,
					stats.load,
					context,
					AttributeTarget.TROOPS,
					AttributeModifier.ALL,
					heroTypes,
					targets) *
				(long)troopPair.Value;
			totalCarry += troopCarry[troopPair.Key];
			// The rate is reset only when at least one troop exists; with no troops the node's
			// base per-minute rate is returned, divided by 60.
			gatheringRate = 0;
		}
		foreach (KeyValuePair<int, ulong> troopPair in troops)
		{
			IndexedAttributeTarget[] targets =
				new IndexedAttributeTarget[2]
				{
					new IndexedAttributeTarget()
					{
						target = AttributeTarget.PER_TROOP,
						index = troopPair.Key
					},
					new IndexedAttributeTarget()
					{
						target = AttributeTarget.PER_BIOME,
						index = biome
					},
				};
			float gatherRate = AttributeStore.Instance.Query(
				AttributeType.GATHERING_RATE,
				resourceNode.gatheringRatePerMin,
				context,
				AttributeTarget.GENERAL,
				AttributeModifier.ALL,
				heroTypes,
				targets);
			// For example, carries of 300 and 100 with rates 40 and 80 give 30 + 20 = 50 per
			// minute.
			gatheringRate +=
				gatherRate * troopCarry[troopPair.Key] / totalCarry;
		}
		// Converts the per-minute rate to per-second, so 50 becomes about 0.833.
		gatheringRate /= 60.0f;
	}
}
