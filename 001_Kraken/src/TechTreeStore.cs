/*
 * Loads, keeps and updates the game's tech tree, and builds lookup maps over it on demand.
 * Initialize registers a handler for "tech_tree" responses and calls Deserialize. Deserialize
 * reads each public field of TechTree from its own binary file in the patched cache directory,
 * falls back to bundled Resources assets, parses the fields in parallel and blocks until all are
 * done. OnTechTreeUpdate replaces or merges incoming data through UpdateTechTree, writes it back
 * with Serialize, then resets the lazily built maps it lists. The lookup members dereference
 * techTree, so a tree must be loaded before they are called.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using JALMELIO.Extension;

using Frankfort.Threading;
using Frankfort.Threading.Utility;
using Frankfort.Threading.Internal;
using JALMELIO.Utility;
using Newtonsoft.Json;

/// <summary>
/// Holds the tree twice: techTreeData is the raw TechTree that is merged and serialized, and
/// techTree is the AccessibleTechTree wrapper that the lookups read.
/// </summary>
public class TechTreeStore : KrakenBaseStore<TechTreeStore>
{
	// Fields
	private TechTree techTreeData;
	public AccessibleTechTree techTree;
	private string logPrefix;

	/// <summary>
	/// Unity's per-application writable directory. PatchedTechTreePath appends the configured cache
	/// value to it directly, with no separator added.
	/// </summary>
	private static readonly string PATCHED_TECH_TREE_PATH = Application.persistentDataPath;
	/// <summary>
	/// Relative to a Resources folder and without an extension, because Resources.Load takes
	/// extensionless paths.
	/// </summary>
	public static readonly string BUNDLED_TECH_TREE_DIR = "TechTreeStore";

	// Properties
	public static string PatchedTechTreePath { get { return PATCHED_TECH_TREE_PATH + KrakenConfig.Instance.serverConfiguration.TechTreeCache; } }
	/// <summary>
	/// TechTree field names double as file names. For example, field "buildings" maps to
	/// "&lt;cache&gt;/buildings.bytes". Renaming a field makes the patched load fail with a missing
	/// file, which sends Deserialize to the bundled fallback.
	/// </summary>
	public string GetPatchedTechTreePartPath (string part)
	{
		return PatchedTechTreePath + "/" + part + ".bytes";
	}
	/// <summary>
	/// For example, "buildings" becomes "TechTreeStore/buildings", which Resources.Load resolves to
	/// a bundled .bytes asset that is read as a TextAsset.
	/// </summary>
	public string GetBundledTechTreePartPath (string part)
	{
		//part should not include the ".bytes"
		return BUNDLED_TECH_TREE_DIR + "/" + part;
	}

	class DeserializePatchedTechTree : IThreadWorkerObject
	{
		public FieldInfo info;
		public TechTree techTree;
		TechTreeStore store;

		public DeserializePatchedTechTree (TechTree techTree, FieldInfo fieldInfo, TechTreeStore store)
		{
			this.techTree = techTree;
			info = fieldInfo;
			this.store = store;
		}

		#region IThreadWorkerObject implementation
		public void ExecuteThreadedWork ()
		{

		}

		public void AbortThreadedWork ()
		{

		}
		#endregion
		
	}

	#region Dictionaries and Lists

	// Counter Units
	Dictionary<CounterUnitType, List<CounterUnit>> counterUnitsByType;
	/// <summary>
	/// Every CounterUnitType value is seeded with an empty list before units are added. Indexing by
	/// any type therefore works, and types that have no units yield an empty list.
	/// </summary>
	public Dictionary<CounterUnitType, List< CounterUnit>> CounterUnitsByType {
		get {
			if(counterUnitsByType == null) {
				counterUnitsByType = new Dictionary<CounterUnitType, List< CounterUnit>>(new CounterUnitTypeEqualityComparer());
				foreach(CounterUnitType type in Enum.GetValues(typeof(CounterUnitType))) {
					counterUnitsByType[type] = new List<CounterUnit>();
				}
				foreach(var unit in techTree.items.Values) {
					counterUnitsByType[unit.type].Add(unit);
				}
			}
			return counterUnitsByType;
		}
	}
	
	// Requirement Ids
	Dictionary<int, Building> buildingsByLevelRequirementId;
	/// <summary>
	/// Both requirement-id maps are built together on first access to either of them, and
	/// OnTechTreeUpdate resets both.
	/// </summary>
	public Dictionary<int, Building> BuildingsByLevelRequirementId {
		get { if(buildingsByLevelRequirementId == null) { GenerateRequirementIdDicts(); } return buildingsByLevelRequirementId; }
	}

	Dictionary<int, Building> buildingsByCountRequirementId;
	public Dictionary<int, Building> BuildingsByCountRequirementId {
		get { if(buildingsByCountRequirementId == null) { GenerateRequirementIdDicts(); } return buildingsByCountRequirementId; }
	}
	/// <summary>
	/// Keys come from each building's stats[1] entry. Indexer assignment means a later building
	/// with the same id overwrites an earlier one.
	/// </summary>
	private void GenerateRequirementIdDicts() {
		buildingsByCountRequirementId = new Dictionary<int, Building>();
		buildingsByLevelRequirementId = new Dictionary<int, Building>();

		foreach(var building in techTree.buildings.Values) {
			int countId = building.stats[1].countRequirementId;
			int levelId = building.stats[1].levelRequirementId;

			buildingsByCountRequirementId[countId] = building;
			buildingsByLevelRequirementId[levelId] = building;
		}
	}

	// BuildingType To Buildings
	Dictionary<Building.BuildingType, List<Building>> buildingTypeToBuildings;
	/// <summary>
	/// The dictionary is built once by grouping every building under its type cast to
	/// Building.BuildingType, keeping dictionary iteration order within each group.
	/// </summary>
	public List<Building> BuildingsForBuildingType(Building.BuildingType queryType) {
		if(buildingTypeToBuildings == null) {
			buildingTypeToBuildings = new Dictionary<Building.BuildingType, List<Building>>();
			
			foreach (var building in techTree.buildings.Values) {
				var type = (Building.BuildingType)building.type;
				List<Building> buildingsOfType = null;

				if(!buildingTypeToBuildings.TryGetValue(type, out buildingsOfType)){
					buildingsOfType = new List<Building>();
					buildingTypeToBuildings[type] = buildingsOfType;
				}

				buildingsOfType.Add(building);
			}
		}

		return buildingTypeToBuildings.GetValueOrNull(queryType);
	}

	// Troop Research
	Dictionary<int, Requirement> troopIdToResearch;
	/// <summary>
	/// The map is built once from RESEARCH requirements only, using the attribute keys of each
	/// requirement's level 1. A key must start with the per-troop training-unlock prefix and end in
	/// an integer after its last underscore. For example, such a key ending "_42" maps troop 42 to
	/// that requirement. A later requirement naming the same troop overwrites an earlier one.
	/// </summary>
	public Requirement GetTroopResearch(int troopId) {
		if(troopIdToResearch == null) {
			troopIdToResearch = new Dictionary<int, Requirement>();
			foreach(var researchReq in techTree.requirements.Values) {
				if(researchReq.type != RequirementType.RESEARCH) {
					continue;
				}
				var levelOne = researchReq.levels.GetValueOrNull(1);
				if(levelOne != null) {
					foreach(string attributeKey in levelOne.attributes.Keys) {
						if(!attributeKey.StartsWith(AttributeKey.PER_TROOP_TRAINING_UNLOCK_ADDITION.GetDatabaseKey())) {
							continue;
						}

						// The key is split at its last underscore rather than at the prefix
						// length, so only the final segment is parsed. Keys with no underscore or
						// a non-numeric tail are skipped.
						var chopIndex = attributeKey.LastIndexOf('_');
						if(chopIndex < 0) {
							continue;
						}

						// The troop id is the part of the attribute key after the prefix
						var substringTroopId = attributeKey.Substring(chopIndex + 1);
						int parsedTroopId = 0;
						if(!int.TryParse(substringTroopId, out parsedTroopId)) {
							continue;
						}
						
						troopIdToResearch[parsedTroopId] = researchReq;
					}
				}
			}
		}

		return troopIdToResearch.GetValueOrNull(troopId);
	}

	// Valid Tutorial Tracks
	HashSet<int> _validTutorialTracks;
	/// <summary>
	/// A track counts as valid only when it has a stage 1 that is non-null, active and reports
	/// IsCompatible.
	/// </summary>
	public HashSet<int> validTutorialTracks() {
		if (_validTutorialTracks == null) {
			_validTutorialTracks = new HashSet<int> ();
			TutorialStage stage = null;
			foreach (int track in techTree.tutorials.Keys) {
				if (techTree.tutorials [track].TryGetValue (1, out stage)) {
					if (stage != null && stage.active && stage.IsCompatible ()) {
						_validTutorialTracks.Add (track);
					}
				}
			}
		}
		return _validTutorialTracks;
	}

	// Clan Chest to World PVE Drops
	Dictionary<int, List<int>> clanChestToWorldPveDropMap;
	public List<int> WorldPveDropsForClanChest(int clanChestId) {
		if (clanChestToWorldPveDropMap == null) {
			GenerateClanChestToWorldPveDropMap();
		}
		return clanChestToWorldPveDropMap.GetValueOrDefault(clanChestId);
	}
	/// <summary>
	/// Drop rows are grouped by clanChestId and keep their list order. For example, rows (5,10),
	/// (5,11) and (6,12) give 5 → [10,11] and 6 → [12]. A null drop list leaves the map empty.
	/// </summary>
	private void GenerateClanChestToWorldPveDropMap() {
		clanChestToWorldPveDropMap = new Dictionary<int, List<int>>();

		if (techTree.clanChestWorldPveDrops != null) {
			foreach (var drop in techTree.clanChestWorldPveDrops) {
				List<int> dropsForClanChest;
				if(!clanChestToWorldPveDropMap.TryGetValue(drop.clanChestId, out dropsForClanChest)) {
					dropsForClanChest = new List<int>();
					clanChestToWorldPveDropMap[drop.clanChestId] = dropsForClanChest;
				}
				dropsForClanChest.Add(drop.worldPveId);
			}
		}

	}

	// Sorted Roles
	List<Role> sortedRoles;
	/// <summary>
	/// The list is sorted by the roles' integer values. It is a copy from GetRoles, so sorting
	/// leaves the dictionary untouched. Callers receive the cached list itself.
	/// </summary>
	public List<Role> GetSortedRoles() {
		if (sortedRoles == null) {
			sortedRoles = GetRoles();
			sortedRoles.Sort((role1, role2) => ((int)role1).CompareTo((int) role2));
		}

		return sortedRoles;
	}
	/// <summary>
	/// Returns a new list on every call, in the dictionary's key order.
	/// </summary>
	public List<Role> GetRoles() {
		return new List<Role> (techTree.rolesAndPermissions.Keys);
	}

	// Clan Permissions
	public List<Permission> PermissionsForRole(Role role) {
		// For a known role the stored list itself is returned, so changing it changes the tree. An
		// unknown role gets a fresh empty list.
		List<Permission> permissions;
		if(!techTree.rolesAndPermissions.TryGetValue(role, out permissions)) {
			permissions = new List<Permission>();
		}
		return permissions;
	}

	Dictionary<string, List<Unfolding>> unfoldings;
	/// <summary>
	/// Unfoldings are grouped by key, and each group is sorted by level ascending. For example,
	/// levels 3, 1, 2 under one key come back as 1, 2, 3. List.Sort is unstable, so entries with
	/// equal levels have no fixed order.
	/// </summary>
	public List<Unfolding> GetUnfoldings(string unfoldingKey) {
		if(unfoldings == null) {
			unfoldings = new Dictionary<string, List<Unfolding>>();

			// Build the dictionary
			foreach(var unfolding in techTree.unfoldings) {
				string key = unfolding.key;
				if(!unfoldings.ContainsKey(key)) {
					unfoldings[key] = new List<Unfolding>();
				}
				unfoldings[key].Add(unfolding);
			}

			// Sort the resulting unfoldings in ascending order
			foreach(var list in unfoldings.Values) {
				list.Sort((x, y) => x.level.CompareTo(y.level));
			}
		}

		return unfoldings.GetValueOrNull(unfoldingKey);
	}
	#endregion

	/// <summary>
	/// logPrefix is set here so every log line from this store carries the same prefix.
	/// </summary>
	public TechTreeStore()
	{
		logPrefix = Logging.GetLogPrefix (this);
	}

	/// <summary>
	/// The order matters. The environment variable is set before any formatter in Deserialize is
	/// created, and the hook is registered before loading. If loading fails, the tree is left null
	/// and a later "tech_tree" response can still supply it through OnTechTreeUpdate.
	/// </summary>
	public void Initialize()
	{
		Environment.SetEnvironmentVariable("MONO_REFLECTION_SERIALIZER", "yes");
		
		// Register a response hook with the remote client so when we receive the
		// tech tree update we can serialize it
		KrakenApplication.Instance.remoteClient.AddResponseHook<TechTree>("tech_tree", this, OnTechTreeUpdate);

		try{
			Deserialize();
		} catch (Exception ex) {
			Logging.LogException (ex, "{0}: Unable to deserialize tech tree.  Continuing without it.", logPrefix);
			techTree = null;
			techTreeData = null;
		}
	}

	/// <summary>
	/// Deletes the cache directory recursively and nulls techTree. Because UpdateTechTree checks
	/// techTree for null, the next update takes the full-replace path instead of merging.
	/// </summary>
	public void ClearCache()
	{
		if(Directory.Exists(PatchedTechTreePath))
		{
			Directory.Delete(PatchedTechTreePath, true);
		}
		techTree = null;
	}

	/// <summary>
	/// An update is applied when no tree is loaded, when its language differs, or when its version
	/// is newer. For example, with version 7 loaded in the same language, versions 7 and below are
	/// ignored and 8 is applied. The null check comes first so that DoesUpdateLanguageMatch never
	/// reads a null techTree.
	/// </summary>
	public void OnTechTreeUpdate(TechTree techTree) 
	{
		if(this.techTree == null || !DoesUpdateLanguageMatch(techTree) || techTree.version > this.techTree.version)
		{
			UpdateTechTree(techTree);
			Serialize();

			// Clear cached data
			enforcedLandIdOptions = null;
			unenforcedLandIdOptions = null;
			landPveByLandId = null;
			equipmentSlotMap = null;
			relicIngredientMap = null;
			counterUnitsByType = null;
			buildingsByCountRequirementId = null;
			buildingsByLevelRequirementId = null;
			buildingTypeToBuildings = null;
			troopIdToResearch = null;
			clanChestToWorldPveDropMap = null;
			sortedRoles = null;
			unfoldings = null;
		}
	}

	/// <summary>
	/// A linear scan that returns the first entry matching both type and category, or null when
	/// none matches.
	/// </summary>
	public RequirementCategory GetRequirementCategory(RequirementType type, int category)
	{
		RequirementCategory rCategory = null;
		foreach(RequirementCategory data in techTree.requirementCategories)
		{
			if(data.type == type && data.category == category)
			{
				rCategory = data;
				break;
			}
		}
		return rCategory;
	}

	/// <summary>
	/// Tries the patched cache first and the bundled assets second. Each path fills techTreeData
	/// one field per work item, validates it, wraps it and returns. If the cache directory is
	/// absent, the first try block does nothing and loading falls through to the bundled assets.
	/// </summary>
	public void Deserialize()
	{
		try {
			// Search for the patched tech tree
			if(Directory.Exists(PatchedTechTreePath)) {
				techTreeData = new TechTree();
				FieldInfo[] techTreeInfo = typeof(TechTree).GetFields();
				
				// Shared by all workers. If several fields fail, the exception written last is the
				// one kept.
				Exception deserializeError = null;
				ThreadWorkloadExecutor<FieldInfo> workloadExecutor = new ThreadWorkloadExecutor<FieldInfo>((info) => {
					try {
						var formatter = new BinaryFormatter();
						formatter.Binder = new AllowAllAssemblyVersionsDeserializationBinder();
						using (Stream stream = new FileStream(GetPatchedTechTreePartPath(info.Name), FileMode.Open,
																FileAccess.Read, FileShare.Read)) {
							// Each worker sets a different field on the shared techTreeData.
							info.SetValue(techTreeData, formatter.Deserialize(stream));
						}
					}catch (Exception ex) {
						deserializeError = ex;
					}
				});
				MultithreadedWorkloadComplete<FieldInfo> executionComplete = new MultithreadedWorkloadComplete<FieldInfo>((info) => {
				});
				MultithreadedWorkloadPackageComplete<FieldInfo> packageComplete = new MultithreadedWorkloadPackageComplete<FieldInfo>((workLoad, firstIndex, lastIndex) => {
				});
				ThreadPoolScheduler scheduler = Loom.StartMultithreadedWorkloadExecution(
					workloadExecutor,
					techTreeInfo,
					executionComplete,
					packageComplete
				);
				// Blocks the calling thread, polling every 100 ms, until the scheduler reports
				// that every field has been processed.
				while(scheduler.Progress < 1.0f) {
					Thread.Sleep(100);
				}
				
				if (deserializeError != null) {
					// The worker's exception is rethrown on the calling thread. The catch below
					// then deletes the cache directory and falls back to the bundled assets.
					throw deserializeError;
				}
				techTreeData.Validate();
				techTree = new AccessibleTechTree(techTreeData);
				return;
			}
		}
		catch(Exception ex) {
			// Deleting the cache means later loads use the bundled data until a new update is
			// serialized.
			Logging.LogException (ex, "{0}: Error deserializing patched tech tree, deleting it.", logPrefix);
			try {
				Directory.Delete(PatchedTechTreePath, true);
			} catch(Exception e) {
				Logging.LogException (e, "{0}: Delete failed.", logPrefix);
			}
		}

		// If we did not find the patched tech tree, look for the shipped binary
		try {
			// All Resources.Load calls happen here on the calling thread. The workers receive only
			// in-memory streams, indexed the same way as techTreeInfo.
			techTreeData = new TechTree();
			FieldInfo[] techTreeInfo = typeof(TechTree).GetFields();
			
			MemoryStream[] bundleStreams = new MemoryStream[techTreeInfo.Length];
			for(int i = 0; i < techTreeInfo.Length; ++i) {
				TextAsset asset = Resources.Load(GetBundledTechTreePartPath(techTreeInfo[i].Name)) as TextAsset;
				// A single missing piece aborts the whole bundled load.
				if(asset == null) {
					throw new Exception("Bundled tech tree piece not found: " + techTreeInfo[i].Name);
				}

				// Create a memory stream backed by the bytes in the shipped tech tree
				bundleStreams[i] = new MemoryStream(asset.bytes);
			}
			
			Exception deserializeError = null;
			// The indexed executor passes each field's position, so the worker reads the stream
			// that belongs to that field.
			ThreadWorkloadExecutorIndexed<FieldInfo> workloadExecutor = new ThreadWorkloadExecutorIndexed<FieldInfo>((info, index) => {
				try {
					var formatter = new BinaryFormatter();
					formatter.Binder = new AllowAllAssemblyVersionsDeserializationBinder();
                    // Plain Deserialize: this runtime has no UnsafeDeserialize, nor the LinkDemand check it
                    // once avoided.
					info.SetValue(techTreeData, formatter.Deserialize(bundleStreams[index]));
				}catch (Exception ex) {
					deserializeError = ex;
				}
			});
			MultithreadedWorkloadComplete<FieldInfo> executionComplete = new MultithreadedWorkloadComplete<FieldInfo>((info) => {
			});
			MultithreadedWorkloadPackageComplete<FieldInfo> packageComplete = new MultithreadedWorkloadPackageComplete<FieldInfo>((workLoad, firstIndex, lastIndex) => {
			});
			ThreadPoolScheduler scheduler = Loom.StartMultithreadedWorkloadExecution(
				workloadExecutor,
				techTreeInfo,
				executionComplete,
				packageComplete
				);
			while(scheduler.Progress < 1.0f) {
				Thread.Sleep(100);
			}
			
			if (deserializeError != null) {
				throw deserializeError;
			}
			techTreeData.Validate();
			techTree = new AccessibleTechTree(techTreeData);

			return;
		}
		catch (Exception ex) {
			Logging.LogException (ex, "{0}: Error deserializing bundled tech tree", logPrefix);
		}
		
		// Reached only when both sources fail, which leaves no tree until OnTechTreeUpdate
		// supplies one.
		techTree = null;
		techTreeData = null;
		Logging.LogError ("{0}: No tech tree files could be deserialized", logPrefix);
	}

	/// <summary>
	/// Writes each public TechTree field of techTreeData to its own file, in sequence on the
	/// calling thread, mirroring the layout Deserialize reads. If a write throws partway through,
	/// the directory holds only some files. Deserialize then hits a missing file and falls back to
	/// the bundled assets.
	/// </summary>
	public void Serialize()
	{
		Logging.LogError ("{0}: Start serialize", logPrefix);
		if(Directory.Exists(PatchedTechTreePath))
		{
			Directory.Delete(PatchedTechTreePath, true);
		}
		Directory.CreateDirectory(PatchedTechTreePath);

		FieldInfo[] fields = typeof(TechTree).GetFields();
		foreach(FieldInfo info in fields)
		{
			string path = GetPatchedTechTreePartPath(info.Name);
			IFormatter formatter = new BinaryFormatter();
			using (Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				formatter.Serialize(stream, info.GetValue(techTreeData));
				stream.Close();
			}
		}
	}

	public void UpdateTechTree(TechTree update)
	{
		if(techTree == null || !DoesUpdateLanguageMatch(update))
		{
			// The update object itself becomes techTreeData, with no copy made. It is stamped with
			// the configured data model version and validated before it is wrapped.
			techTreeData = update;
			techTreeData.dataModelVersion = KrakenConfig.Instance.techTreeDataModelVersion;
            techTreeData.Validate();
			techTree = new AccessibleTechTree(update);

			return;
		}

		// Merge all possible updates
		MergeDict<Building>(ref techTreeData.buildings, update.buildings);
		MergeDict<TechTreeCityQuest>(ref techTreeData.cityQuests, update.cityQuests);
		MergeDict<Requirement>(ref techTreeData.requirements, update.requirements);
		MergeDict<Troop>(ref techTreeData.troops, update.troops);
		MergeDict<WorldPve>(ref techTreeData.pves, update.pves);
		MergeDict<LandPve>(ref techTreeData.landPves, update.landPves);
		MergeDict<LandDetail>(ref techTreeData.landDetails, update.landDetails);
		MergeDict<ResourceNode>(ref techTreeData.resourceNodes, update.resourceNodes);
		MergeDict<Wonder>(ref techTreeData.wonders, update.wonders);
		MergeDict<CounterUnit>(ref techTreeData.items, update.items);
		MergeDoubleDict<HeroTier>(ref techTreeData.heroTiers, update.heroTiers);
		MergeDict<HeroLevelCurve>(ref techTreeData.heroLevelCurves, update.heroLevelCurves);
		MergeDoubleDict<HeroRank>(ref techTreeData.heroRanks, update.heroRanks);
		MergeDict<HeroAbility>(ref techTreeData.heroAbilities, update.heroAbilities);
		MergeDict<ExperienceUnit>(ref techTreeData.equipment, update.equipment);
		MergeDict<ExperienceUnitLevelCurve>(ref techTreeData.equipmentCurves, update.equipmentCurves);
		MergeDict<AttributeCurve>(ref techTreeData.attributeCurves, update.attributeCurves);
		MergeDict<RewardContainer>(ref techTreeData.rewardContainers, update.rewardContainers);
		MergeDict<ClanChest>(ref techTreeData.clanChests, update.clanChests);
		MergeList<ClanChestWorldPveDrop>(ref techTreeData.clanChestWorldPveDrops, update.clanChestWorldPveDrops);

		MergeDoubleDict<TutorialStage>(ref techTreeData.tutorials, update.tutorials);

		MergeList<RequirementCategory>(ref techTreeData.requirementCategories, update.requirementCategories);
		MergeList<Unfolding>(ref techTreeData.unfoldings, update.unfoldings);
		StringsTechTree.Merge(ref techTreeData.strings, update.strings);

		// The accessible tree reads this dictionary itself, so the update's roles go into it.
		techTreeData.rolesAndPermissions.Clear();
		foreach(var role in update.rolesAndPermissions) techTreeData.rolesAndPermissions[role.Key] = role.Value;

		// The version is copied last, so the next OnTechTreeUpdate compares against the merged
		// tree's version.
		techTreeData.version = update.version;
	}
	
	/// <summary>
	/// The languages match when they are equal, or when the loaded language is null and
	/// LocalizationService treats the update's language as the default.
	/// </summary>
	private bool DoesUpdateLanguageMatch(TechTree update) {
		return (techTree.techTreeLanguage == null && LocalizationService.IsDefault(update.techTreeLanguage)) 
				|| techTree.techTreeLanguage == update.techTreeLanguage;
	}
	
	/// <summary>
	/// A null update does nothing, and a null origin takes the update dictionary by reference.
	/// Otherwise each key is overwritten or added. For example, {1:A,2:B} merged with {2:C,3:D}
	/// gives {1:A,2:C,3:D}.
	/// </summary>
	public static void MergeDict<T>(ref Dictionary<int, T> origin, Dictionary<int, T> updates)
	{
		if(updates == null)
		{
			return;
		}
		if(origin == null)
		{
			origin = updates;
			return;
		}

		foreach(var kvp in updates)
		{
			if(origin.ContainsKey(kvp.Key))
			{
				origin[kvp.Key] = kvp.Value;
			}
			else
			{
				origin.Add(kvp.Key, kvp.Value);
			}
		}
	}

	/// <summary>
	/// Outer keys that exist are merged key by key. New outer keys take the update's inner
	/// dictionary by reference. For example, {1:{1:a}} merged with {1:{2:b},2:{1:c}} gives
	/// {1:{1:a,2:b},2:{1:c}}.
	/// </summary>
	public static void MergeDoubleDict<T>(ref Dictionary<int, Dictionary<int, T>> origin, Dictionary<int, Dictionary<int, T>> updates)
	{
		if(updates == null)
		{
			return;
		}
		if(origin == null)
		{
			origin = updates;
			return;
		}

		foreach(var kvp in updates)
		{
			if(origin.ContainsKey(kvp.Key))
			{
				Dictionary<int, T> inner = origin[kvp.Key];
				// Goes through a local and writes it back, because MergeDict replaces a null inner
				// dictionary through its ref parameter.
				MergeDict<T>(ref inner, kvp.Value);
				origin[kvp.Key] = inner;
			}
			else
			{
				origin.Add(kvp.Key, kvp.Value);
			}
		}
	}

	/// <summary>
	/// Consumes the update list, removing items from its front, so the caller's list ends up empty.
	/// Each item replaces the first origin element it Equals, or is appended otherwise. For
	/// example, origin [A,B] with updates [B',C], where B' equals B, gives [A,B',C].
	/// </summary>
	public static void MergeList<T>(ref List<T> origin, List<T> updates)
	{
		if(updates == null)
		{
			return;
		}
		if(origin == null)
		{
			origin = updates;
			return;
		}

		while(updates.Count > 0)
		{
			T current = updates[0];
			updates.RemoveAt(0);
			for(int i=0; i < origin.Count; i++)
			{
				if(origin[i].Equals(current))
				{
					origin[i] = current;
					// Marks the item as used. An unmatched item equal to default(T), which is null
					// for reference types, is also never appended.
					current = default(T);
					break;
				}
			}
			if(current != null && !current.Equals(default(T)))
			{
				origin.Add(current);
			}
		}
	}
	
	// Land
	Dictionary<int, List<Building>> enforcedLandIdOptions;
	/// <summary>
	/// Built together with enforcedLandIdOptions by ConstructableBuildingsForLand, and reset
	/// together in OnTechTreeUpdate.
	/// </summary>
	List< Building> unenforcedLandIdOptions;
	public bool isEnforcedLand(int landId) {
		// Building the maps does not depend on the landId passed in.
		if(enforcedLandIdOptions == null) { ConstructableBuildingsForLand(landId); }

		return enforcedLandIdOptions.ContainsKey(landId);
	}
	/// <summary>
	/// Reads each building's count requirement from its stats[1] entry. Every requirement level
	/// with a requiredLandId adds the building to that land's list. The first level without one
	/// adds it once to the list for any land, so a building can appear in both. For example, levels
	/// with land 3, none and none put the building under land 3 and once in the any-land list.
	/// Buildings whose requirement is missing are logged and skipped.
	/// </summary>
	public List<Building> ConstructableBuildingsForLand(int landId) {
		if(enforcedLandIdOptions == null) {
			enforcedLandIdOptions = new Dictionary<int, List<Building>>();
			unenforcedLandIdOptions = new List< Building>();
			
			foreach(var building in techTree.buildings.Values) {
				bool addedToUenforced = false;

				Requirement maxCountReq = null;
				if(!techTree.requirements.TryGetValue(building.stats[1].countRequirementId, out maxCountReq)) {
					Logging.LogError("Building: max count requirement data missing for requirement id: {0}", building.stats[1].countRequirementId);
					continue;
				}
				
				foreach(var levelReq in maxCountReq.levels.Values) {
					if(levelReq.requiredLandId != null) {
						List<Building> buildingsForLand;
						if(!enforcedLandIdOptions.TryGetValue((int)levelReq.requiredLandId, out buildingsForLand)) {
							buildingsForLand = new List<Building>();
							enforcedLandIdOptions[(int)levelReq.requiredLandId] = buildingsForLand;
						}
						buildingsForLand.Add(building); // A building that may be constructed in this land
						
					} else if(!addedToUenforced) {
						unenforcedLandIdOptions.Add(building); // A building that may be constructed in any land
						addedToUenforced = true;
					}
				}
			}

			// Sort all buildings that can be built per land by their sort type
			foreach(var buildingArray in enforcedLandIdOptions.Values) {
				buildingArray.Sort(delegate(Building a, Building b) {
					return a.sortType.CompareTo(b.sortType);
				});
			}

			// Sort the unenforced land buildings by sort type
			unenforcedLandIdOptions.Sort(delegate(Building a, Building b) {
				return a.sortType.CompareTo(b.sortType);
			});
		}

		List<Building> buildings;
		// Returns the shared cached list, either the land's own list or the any-land list when the
		// land has none.
		if(enforcedLandIdOptions.TryGetValue(landId, out buildings)) {
			return buildings;
		} else {
			return unenforcedLandIdOptions;
		}
	}

	Dictionary< int, Dictionary<int, LandPve>> landPveByLandId;
	/// <summary>
	/// Builds a map from landId to landPveIndex to LandPve. Dictionary.Add throws if two entries
	/// share the same land and index pair. Returns null when the land or the index is absent; the
	/// index defaults to 0.
	/// </summary>
	public LandPve GetLandPveByLandId(int landId, int landPveIndex = 0) {
		if(landPveByLandId == null) {
			landPveByLandId = new Dictionary<int, Dictionary<int, LandPve>>();
			var enumerator = techTree.landPves.GetEnumerator();
			Dictionary<int, LandPve> landDict;

			while(enumerator.MoveNext()) {
				if(!landPveByLandId.TryGetValue(enumerator.Current.Value.landId, out landDict)) {
					landDict = new Dictionary<int, LandPve>();
					landPveByLandId[enumerator.Current.Value.landId] = landDict;
				}

				landDict.Add(enumerator.Current.Value.landPveIndex, enumerator.Current.Value);
			}
		}

		Dictionary<int, LandPve> landPve;
		if(!landPveByLandId.TryGetValue(landId, out landPve) || landPve == null) {
			return null;
		}

		LandPve retVal = null;
		if(!landPve.TryGetValue(landPveIndex, out retVal) || retVal == null) {
			return null;
		}

		return retVal;
	}

	Dictionary<ExperienceUnitType, Dictionary<ExperienceUnitSlot, List<ExperienceUnit>>> equipmentSlotMap;
	/// <summary>
	/// Each unit is listed under every type and slot pair in its validSlots, and each list is
	/// sorted by sortType. An unknown type or slot gets a fresh empty list. A known pair returns
	/// the shared cached list.
	/// </summary>
	public List<ExperienceUnit> EquipmentForSlot(ExperienceUnitType type, ExperienceUnitSlot slot) {
		// Generating the equipment slot map
		if (equipmentSlotMap == null) {
			equipmentSlotMap = new Dictionary<ExperienceUnitType, Dictionary<ExperienceUnitSlot, List<ExperienceUnit>>>();
			foreach(KeyValuePair<int, ExperienceUnit> kvp in techTree.equipment) {
				foreach(ExperienceUnitLocation slotType in kvp.Value.validSlots) {
					Dictionary<ExperienceUnitSlot, List<ExperienceUnit>> slotToEquipment;
					if(!equipmentSlotMap.TryGetValue(slotType.type, out slotToEquipment)) {
						equipmentSlotMap[slotType.type] = slotToEquipment = new Dictionary<ExperienceUnitSlot, List<ExperienceUnit>>();
					}
					List<ExperienceUnit> equipmentForSlot;
					if(!slotToEquipment.TryGetValue(slotType.slot, out equipmentForSlot)) {
						slotToEquipment[slotType.slot] = equipmentForSlot = new List<ExperienceUnit>();
					}
					equipmentForSlot.Add(kvp.Value);
				}
			}
			// Sorting each equipment set in the appropriate order
			foreach(KeyValuePair<ExperienceUnitType, Dictionary<ExperienceUnitSlot, List<ExperienceUnit>>> kvp in equipmentSlotMap) {
				foreach(KeyValuePair<ExperienceUnitSlot, List<ExperienceUnit>> innerKvp in kvp.Value) {
					innerKvp.Value.Sort(delegate(ExperienceUnit unit1, ExperienceUnit unit2) {
						return unit1.sortType.CompareTo(unit2.sortType);
					});
				}
			}
		}
		// Return appropriate set of equipment
		if (!equipmentSlotMap.ContainsKey(type)) {
			return new List<ExperienceUnit>();
		}
		if (!equipmentSlotMap[type].ContainsKey(slot)) {
			return new List<ExperienceUnit>();
		}
		return equipmentSlotMap[type][slot];
	}
	
	Dictionary<int, Dictionary<int, List<int>>> relicIngredientMap;
	/// <summary>
	/// Only Relic items are indexed. The map goes from ingredient counter-unit id to relic id to
	/// the CraftMap keys whose inputs include that ingredient. For example, relic 50 with recipe
	/// key 2 using units 7 and 8 gives 7 → {50:[2]} and 8 → {50:[2]}.
	/// </summary>
	public Dictionary< int, List<int>> RecipesForIngredient(int ingredientId) {
		if(relicIngredientMap == null) {
			// Find Relics with recipes
			relicIngredientMap = new Dictionary<int, Dictionary<int, List<int>>>();
			foreach(var pair in techTree.items) {
				if(pair.Value.type != CounterUnitType.Relic) {
					continue;
				}
				
				RelicCounterUnit relic = (RelicCounterUnit)pair.Value;
				foreach(var craftPair in relic.CraftMap) {
					
					foreach(var ingredientPair in craftPair.Value.inputCounterUnits) {
						
						Dictionary<int, List<int>> ingredientDict;
						if(relicIngredientMap.TryGetValue(ingredientPair.counterUnitId, out ingredientDict)) {
							List<int> conversionList;
							if(ingredientDict.TryGetValue(relic.id, out conversionList)) {
								conversionList.Add(craftPair.Key);
							} else {
								ingredientDict[relic.id] = new List<int>{ craftPair.Key };
							}
						} else {
							relicIngredientMap[ingredientPair.counterUnitId] = new Dictionary<int, List<int>>{ {relic.id, new List<int>{ craftPair.Key } }};
						}
					}
				}
			}
		}
		
		// Return dict of recipes that have our counter unit
		Dictionary< int, List<int>> ingredientRecipes = null;
		// An unknown ingredient gets an empty dictionary that is stored in the map, so later calls
		// return that same instance.
		if(!relicIngredientMap.TryGetValue(ingredientId, out ingredientRecipes)) {
			ingredientRecipes = new Dictionary< int, List<int>>();
			relicIngredientMap[ingredientId] = ingredientRecipes;
		}
		return ingredientRecipes;
	}
}
