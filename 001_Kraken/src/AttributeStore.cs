/*
 * Collects numeric attributes from land buildings, completed requirements, equipped equipment and
 * active heroes, and answers combined queries over them. The three source callbacks each rebuild
 * their own per-key dictionary and then merge all three sources into the observable `attributes`:
 * cumulative keys are summed and other keys take the maximum. Observers are notified only when a
 * value changes. Hero data are kept per hero type in four dictionaries that never notify and are
 * read on demand. `Query` walks every context and target combination and reads merged and hero
 * values, and scales hero ability values by a multiplier that comes from a nested query and is
 * cached until the next source update.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Extension;
using JALMELIO.Utility;
using Kraken;

public class AttributeStore : KrakenBaseStore<AttributeStore>
{
	/// <summary>
	/// Every AttributeKey enum value. The constructor, CleanAttributes, MergeAttributes and
	/// GetTotalAttributes each walk it in full.
	/// </summary>
	AttributeKey[] attributeKeys; // Cached from Enum.GetValues

	// Hero Observing
	HashSet<int> observedHeroes;

	// Observable attribute dictionaries
	public ObservableDictionary<AttributeKey, object> attributes;
	
	/// <summary>
	/// One total per key for each source. A non-indexed key holds a boxed number, and an indexed
	/// key holds a Dictionary&lt;int, object&gt; of per-index values. The constructor seeds every
	/// key, so MergeAttributes and CleanAttributes can index and cast them without a lookup
	/// failure.
	/// </summary>
	Dictionary<AttributeKey, object> userRequirementAttributes;
	Dictionary<AttributeKey, object> userBuildingAttributes;
	Dictionary<AttributeKey, object> userEquipmentAttributes;

	// Per-Hero attribute dictionaries
	// These should never send out observation events and should only be used for on-demand calculations
	Dictionary<int, Dictionary<AttributeKey, object>> userHeroAttributes;
	/// <summary>
	/// Keyed by hero type. Unlike the three source dictionaries, the inner dictionaries hold only
	/// the keys the hero data produced. QueryAttribute reads the global variants for every stored
	/// hero, whatever hero list the query was given. The ability variants are scaled by that hero's
	/// ability multiplier.
	/// </summary>
	Dictionary<int, Dictionary<AttributeKey, object>> userHeroGlobalAttributes;
	Dictionary<int, Dictionary<AttributeKey, object>> userHeroAbilityAttributes;
	Dictionary<int, Dictionary<AttributeKey, object>> userHeroGlobalAbilityAttributes;

	// Cache the multipliers from hero abilities we have calculated for the current fleet
	private HeroAbilityMultiplierCache heroAbilityCache = new HeroAbilityMultiplierCache();

	/// <summary>
	/// Caches each hero type's HERO_ABILITY_MULTIPLIER, which is itself obtained through Query.
	/// Computing one multiplier therefore re-enters Query, and the fields below keep that nested
	/// call from recursing or corrupting the outer query's state.
	/// </summary>
	class HeroAbilityMultiplierCache
	{
		/// <summary>
		/// Points at one of the two caches below and is chosen by SetupQueryHeroTypes. It must be
		/// set by that call before GetHeroAbilityMultiplier is asked about a positive hero type.
		/// </summary>
		private Dictionary<int, float> workingDictionary;
		/// <summary>
		/// Serves queries that were given an explicit hero list.
		/// </summary>
		private Dictionary<int, float> querySpecificHeroAbilityMultiplierCache = new Dictionary<int, float>();
		/// <summary>
		/// Serves queries that were given no hero list, which therefore cover the owned heroes.
		/// </summary>
		private Dictionary<int, float> crossQueryHeroAbilityMultiplierCache = new Dictionary<int, float>();
		/// <summary>
		/// Clear does not empty this map, so a hero's biome lookup is built once and then reused.
		/// </summary>
		private Dictionary<int, IndexedAttributeTarget[]> cachedHeroBiomeLookups = new Dictionary<int, IndexedAttributeTarget[]>();

		/// <summary>
		/// A private copy of the current query's hero list. The hero being evaluated is removed
		/// from it while its own multiplier is computed.
		/// </summary>
		private List<int> queryHeroTypes = new List<int>();
		/// <summary>
		/// Re-entrancy guard. While a nested multiplier query runs, every multiplier request
		/// returns 0 and nothing is cached.
		/// </summary>
		private bool runningHeroQuery;

		/// <summary>
		/// Called after every source update, because cached multipliers come from queries over the
		/// merged attributes and go stale when those attributes change.
		/// </summary>
		public void Clear()
		{
			crossQueryHeroAbilityMultiplierCache.Clear();
			querySpecificHeroAbilityMultiplierCache.Clear();
		}

		/// <summary>
		/// A null list selects the owned heroes and the cross-query cache, and any other list
		/// selects the query-specific cache. The list actually used is returned so Query can pass
		/// it on.
		/// </summary>
		public List<int> SetupQueryHeroTypes(List<int> heroTypes)
		{
			if (heroTypes == null)
			{
				workingDictionary = crossQueryHeroAbilityMultiplierCache;
				heroTypes = Singleton<HeroStore>.Instance.ownedHeroTypes;
			}
			else
				workingDictionary = querySpecificHeroAbilityMultiplierCache;

			// Cleared before copying, so passing queryHeroTypes itself here would empty it. This
			// is why the nested query receives a new list.
			queryHeroTypes.Clear();
			for (int i = 0, heroCount = heroTypes.Count; i < heroCount; ++i)
				queryHeroTypes.Add(heroTypes[i]);

			return heroTypes;
		}

		/// <summary>
		/// Returns 0 for hero type 0 or below, and 0 while a nested query is already running.
		/// Otherwise it returns the cached value, or computes the value and caches it, including
		/// when the result is 0.
		/// </summary>
		public float GetHeroAbilityMultiplier(int heroType)
		{
			float multiplier = 0;
			if (!runningHeroQuery && heroType > 0 && !workingDictionary.TryGetValue(heroType, out multiplier))
			{
				runningHeroQuery = true;
				queryHeroTypes.Remove(heroType); // The query will apply any matched hero type attributes, while the heroType comes with it's own count based on index.
				// The nested Query calls SetupQueryHeroTypes with a non-null list, which switches
				// workingDictionary to the query-specific cache. The outer choice is saved here
				// and restored right after.
				Dictionary<int, float> outerWorkingDictionary = workingDictionary;
				multiplier = Singleton<AttributeStore>.Instance.Query(AttributeType.HERO_ABILITY_MULTIPLIER, 0, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, new List<int>(queryHeroTypes), GetHeroIndexLookup(heroType));
				workingDictionary = outerWorkingDictionary;
				// Puts the hero back so the outer query's list has the same members again,
				// although the hero now sits at the end.
				queryHeroTypes.Add(heroType);
				runningHeroQuery = false;
				workingDictionary[heroType] = multiplier;
			}

			return multiplier;
		}

		/// <summary>
		/// Builds a single-entry lookup that targets PER_HERO_BIOME at the hero's biome index, and
		/// caches it per hero type.
		/// </summary>
		private IndexedAttributeTarget[] GetHeroIndexLookup(int heroType)
		{
			// Get indexing lookup for the specific hero type target index.
			// Never used in query any other indexed attributes in the query.
			IndexedAttributeTarget[] indexedLookup;
			if (!cachedHeroBiomeLookups.TryGetValue(heroType, out indexedLookup))
			{
				indexedLookup = new IndexedAttributeTarget[] {
					new IndexedAttributeTarget {
						target = AttributeTarget.PER_HERO_BIOME, // No other reason to provide PER_HERO_BIOME, so it's already preset
						index = HeroService.GetHeroBiome(heroType)
					}
				};

				cachedHeroBiomeLookups[heroType] = indexedLookup;
			}

			return indexedLookup;
		}
	}

	/// <summary>
	/// Shared single-element scratch lists, used when a query disables related contexts or targets.
	/// Their element is overwritten on each such call. The nested multiplier query keeps the
	/// defaults, so it never overwrites them in the middle of a query.
	/// </summary>
	public static List<AttributeContext> singularContext = new List<AttributeContext>(1);
	public static List<AttributeTarget> singularTarget = new List<AttributeTarget>(1);

	// Hero attributes aggregation dictionaries
	Dictionary<string, float> heroAttributes = new Dictionary<string, float>();
	/// <summary>
	/// Scratch totals keyed by database-key string for one hero at a time. OnSpecificUserHeroUpdate
	/// clears them, fills them, and then converts them into the per-hero AttributeKey dictionaries.
	/// </summary>
	Dictionary<string, float> heroGlobalAttributes = new Dictionary<string, float>();
	Dictionary<string, float> heroAbilityAttributes = new Dictionary<string, float>();
	Dictionary<string, float> heroGlobalAbilityAttributes = new Dictionary<string, float>();

	// Attribute Keys
	public Dictionary<string, AttributeKey> attributeEnumLookup;
	/// <summary>
	/// attributeLookup maps each key's database key to the key, and attributeEnumLookup maps each
	/// enum name to the key. QueryAttribute builds enum names by string concatenation and resolves
	/// them through attributeEnumLookup.
	/// </summary>
	public Dictionary<string, AttributeKey> attributeLookup;

	/// <summary>
	/// Reused by every GetTotalAttributes call. Callers receive this same instance, which is
	/// cleared and refilled on the next call.
	/// </summary>
	private Dictionary<string, float> totalAttributes = new Dictionary<string, float>();

	public AttributeStore() : base()
	{
		// Each source dictionary below must hold every key before any merge, because the merge
		// casts entries without checking for them.
		attributeKeys = Enum.GetValues(typeof(AttributeKey)) as AttributeKey[];
		observedHeroes = new HashSet<int>();
		attributes = new ObservableDictionary<AttributeKey, object>(AttributeKeyExtension.GetEqualityComparer());

		userRequirementAttributes = new Dictionary<AttributeKey, object>(AttributeKeyExtension.GetEqualityComparer());
		userBuildingAttributes = new Dictionary<AttributeKey, object>(AttributeKeyExtension.GetEqualityComparer());
		userEquipmentAttributes = new Dictionary<AttributeKey, object>(AttributeKeyExtension.GetEqualityComparer());

		userHeroAttributes = new Dictionary<int, Dictionary<AttributeKey, object>>();
		userHeroGlobalAttributes = new Dictionary<int, Dictionary<AttributeKey, object>>();
		userHeroAbilityAttributes = new Dictionary<int, Dictionary<AttributeKey, object>>();
		userHeroGlobalAbilityAttributes = new Dictionary<int, Dictionary<AttributeKey, object>>();
		
		attributeLookup = new Dictionary<string, AttributeKey>();
		attributeEnumLookup = new Dictionary<string, AttributeKey>();

		for (int i = 0; i < attributeKeys.Length; ++i)
		{
			AttributeKey key = attributeKeys[i];

			// Build defaults
			if (key.IsIndexed())
			{
				// Indexed keys start with empty per-index maps. CleanAttributes clears these maps
				// in place, so the same instances live for the store's lifetime.
				attributes[key] = new Dictionary<int, object>();
				userRequirementAttributes[key] = new Dictionary<int, object>();
				userBuildingAttributes[key] = new Dictionary<int, object>();
				userEquipmentAttributes[key] = new Dictionary<int, object>();
			}
			else
			{
				attributes[key] = 0f;
				userRequirementAttributes[key] = 0f;
				userBuildingAttributes[key] = 0f;
				userEquipmentAttributes[key] = 0f;
			}

			// Build lookups
			attributeLookup.Add(key.GetDatabaseKey(), key);
			// Dictionary.Add throws on a duplicate, so every database key and every enum name must
			// be distinct.
			attributeEnumLookup.Add(key.ToString(), key);
		}
		
		// Attach to stores that can effect attribute
		Singleton<LandStore>.Instance.lands.Observe(OnLandsUpdate);
		// Each source has its own callback that rebuilds only that source's totals. Heroes go
		// through OnUserHeroUpdate, which also attaches per-hero observers.
		Singleton<RequirementStore>.Instance.userRequirements.Observe(OnUserRequirementsUpdate);
		Singleton<EquipmentStore>.Instance.equippedEquipment.Observe(OnUserEquipmentUpdate);
		Singleton<HeroStore>.Instance.userHeroes.Observe(OnUserHeroUpdate);
	}
	
	public void OnGameStateUpdate(GameState gameState)
	{
	}

	/// <summary>
	/// Rebuilds building totals from each land's building at its current level, then merges.
	/// Nothing happens while the tech tree is null, and the building totals keep their previous
	/// values in that case.
	/// </summary>
	public void OnLandsUpdate()
	{
		
		if (Singleton<TechTreeStore>.Instance.techTree == null)
			return;

		// Resets the totals before accumulating, because ProcessAttributes adds onto whatever is
		// already stored.
		CleanAttributes(userBuildingAttributes);
		
		foreach (var keyValuePair in Singleton<LandStore>.Instance.lands)
		{
			Land land = keyValuePair.Value;
			var userBuilding = land.userBuilding;
			if (userBuilding == null)
				continue;

			// A building id or level missing from the tech tree yields null, and that land is then
			// skipped.
			Building building = Singleton<TechTreeStore>.Instance.techTree.buildings.GetValueOrDefault(userBuilding.levelRegenUnitId);

			if (building != null)
			{
				BuildingStats buildingStats = building.stats.GetValueOrDefault(userBuilding.level);

				if (buildingStats != null)
				{
					if(buildingStats.attributes != null)
					{
						ProcessAttributes(buildingStats.attributes, userBuildingAttributes);
					}
				}
			}
		}

		// The merge must come before the cache is cleared. Any multiplier computed afterwards then
		// reads the new merged values.
		MergeAttributes(userBuildingAttributes);
		heroAbilityCache.Clear();
	}

	/// <summary>
	/// Same rebuild pattern as buildings. A requirement contributes only when its definition, its
	/// current level and that level's attributes all exist.
	/// </summary>
	public void OnUserRequirementsUpdate()
	{
		if (Singleton<TechTreeStore>.Instance.techTree == null)
			return;

		CleanAttributes(userRequirementAttributes);

		foreach (var keyValuePair in Singleton<RequirementStore>.Instance.userRequirements)
		{
			UserRequirement userRequirement = keyValuePair.Value;

			Requirement requirement;
			
			RequirementLevel level;

			if (Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(userRequirement.requirementId, out requirement) &&
			    requirement != null && requirement.levels.TryGetValue(userRequirement.level, out level) && level != null &&
			    level.attributes != null)
			{
				ProcessAttributes(level.attributes, userRequirementAttributes);
			}
		}
		
		MergeAttributes(userRequirementAttributes);
		heroAbilityCache.Clear();
	}
	
	/// <summary>
	/// Each equipped unit contributes its flat attributes plus its attribute curves evaluated at
	/// the unit's current level. Null entries are skipped.
	/// </summary>
	public void OnUserEquipmentUpdate()
	{
		if(Singleton<TechTreeStore>.Instance.techTree == null)
			return;

		CleanAttributes(userEquipmentAttributes);

		foreach(var equipment in Singleton<EquipmentStore>.Instance.equippedEquipment)
		{
			UserExperienceUnit userExperienceUnit = equipment.Value;
			if(userExperienceUnit == null)
				continue;

			ExperienceUnit experienceUnit = userExperienceUnit.ExperienceUnit;

			if(experienceUnit != null)
			{
				if (experienceUnit.attributes != null)
				{
					ProcessAttributes(experienceUnit.attributes, userEquipmentAttributes);
				}

				if(experienceUnit.attributeCurves != null)
				{
					ProcessAttributeCurves(experienceUnit.attributeCurves, userExperienceUnit.level, userEquipmentAttributes);
				}
			}
		}
		
		MergeAttributes(userEquipmentAttributes);
		heroAbilityCache.Clear();
	}

	/// <summary>
	/// Subscribes once to each active hero's key, with observedHeroes preventing a second
	/// subscription. The hero's attributes are computed at once by passing a null old value, which
	/// bypasses the no-change short circuit.
	/// </summary>
	public void OnUserHeroUpdate()
	{
		foreach(var userHero in Singleton<HeroStore>.Instance.userHeroes)
		{
			if (userHero.Value.active && !observedHeroes.Contains(userHero.Key))
			{
				Singleton<HeroStore>.Instance.userHeroes.ObserveKey(userHero.Key, OnSpecificUserHeroUpdate);
				OnSpecificUserHeroUpdate(null, userHero.Value);
				observedHeroes.Add(userHero.Key);
			}
		}

		heroAbilityCache.Clear();
	}

	/// <summary>
	/// The two flags choose one of the four scratch maps. A cumulative key sums, so 5 then 3 gives
	/// 8. Other keys keep the maximum, so 5 then 3 gives 5. Because the default is 0, a lone
	/// negative value on a non-cumulative key is stored as 0.
	/// </summary>
	private void AddAttributeToHeroDictionaries(bool isGlobal, bool isAbility, string attribute, float attributeValue)
	{
		Dictionary<string, float> dependentDictionary = null;
		
		if(!isAbility && !isGlobal)
			dependentDictionary = heroAttributes;

		if(!isAbility && isGlobal)
			dependentDictionary = heroGlobalAttributes;

		if(isAbility && !isGlobal)
			dependentDictionary = heroAbilityAttributes;

		if(isAbility && isGlobal)
			dependentDictionary = heroGlobalAbilityAttributes;

		if(Singleton<AttributeStore>.Instance.GetAttributeKey(attribute).IsCumulative())
			dependentDictionary[attribute] = dependentDictionary.GetValueOrDefault(attribute, 0f) + attributeValue;
		else
			dependentDictionary[attribute] = Mathf.Max(dependentDictionary.GetValueOrDefault(attribute, 0f), attributeValue);
	}

	/// <summary>
	/// Returns the hero's dictionary, creating it if absent or null and otherwise clearing it in
	/// place. The instance stored in baseDictionary stays the same, so it is refilled rather than
	/// replaced.
	/// </summary>
	private Dictionary<AttributeKey, object> GetSpecificHeroAttributeDictionary(Dictionary<int, Dictionary<AttributeKey, object>> baseDictionary, int heroType)
	{
		Dictionary<AttributeKey, object> specificHeroDictionary;
		if (!baseDictionary.TryGetValue(heroType, out specificHeroDictionary) || specificHeroDictionary == null)
		{
			specificHeroDictionary = new Dictionary<AttributeKey, object>(AttributeKeyExtension.GetEqualityComparer());
			baseDictionary[heroType] = specificHeroDictionary;
		}
		else
		{
			// Empty it for future use
			specificHeroDictionary.Clear();
		}

		return specificHeroDictionary;
	}

	/// <summary>
	/// Rebuilds all four per-hero dictionaries for one hero type from its tier's attribute curves,
	/// its filled relic slots and its rank abilities. All of these pass through the shared scratch
	/// maps first.
	/// </summary>
	public void OnSpecificUserHeroUpdate(UserHero oldHeroValue, UserHero newHeroValue)
	{
		if (Singleton<TechTreeStore>.Instance.techTree == null)
			return;
		
		// Null hero -> Stop
		if (newHeroValue == null)
			return;

		// Short circuit if nothing changed that could cause recalc
		if (oldHeroValue != null && oldHeroValue.heroRank == newHeroValue.heroRank && oldHeroValue.heroTier == newHeroValue.heroTier &&
		    oldHeroValue.level == newHeroValue.level && oldHeroValue.relicsFilled == newHeroValue.relicsFilled)
		{
			// Rank, tier, level and filled relics are the only inputs read below, so when none of
			// them changed the stored dictionaries are still correct.
			return;
		}

		// The scratch maps are shared across heroes, so the previous hero's values must be removed
		// first.
		heroAttributes.Clear();
		heroGlobalAttributes.Clear();
		heroAbilityAttributes.Clear();
		heroGlobalAbilityAttributes.Clear();

		HeroTier heroTier = newHeroValue.HeroTier;
		
		// Hero Tiers
		if (heroTier != null)
		{
			// Attribute Curves
			foreach (KeyValuePair<string, HeroTierLevelAttribute> attributeCurve in heroTier.attributeCurves)
			{
				// A curve's value at the hero's level is added to the flat addition. For example,
				// an addition of 10 with a curve value of 4 gives 14. A missing curve or a missing
				// level leaves just 10.
				float result = attributeCurve.Value.addition;

				AttributeCurve curve;

				float curveResult;
				
				if (attributeCurve.Value.attributeCurveId.HasValue)
				{
					if (Singleton<TechTreeStore>.Instance.techTree.attributeCurves.TryGetValue(attributeCurve.Value.attributeCurveId.Value, out curve) && curve != null && curve.levels.TryGetValue(newHeroValue.level, out curveResult))
					{
						result += curveResult;
					}
				}
				
				AddAttributeToHeroDictionaries(attributeCurve.Value.isGlobal, false, attributeCurve.Key, result);  
			}

			// Relics
			foreach (KeyValuePair<int, HeroTierRelicSlot> kvpRelicSlot in heroTier.relicSlots)
			{
				// Subtraction binds tighter than shift, and shift tighter than &, so this tests
				// bit (slot - 1) of relicsFilled. Slot keys are therefore 1-based. For example,
				// relicsFilled 5 (binary 101) fills slots 1 and 3.
				if ((1 << kvpRelicSlot.Key - 1 & newHeroValue.relicsFilled) > 0)
				{
					foreach (KeyValuePair<string, HeroTierRelicSlotAttribute> attribute in kvpRelicSlot.Value.relicAttributes)
					{
						AddAttributeToHeroDictionaries(attribute.Value.isGlobal, false, attribute.Key, attribute.Value.value);
					}
				}
			}
		}

		// Hero Ranks
		HeroRank heroRank = newHeroValue.HeroRank;
		if (heroRank != null)
		{
			// Attributes (Abilities)
			HeroAbility[] heroRankAbilities = heroRank.Abilities;
			// Null ability entries are skipped. Each ability's isAbility flag decides whether the
			// hero's ability multiplier later scales its values.
			for (int abilityIdx = 0; abilityIdx < heroRankAbilities.Length; abilityIdx++)
			{
				if (heroRankAbilities[abilityIdx] == null)
					continue;

				foreach (var attribute in heroRankAbilities[abilityIdx].attributes)
				{
					AddAttributeToHeroDictionaries(heroRankAbilities[abilityIdx].isGlobal, heroRankAbilities[abilityIdx].isAbility, attribute.Key, attribute.Value);
				}
			}
		}
		
		// Converts the string-keyed totals into AttributeKey form. Names that match no key,
		// directly or through an indexed suffix, are dropped here.
		ProcessAttributes(heroAttributes, GetSpecificHeroAttributeDictionary(userHeroAttributes, newHeroValue.heroType));
		ProcessAttributes(heroGlobalAttributes, GetSpecificHeroAttributeDictionary(userHeroGlobalAttributes, newHeroValue.heroType));
		ProcessAttributes(heroAbilityAttributes, GetSpecificHeroAttributeDictionary(userHeroAbilityAttributes, newHeroValue.heroType));
		ProcessAttributes(heroGlobalAbilityAttributes, GetSpecificHeroAttributeDictionary(userHeroGlobalAbilityAttributes, newHeroValue.heroType));
	}

	/// <summary>
	/// Resets a source's totals in place. Non-indexed entries get a boxed int 0, which readers
	/// handle because they always go through Convert.ToSingle.
	/// </summary>
	private void CleanAttributes(Dictionary<AttributeKey, object> userAttributes)
	{
		for (int i = 0; i < attributeKeys.Length; ++i)
		{
			AttributeKey key = attributeKeys[i];
			if (key.IsIndexed())
			{
				((Dictionary<int, object>) userAttributes[key]).Clear();
			}
			else
			{
				userAttributes[key] = 0;
			}
		}
	}

	/// <summary>
	/// Adds tech-tree values into a key dictionary, summing cumulative keys and taking the maximum
	/// otherwise. A name that is not a direct non-indexed match is split at its last underscore, so
	/// "x_7" becomes indexed key "x" at index 7. Names with no underscore, a non-integer suffix, or
	/// a prefix that is not an indexed key are ignored.
	/// </summary>
	private void ProcessAttributes(Dictionary<string, float> techTreeAttributes, Dictionary<AttributeKey, object> attributesDictionary)
	{
		foreach(var attributeKvp in techTreeAttributes)
		{
			AttributeKey attributeKey;
			if (attributeLookup.TryGetValue(attributeKvp.Key, out attributeKey) && !attributeKey.IsIndexed())
			{
				if (attributeKey.IsCumulative())
					attributesDictionary[attributeKey] = Convert.ToSingle(attributesDictionary.GetValueOrDefault(attributeKey, 0f)) + attributeKvp.Value;
				else
					attributesDictionary[attributeKey] = Mathf.Max(Convert.ToSingle(attributesDictionary.GetValueOrDefault(attributeKey, 0f)), attributeKvp.Value);
			}
			else
			{
				// Handle string parsing for potential indexed attributes, like in the case of Hull Capacity, where ship_hull_capacity_5 (database key for
				// a ship with unit type 5) should count towards ship_hull_capacity (an indexed attribute for ships within a fleet)
				int indexOfLastUnderscore = attributeKvp.Key.LastIndexOf('_');
				if (indexOfLastUnderscore < 0)
					continue;

				string possibleAttributeKey 		= attributeKvp.Key.Substring(0, indexOfLastUnderscore);
				string possibleIndex 				= attributeKvp.Key.Substring(indexOfLastUnderscore + 1);
				int possibleIndexInt				= 0;
				if (!string.IsNullOrEmpty(possibleAttributeKey) && !string.IsNullOrEmpty(possibleIndex) && Int32.TryParse(possibleIndex, out possibleIndexInt))
				{
					AttributeKey indexedAttributeKey;
					if (attributeLookup.TryGetValue(possibleAttributeKey, out indexedAttributeKey) && indexedAttributeKey.IsIndexed())
					{
						object modifiableAttribute; 
						Dictionary<int, object> modifiableIndexedAttribute;
						// The per-hero dictionaries start empty, unlike the seeded source
						// dictionaries, so an indexed key's per-index map may need to be created
						// here.
						if (!attributesDictionary.TryGetValue(indexedAttributeKey, out modifiableAttribute) || modifiableAttribute == null)
						{
							modifiableIndexedAttribute = new Dictionary<int, object>();
							attributesDictionary[indexedAttributeKey] = modifiableIndexedAttribute;
						}
						else
							modifiableIndexedAttribute = modifiableAttribute as Dictionary<int, object>;
						
						float modifiedValue = Convert.ToSingle(modifiableIndexedAttribute.GetValueOrDefault(possibleIndexInt, 0f));
						if (indexedAttributeKey.IsCumulative())
						{
							modifiableIndexedAttribute[possibleIndexInt] = modifiedValue + attributeKvp.Value;
						}
						else
							modifiableIndexedAttribute[possibleIndexInt] = Mathf.Max(modifiedValue, attributeKvp.Value);
					}
				}
			}
		}
	}

	/// <summary>
	/// Resolves each attribute's curve id to the curve's value at the given level and passes the
	/// results to ProcessAttributes. A missing curve or level is logged and that attribute is
	/// skipped.
	/// </summary>
	void ProcessAttributeCurves(Dictionary<string, int> attributeCurves, int level, Dictionary<AttributeKey, object> attributesDictionary)
	{
		Dictionary<string, float> techTreeAttributes = new Dictionary<string, float>();
		
		foreach (KeyValuePair<string, int> attributeCurve in attributeCurves)
		{
			AttributeCurve curve = null;
			if (!Singleton<TechTreeStore>.Instance.techTree.attributeCurves.TryGetValue(attributeCurve.Value, out curve))
			{
				Logging.LogError("AttributeStore: Missing AttributeCurve id: {0}", attributeCurve.Value);
				continue;
			}

			float curveLevel = 0f;
			if (!curve.levels.TryGetValue(level, out curveLevel))
			{
				Logging.LogError("AttributeStore: Missing AttributeCurve id: {0} level {1}", attributeCurve.Value, level);
				continue;
			}

			techTreeAttributes[attributeCurve.Key] = curveLevel;
		}

		ProcessAttributes(techTreeAttributes, attributesDictionary);
	}
	
	/// <summary>
	/// Recomputes merged values from all three sources. The argument only decides which indices are
	/// visited for indexed keys. Cumulative keys sum, so building 2, requirement 3 and equipment 0
	/// give 5, while other keys give 3. NotifyObservers fires once at the end, and only if
	/// something changed.
	/// </summary>
	private void MergeAttributes(Dictionary<AttributeKey, object> userAttributes)
	{
		bool hadUpdate = false;
		for (int i = 0; i < attributeKeys.Length; ++i)
		{
			AttributeKey key = attributeKeys[i];

			if (!key.IsIndexed())
			{
				float val;
				float bSpeed = Convert.ToSingle(userBuildingAttributes[key]);
				float reqSpeed = Convert.ToSingle(userRequirementAttributes[key]);
				float reqEquipment = Convert.ToSingle(userEquipmentAttributes[key]);

				// Pick the correct value to use
				if (key.IsCumulative())
					val = bSpeed + reqSpeed + reqEquipment;
				else
					val = Mathf.Max(bSpeed, reqSpeed, reqEquipment);

				// Check for potential change
				if (val != Convert.ToSingle(attributes[key]))
				{
					attributes[key] = val;
					hadUpdate = true;
				}
			}
			else
			{
				// The union with the current merged indices makes an index that vanished from this
				// source get recomputed, and drop to 0 if no other source holds it.
				HashSet<int> keys = new HashSet<int>(((Dictionary<int, object>) userAttributes[key]).Keys);
				keys.UnionWith(((Dictionary<int, object>) attributes[key]).Keys);

				foreach(var indexedKey in keys)
				{
					// Get local pointers to the dictionaries
					Dictionary<int, object> currentValues = (Dictionary<int, object>) attributes[key];
					Dictionary<int, object> bDict = (Dictionary<int, object>) userBuildingAttributes[key];
					Dictionary<int, object> rDict = (Dictionary<int, object>) userRequirementAttributes[key];
					Dictionary<int, object> eDict = (Dictionary<int, object>) userEquipmentAttributes[key];

					// Merge
					float bIndexed = Convert.ToSingle(bDict.GetValueOrDefault(indexedKey, 0f));
					float rIndexed = Convert.ToSingle(rDict.GetValueOrDefault(indexedKey, 0f));
					float eIndexed = Convert.ToSingle(eDict.GetValueOrDefault(indexedKey, 0f));

					// Current
					float currentVal = Convert.ToSingle(currentValues.GetValueOrDefault(indexedKey, 0f));

					// New Value
					float newVal;

					// Pick the correct value to use
					if (key.IsCumulative())
						newVal = bIndexed + rIndexed + eIndexed;
					else
						newVal = Mathf.Max(bIndexed, rIndexed, eIndexed);

					// An index is never removed, so a value that falls to 0 stays as an entry.
					// Editing the inner map is not seen by the ObservableDictionary, which is why
					// the key observers are notified explicitly with the old and new value.
					if (newVal != currentVal)
					{
						hadUpdate = true;
						currentValues[indexedKey] = newVal;
						attributes.NotifyKeyObservers(key, currentVal, newVal);
					}
				}
			}
		}

		if (hadUpdate)
			attributes.NotifyObservers();
	}
	
	/// <summary>
	/// Parsing, caching, and try-getting wrappers around lookup API
	/// </summary>
	
	public AttributeKey GetAttributeKey(string databaseKey)
	{
		// Tries a direct database-key match first. Otherwise it strips the text after the last
		// underscore and accepts the prefix only if it names an indexed key. The suffix is not
		// checked for being numeric here. UNKNOWN is returned when nothing matches.
		AttributeKey key = AttributeKey.UNKNOWN;
		if (attributeLookup.TryGetValue(databaseKey, out key))
			return key;
		
		// Handle parsing potential indexed attributes, like in the case of Hull Capacity, where ship_hull_capacity_5
		// (database key for a ship with unit type 5) should count towards ship_hull_capacity
		// (an indexed attribute for ships within a fleet)
		if (databaseKey.LastIndexOf('_') > 0)
		{
			string possibleAttributeKey = databaseKey.Substring(0, databaseKey.LastIndexOf('_'));
			if (attributeLookup.TryGetValue(possibleAttributeKey, out key) && key.IsIndexed())
				return key;
		}

		return AttributeKey.UNKNOWN;
	}

	/// <summary>
	/// For indexed keys, the index is taken from the key's numeric suffix. When scaled, the stored
	/// value is divided by the key's scale, so a stored 150 with a scale of 100 reads as 1.5.
	/// </summary>
	public float GetValueForDatabaseKey(string databaseKey, bool scaled = true)
	{
		AttributeKey key = GetAttributeKey(databaseKey);
		float result = 0f;

		if (key.IsIndexed())
		{
			// Read out the index
			int index = ParseAttributeArgument(databaseKey);
			
			Dictionary<int, object> attributeDictionary = (Dictionary<int, object>) attributes[key];
			
			result = Convert.ToSingle(attributeDictionary.GetValueOrDefault(index, 0f));
		}
		else
		{
			result = Convert.ToSingle(attributes.GetValueOrDefault(key, 0f));
		}

		if (scaled) result /= key.GetScale();

		return result;
	}

	/// <summary>
	/// Converts the key to its database key and returns the GetValueForDatabaseKey result for it.
	/// </summary>
	public float GetValueForAttributeKey(AttributeKey attributeKey, bool scaled = true)
	{
		return GetValueForDatabaseKey(attributeKey.GetDatabaseKey(), scaled);
	}
	
	/// <summary>
	/// Parses the text after the last underscore, so "x_12" gives 12. With no underscore, the whole
	/// string is parsed. Convert.ToInt32 throws on a non-numeric fragment.
	/// </summary>
	public int ParseAttributeArgument(string key)
	{
		//Assumes the fragment is directly parsable as integer type, e.g. no trailing characters
		return Convert.ToInt32(key.Substring(key.LastIndexOf('_')+1));
	}

	/// <summary>
	/// Wraps one indexed target into an array without a multiplier, which QueryHelper treats as 1.
	/// UNKNOWN means the query gets no indexed targets.
	/// </summary>
	public float QuerySingleIndexed(AttributeType attribute,
	                                float baseValue                 = 0,
	                                AttributeContext context        = AttributeContext.NONE,
	                                AttributeTarget target          = AttributeTarget.GENERAL,
	                                AttributeModifier modifiers     = AttributeModifier.ALL,
	                                AttributeTarget indexedTarget   = AttributeTarget.UNKNOWN,
	                                int index                       = 0,
	                                List<int> heroTypes             = null,
									bool useRelatedContexts         = true,
	                                bool useRelatedTargets          = true,
									bool ceilDivisorResult			= true)
	{	
		IndexedAttributeTarget[] indexedTargets = null;
		if (indexedTarget != AttributeTarget.UNKNOWN)
			indexedTargets = new IndexedAttributeTarget[] {
				new IndexedAttributeTarget() {
					target  = indexedTarget,
					index   = index
				}
			};

		return Query(attribute, baseValue, context, target, modifiers, heroTypes, indexedTargets, useRelatedContexts, useRelatedTargets, ceilDivisorResult);
	}

	/// <summary>
	/// Expands the context and target hierarchies, then sums the addition, bonus and affix lookups
	/// and combines them with the base through ApplyBonus. After that it applies the boost through
	/// ApplyBoost. With no modifier flags set, baseValue is returned unchanged.
	/// </summary>
	public float Query(AttributeType attribute,
	                   float baseValue                      = 0,
	                   AttributeContext context             = AttributeContext.NONE,
	                   AttributeTarget target               = AttributeTarget.GENERAL,
	                   AttributeModifier modifiers          = AttributeModifier.ALL,
	                   List<int> heroTypes                  = null,
	                   IndexedAttributeTarget[] indexedTargets = null,
	                   bool useRelatedContexts              = true,
	                   bool useRelatedTargets               = true,
					   bool ceilDivisorResult				= true)
	{
		// ** Setup Fixed Hierarchy Attribute Values
		List<AttributeContext> contexts;
		if (useRelatedContexts)
			contexts = context.GetConnectedValues();
		else
		{
			if (singularContext.Count == 0)
				singularContext.Add(AttributeContext.NONE);
			singularContext[0] = context;
			contexts = singularContext;
		}

		List<AttributeTarget> targets;
		if (useRelatedTargets)
			targets = target.GetConnectedValues();
		else
		{
			if (singularTarget.Count == 0)
				singularTarget.Add(AttributeTarget.UNKNOWN);
			singularTarget[0] = target;
			targets = singularTarget;
		}

		// Setup Hero Ability Lookup
		heroTypes = heroAbilityCache.SetupQueryHeroTypes(heroTypes);

		// ** Query Additions
		float additionResult = baseValue;
		if (modifiers.HasFlag(AttributeModifier.ADDITION) || modifiers.HasFlag(AttributeModifier.BONUS) || modifiers.HasFlag(AttributeModifier.AFFIX))
		{
			float additionPercent = 0;
			float bonusPercent = 0;
			float affixPercent = 0;
			if (modifiers.HasFlag(AttributeModifier.ADDITION))
				additionPercent = QueryHelper(attribute.GetAdditionAttributeString(), contexts, targets, indexedTargets, heroTypes);

			if (modifiers.HasFlag(AttributeModifier.BONUS))
				bonusPercent = QueryHelper(attribute.GetBonusAttributeString(), contexts, targets, indexedTargets, heroTypes);

			if (modifiers.HasFlag(AttributeModifier.AFFIX))
				affixPercent = QueryHelper(attribute.GetAffixAttributeString(), contexts, targets, indexedTargets, heroTypes);

			additionResult = AttributeUtility.ApplyBonus(additionResult, additionPercent, bonusPercent, affixPercent);
		}

		// ** Query Boosts
		if (modifiers.HasFlag(AttributeModifier.BOOST))
		{
			float boostPercent = QueryHelper(attribute.GetBoostAttributeString(), contexts, targets, indexedTargets, heroTypes);
			additionResult = AttributeUtility.ApplyBoost(additionResult, boostPercent);
			
			// Rounds up only for a positive boost, so 12.3 becomes 13. A zero or negative boost
			// leaves fractions in place.
			if (ceilDivisorResult && boostPercent > 0)
			{
				// Just formats best when we don't generate fractional times
				additionResult = Mathf.Ceil(additionResult);
			}	
		}

		return additionResult;
	}

	/// <summary>
	/// Builds an enum name by concatenating context, target and key, and skips the lookup if the
	/// target has no string or the name is unknown. It reads the merged values, then each listed
	/// hero's own and ability values, and then every stored hero's global and global-ability
	/// values. Only the ability reads pass a hero type, so only they get a multiplier.
	/// </summary>
	private float QueryAttribute(float result, string key, string context, AttributeTarget target, int index, List<int> heroTypes, float targetMultiplier = 1f)
	{
		string targetString = target.GetStringValue();
		int heroTypeCount = heroTypes.Count;
		if (targetString != null)
		{
			string attributeString = context + targetString + key;
			AttributeKey attribute;
			if (attributeEnumLookup.TryGetValue(attributeString, out attribute))
			{
				result = ReadAttributeDictionary(attributes.BackingDictionary(), attribute, result, index, 0, targetMultiplier);
				
				Dictionary<AttributeKey, object> heroAttributeDictionary;
				for (int i = 0; i < heroTypeCount; i++)
				{
					if (userHeroAttributes.TryGetValue(heroTypes[i], out heroAttributeDictionary) && heroAttributeDictionary != null)
					{
						result = ReadAttributeDictionary(heroAttributeDictionary, attribute, result, index, 0, targetMultiplier);
					}

					if (userHeroAbilityAttributes.TryGetValue(heroTypes[i], out heroAttributeDictionary) && heroAttributeDictionary != null)
					{
						result = ReadAttributeDictionary(heroAttributeDictionary, attribute, result, index, heroTypes[i], targetMultiplier);
					}
				}

				foreach (KeyValuePair<int, Dictionary<AttributeKey, object>> kvp in userHeroGlobalAttributes)
				{
					result = ReadAttributeDictionary(kvp.Value, attribute, result, index, 0, targetMultiplier);
				}

				foreach (KeyValuePair<int, Dictionary<AttributeKey, object>> kvp in userHeroGlobalAbilityAttributes)
				{
					result = ReadAttributeDictionary(kvp.Value, attribute, result, index, kvp.Key, targetMultiplier);
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Visits every context that has a string. For each one it queries every target at index 0,
	/// then each indexed target at its index with its multiplier. All results accumulate into one
	/// value, so with two contexts, three targets and one indexed target, up to eight lookups
	/// contribute.
	/// </summary>
	private float QueryHelper(string key, List<AttributeContext> contexts, List<AttributeTarget> targets, IndexedAttributeTarget[] indexedTargets, List<int> heroTypes)
	{
		float result = 0f;
		
		for(int i = 0, count = contexts.Count; i < count; ++i)
		{
			string contextString = contexts[i].GetStringValue();
			if (contextString != null)
			{
				for (int j = 0; j < targets.Count; j++)
				{
					result = QueryAttribute(result, key, contextString, targets[j], 0, heroTypes);
				}
				
				if (indexedTargets != null)
				{
					for (int j = 0; j < indexedTargets.Length; j++)
					{
						IndexedAttributeTarget indexedTarget = indexedTargets[j];
						float multiplier = indexedTarget.multiplier.HasValue ? indexedTarget.multiplier.Value : 1f;
						result = QueryAttribute(result, key, contextString, indexedTarget.target, indexedTarget.index, heroTypes, multiplier);
					}
				}
			}
		}
		
		return result;
	}

	/// <summary>
	/// Divides the stored value by the key's scale, applies the hero's ability multiplier through
	/// ApplyBonus, and then sums or takes the maximum. targetMultiplier scales only cumulative
	/// contributions, while non-cumulative values are compared unscaled.
	/// </summary>
	private float ReadAttributeDictionary(Dictionary<AttributeKey, object> attributeDictionary, AttributeKey attribute, float result, int index, int heroType, float targetMultiplier)
	{
		object attributeCollection;
		if (attributeDictionary.TryGetValue(attribute, out attributeCollection))
		{
			float attributeCollectionResult = 0f;

			//Cannot cache this hero's ability if we are actively calculating it
			float heroAbilityMultiplier = heroAbilityCache.GetHeroAbilityMultiplier(heroType);

			// The multiplier is fetched once the key is found, so even a read whose index is
			// missing can trigger the nested multiplier query for that hero.
			if (attribute.IsIndexed())
			{
				Dictionary<int, object> indexedValues = (Dictionary<int, object>)attributeCollection;
				object attributeResult;
				if (indexedValues.TryGetValue(index, out attributeResult) && attributeResult != null)
				{
					float val = Convert.ToSingle(attributeResult) / attribute.GetScale();
					attributeCollectionResult = AttributeUtility.ApplyBonus(val, 0, heroAbilityMultiplier);

					if (attribute.IsCumulative())
					{
						result += attributeCollectionResult * targetMultiplier;
					}
					else
						result = Mathf.Max(result, attributeCollectionResult);
				}
			}
			else
			{
				float val = Convert.ToSingle(attributeCollection) / attribute.GetScale();
				attributeCollectionResult = AttributeUtility.ApplyBonus(val, 0, heroAbilityMultiplier);

				if (attribute.IsCumulative())
				{
					result += attributeCollectionResult * targetMultiplier;
				}
				else
					result = Mathf.Max(result, attributeCollectionResult);
			}
		}

		return result;
	}
	
	/// <summary>
	/// Flattens the equipment totals into database-key names, with indexed entries named
	/// "key_index". Raw unscaled values are used, and zeros are skipped.
	/// </summary>
	public Dictionary<string, float> GetHeroEquipmentValues()
	{
		Dictionary<string, float> heroEquipmentMap = new Dictionary<string, float>();
		foreach (var attributeKvp in userEquipmentAttributes)
		{
			if (attributeKvp.Key.IsIndexed())
			{
				Dictionary<int, object> indexDictionary = attributeKvp.Value as Dictionary<int, object>;
				if (indexDictionary != null)
				{
					foreach (var indexedValueKvp in indexDictionary)
					{
						string indexedAttributeName = string.Format("{0}_{1}", attributeKvp.Key.GetDatabaseKey(), indexedValueKvp.Key);
						float indexedValue = Convert.ToSingle(indexedValueKvp.Value);
						if (indexedValue != 0)
						{
							heroEquipmentMap.Add(indexedAttributeName, indexedValue);
						}
					}
				}
			}
			else
			{
				float value = Convert.ToSingle(attributeKvp.Value);
				if (value != 0)
				{
					heroEquipmentMap.Add(attributeKvp.Key.GetDatabaseKey(), value);
				}
			}
		}
		
		return heroEquipmentMap;
	}
	
	/// <summary>
	/// Flattens the merged attributes, with non-indexed keys always present even at 0 and indexed
	/// entries present only when nonzero. It then adds every stored hero's contributions on top.
	/// </summary>
	public Dictionary<string, float> GetTotalAttributes()
	{
		totalAttributes.Clear();
		AttributeKey key;
		for (var i = 0; i < attributeKeys.Length; i++)
		{
			key = attributeKeys[i];
			object attributeValue;
			if (attributes.TryGetValue(key, out attributeValue) && attributeValue != null)
			{
				if (key.IsIndexed())
				{
					Dictionary<int, object> indexDictionary = attributeValue as Dictionary<int, object>;
					if (indexDictionary != null)
					{
						foreach (var indexedValueKvp in indexDictionary)
						{
							string indexedAttributeName = string.Format("{0}_{1}", key.GetDatabaseKey(), indexedValueKvp.Key);

							float indexedValue = Convert.ToSingle(indexedValueKvp.Value);
							if (indexedValue != 0)
							{
								totalAttributes.Add(indexedAttributeName, indexedValue);
							}
						}
					}
				}
				else
				{
					float value = Convert.ToSingle(attributeValue);
					totalAttributes[key.GetDatabaseKey()] = value;
				}
			}
			else if (!key.IsIndexed())
			{
				totalAttributes[key.GetDatabaseKey()] = 0;
			}
		}

		// Compute hero attributes (based on user heroes)
		heroAbilityCache.SetupQueryHeroTypes(null);
		AddHeroAttributes(totalAttributes, userHeroAttributes, false);
		AddHeroAttributes(totalAttributes, userHeroAbilityAttributes, true);
		AddHeroAttributes(totalAttributes, userHeroGlobalAttributes, false);
		AddHeroAttributes(totalAttributes, userHeroGlobalAbilityAttributes, true);

		return totalAttributes;
	}

	/// <summary>
	/// A non-ability source passes hero type 0, which yields a multiplier of 0. Values are always
	/// added to the running total, whether or not the key is cumulative, and each is divided by its
	/// key's scale first.
	/// </summary>
	private void AddHeroAttributes(Dictionary<string, float> totalAttributes, Dictionary<int, Dictionary<AttributeKey, object>> heroAttributesSource, bool isAbility)
	{
		foreach (KeyValuePair<int, Dictionary<AttributeKey, object>> kvp in heroAttributesSource)
		{			
			float heroAbilityMultiplier = heroAbilityCache.GetHeroAbilityMultiplier(isAbility ? kvp.Key : 0);

			foreach (var attributeKvp in kvp.Value)
			{				
				if (attributeKvp.Key.IsIndexed())
				{
					Dictionary<int, object> indexDictionary = attributeKvp.Value as Dictionary<int, object>;
					if (indexDictionary != null)
					{
						foreach (var indexedValueKvp in indexDictionary)
						{
							string indexedAttributeName = string.Format("{0}_{1}", attributeKvp.Key.GetDatabaseKey(), indexedValueKvp.Key);

							float indexedValue = 0;
							totalAttributes.TryGetValue(indexedAttributeName, out indexedValue);

							indexedValue += AttributeUtility.ApplyBonus(Convert.ToSingle(indexedValueKvp.Value) / attributeKvp.Key.GetScale(), 0, heroAbilityMultiplier);
							totalAttributes[indexedAttributeName] = indexedValue;
						}
					}
				}
				else
				{
					float value = 0;
					totalAttributes.TryGetValue(attributeKvp.Key.GetDatabaseKey(), out value);
					value += AttributeUtility.ApplyBonus(Convert.ToSingle(attributeKvp.Value) / attributeKvp.Key.GetScale(), 0, heroAbilityMultiplier);
					totalAttributes[attributeKvp.Key.GetDatabaseKey()] = value;
				}
			}
		}
	}

	/// <summary>
	/// Builds an enum name from the numeric troop type and formation, so type 2 with formation 1
	/// gives "TROOP_TYPE2_FORMATION1". Enum.Parse throws if no such member exists.
	/// </summary>
	public AttributeTarget GetAttributeTarget(Troop troop)
	{
		return (AttributeTarget) Enum.Parse(typeof(AttributeTarget), string.Format("TROOP_TYPE{0}_FORMATION{1}", (int) troop.type, (int) troop.formation));
	}

	/// <summary>
	/// Treats str as a format string whose {0} and {1} placeholders are filled by the two inserts,
	/// then parses the result as an AttributeType name. Enum.Parse throws if no such member exists.
	/// </summary>
	public AttributeType ParseAttributeType(string str, int insert1 = 0, int insert2 = 0)
	{
		return (AttributeType) Enum.Parse(typeof(AttributeType), string.Format(str, insert1, insert2));
	}
}
