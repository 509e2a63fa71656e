using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;

/// <summary>
/// Holds map lands, land states, explorations, constructions and city combats from server updates,
/// with counters and cached building counts worked out from them.
/// </summary>
public class LandStore : KrakenBaseStore<LandStore>
{
	// Deprecated
	[Obsolete("Use user_lands instead - ask Sam :) ")]
	public ObservableDictionary<int, Land> lands;
	public float nextLandCost;
	public int nextLandTimeCost;
	public ObservableDictionary<int, UserLandState> userLandStates;
	public ObservableDictionary<int, Exploration> userExplorations;
	public ObservableDictionary<int, Construction> userConstructions;
	public ObservableDictionary<int, CityCombat> userCityCombats; // Handles city pve and city combat expiration time updates

	/// <summary>
	/// Construction and exploration counts change only on land updates, by going up or down when a
	/// plot gains or loses one; they are not recounted.
	/// </summary>
	public int constructionCount = 0;
	public int landsExplored = 0;
	public int explorationCount = 0;
	public int townHallLevel = 0;
	public int townHallLandId = 0;

	// Stores information about all UserBuildings stored in StoreManager.lands
	private Dictionary<int, List<UserBuildingLocation>> buildingOnLand = null;
	// Cached by GetOwnedBuildingTypeCounts
	// <buildingType, count>
	private Dictionary<int, int> ownedBuildingTypeCounts = new Dictionary<int, int>();
	private bool ownedBuildingTypeCountsDirty = true;

	// Cached by GetOwnedBuildingCounts
	// <buildingId, count>
	private Dictionary<int, int> ownedBuildingCounts = new Dictionary<int, int>();
	private bool ownedBuildingCountsDirty = true;


	public LandStore()
	{
		storeTrx.Add(lands = new ObservableDictionary<int, Land>());
		storeTrx.Add(userLandStates = new ObservableDictionary<int, UserLandState>());
		storeTrx.Add(userExplorations = new ObservableDictionary<int, Exploration>());
		storeTrx.Add(userConstructions = new ObservableDictionary<int, Construction>());
		storeTrx.Add(userCityCombats = new ObservableDictionary<int, CityCombat>()); 

		KrakenApplication.Instance.remoteClient.AddResponseHook<MapState>("map_state", this, OnMapUpdate);
		KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, UserLandState>>("user_lands", this, OnUserLandStatesUpdate);
		KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, Exploration>>("explorations", this, OnUserExplorationTimerUpdate);
		KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, Construction>>("constructions", this, OnConstructionTimerUpdate);
		KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, CityCombat>>("city_combats", this, OnCityCombatTimerUpdate);
	}

	/// <summary>
	/// Built lazily, grouped by building id; land updates set it back to null so the next read
	/// rebuilds it.
	/// </summary>
	public Dictionary<int, List<UserBuildingLocation>> BuildingOnLand
	{
		get
		{
			if (buildingOnLand == null)
			{
				buildingOnLand = new Dictionary<int, List<UserBuildingLocation>>();
				// Looking at every plot on the map to find UserBuildings
				// Then we can see if there is a UserBuilding on a certain land this way
				foreach (var landKV in lands)
				{
					var land = landKV.Value;
					var landId = landKV.Key;
					if (land.userBuilding != null)
					{
						// Getting Building, and UserBuilding data
						var building = land.userBuilding.Building;
						var level = land.userBuilding.level;
						// Create the list for this type, if it doesnt exist
						List<UserBuildingLocation> list = null;
						if (!buildingOnLand.TryGetValue(building.id, out list))
						{
							buildingOnLand[building.id] = new List<UserBuildingLocation>();
						}

						// Create a location and add it to the list
						UserBuildingLocation location = new UserBuildingLocation(landId, land.userBuilding);
						buildingOnLand[building.id].Add(location);
					}
				}
			}
			return buildingOnLand;
		}
	}

	public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
	{
		switch (toast.type)
		{
			case ToastType.ConstructionComplete:
				LandService.ConstructableLink();
				break;
			case ToastType.ExploreComplete:
				LandService.ExplorationLink();
				break;
			default:
				break;
		}
	}

	public void OnMapUpdate(MapState mapState)
	{
		if (mapState != null)
		{
			ProcessNextLandCost(mapState.nextLandCost);
			ProcessNextLandTimeCost(mapState.nextLandTimeCost);
			ProcessLandUpdates(mapState.landUpdates);
		}
	}

	public void OnUserLandStatesUpdate(Dictionary<int, UserLandState> landStates)
	{
		if (landStates != null)
		{
			ProcessLandStateUpdates(landStates);
		}
	}

	public void OnUserExplorationTimerUpdate(Dictionary<int, Exploration> explorationTimers)
	{
		if (explorationTimers != null)
		{
			ProcessExplorationTimerUpdates(explorationTimers);
		}
	}

	public void OnConstructionTimerUpdate(Dictionary<int, Construction> constructionTimers)
	{
		if (constructionTimers != null)
		{
			ProcessConstructionTimerUpdates(constructionTimers);
		}
	}

	public void OnCityCombatTimerUpdate(Dictionary<int, CityCombat> cityCombatTimers)
	{
		if (cityCombatTimers != null)
		{
			ProcessCityCombatTimerUpdates(cityCombatTimers);
		}
	}

	private void ProcessLandUpdates(Dictionary<int, LandUpdate> landUpdates)
	{
		if (lands != null && landUpdates != null)
		{
			// Reset Building On Land
			buildingOnLand = null;

			// Same transaction rule as the item store: commit only if this call opened the batch.
			bool batchTransaction = lands.BeginTransaction();
			foreach (int id in landUpdates.Keys)
			{
				LandUpdate landUpdate = landUpdates[id];

				// If the server says it's a null landUpdate, remove it from the local cache.
				// This is slow because the observers are going to print log error statements
				// telling us that the key isn't there. But at this time there isn't ultimately
				// more efficient mechanism for this.
				if (landUpdate == null)
				{
					Logging.LogError("LandUpdate for Land ID {0} was null; this should never happen!", id);
					Logging.LogError("Resetting Land ID {0}.", id);
					lands.Remove(id);
					continue;
				}

				// The town hall's level and land id are kept.
				if (landUpdate.plot != null && landUpdate.plot.userBuilding != null && landUpdate.plot.userBuilding.Building.type == (int)Building.BuildingType.TOWNHALL)
				{ // Set the townhall level
					townHallLevel = landUpdate.plot.userBuilding.level;
					townHallLandId = id;
				}

				//tweak contruction and exploration count by monitoring the changes
				bool previousHasConstruction = (lands.ContainsKey(id) && lands[id].construction != null);
				bool currentHasConstruction = (landUpdate.plot != null && landUpdate.plot.construction != null);

				if (previousHasConstruction && !currentHasConstruction)
				{
					constructionCount--;
					// toast only for completed constructions, not cancelled ones
					if(gameLoaded && lands[id].construction.level > 0)
					{
						ToastOverlayController<ToastType>.ToastNotification toastNotification = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ConstructionComplete, OnToastClick)
						{
							arguments = new object[]{ lands[id].construction.level, lands[id].construction.Building.name }
						};
						EnqueueToast(toastNotification);
					}
				}
				else if (!previousHasConstruction && currentHasConstruction)
				{
					constructionCount++;
				}

				bool previousHasExploration = (lands.ContainsKey(id) && lands[id].exploration != null);
				bool currentHasExploration = (landUpdate.plot != null && landUpdate.plot.exploration != null);

				if (previousHasExploration && !currentHasExploration)
				{
					explorationCount--;
					if(gameLoaded)
					{
						EnqueueToast(new ToastOverlayController<ToastType>.ToastNotification(ToastType.ExploreComplete, OnToastClick));
					}
					// Don't Have landsExplored here because we already got it from the properties
				}
				else if (!previousHasExploration && currentHasExploration)
				{
					explorationCount++;
				}

				// if the landUpdate plot is null, it means there's nothing here any more
				if (landUpdate.plot == null && landUpdate.landPve == null && landUpdate.landCombat == null)
				{
					lands.Remove(id);
					continue;
				}

				// else it's a land we want in our map
				Land oldLand = null;
				// Comes out null when the id is unknown, since TryGetValue leaves the out value at
				// its default on a miss.
				oldLand = lands.TryGetValue(id, out oldLand) ? oldLand : null; // horrible hack

				// Need plot fields from landUpdate.plot, not old land, in case updated land is not loaded
				UserBuilding userBuilding = landUpdate.plot != null ? landUpdate.plot.userBuilding : oldLand != null ? oldLand.userBuilding : null;
				Construction construction = landUpdate.plot != null ? landUpdate.plot.construction : oldLand != null ? oldLand.construction : null;
				Exploration exploration = landUpdate.plot != null ? landUpdate.plot.exploration : oldLand != null ? oldLand.exploration : null;
				List<Reward> drops = landUpdate.plot != null ? landUpdate.plot.drops : oldLand != null ? oldLand.drops : null;

				// These fields do not exist outside of landUpdate, so feed them in directly.
				UserLandPve landPve = landUpdate.landPve;
				CityCombat landCombat = landUpdate.landCombat;

				// At this point this is always false, because a land with all three parts null was
				// removed above.
				bool emptyStarterPlot = (landUpdate.landCombat == null && landUpdate.landPve == null && landUpdate.plot == null);

				Land newLand = new Land(id, userBuilding, construction, exploration, drops, landPve, landCombat, emptyStarterPlot);
				// update only if the land has changed
				if (!newLand.IsIdenticalTo(oldLand))
				{
					lands[id] = newLand;
				}
			}

			if (batchTransaction)
			{
				lands.CommitTransaction();
			}

			// Dirty the building counts
			ownedBuildingTypeCountsDirty = true;
			ownedBuildingCountsDirty = true;
		}
	}

	private void ProcessNextLandCost(float? nextLandCost)
	{
		if (nextLandCost != null)
		{
			this.nextLandCost = nextLandCost.Value;
		}
	}

	private void ProcessNextLandTimeCost(int? nextLandTimeCost)
	{
		if (nextLandTimeCost != null)
		{
			this.nextLandTimeCost = nextLandTimeCost.Value;
		}
	}

	/// <summary>
	/// A null value removes that id; any other value replaces the stored entry.
	/// </summary>
	public void ProcessLandStateUpdates(Dictionary<int, UserLandState> updatedLandStates)
	{
		bool batchTransaction = userLandStates.BeginTransaction();
		foreach (int id in updatedLandStates.Keys)
		{
			// if the server says it's a null stateID, remove it from the local cache
			// this is slow, because the observers are going to print log error statements
			// telling us that the key isn't there.  But at this time there
			// isn't ultimately more efficient mechanism for this

			if (updatedLandStates[id] == null)
			{
				userLandStates.Remove(id);
			}
			else
			{
				userLandStates[id] = updatedLandStates[id];
			}
		}
		if (batchTransaction)
		{
			userLandStates.CommitTransaction();
		}
	}

	public void ProcessExplorationTimerUpdates(Dictionary<int, Exploration> updatedExplorationTimers)
	{
		bool batchTransaction = userExplorations.BeginTransaction();
		foreach (int id in updatedExplorationTimers.Keys)
		{
			// if the server says it's a null stateID, remove it from the local cache
			// this is slow, because the observers are going to print log error statements
			// telling us that the key isn't there.  But at this time there
			// isn't ultimately more efficient mechanism for this
			if (updatedExplorationTimers[id] == null)
			{
				userExplorations.Remove(id);
			}
			else
			{
				userExplorations[id] = updatedExplorationTimers[id];
			}
		}
		if (batchTransaction)
		{
			userExplorations.CommitTransaction();
		}
	}

	public void ProcessConstructionTimerUpdates(Dictionary<int, Construction> updatedConstructionTimers)
	{
		bool batchTransaction = userConstructions.BeginTransaction();
		foreach (int id in updatedConstructionTimers.Keys)
		{
			// if the server says it's a null stateID, remove it from the local cache.
			// this is slow, because the observers are going to print log error statements
			// telling us that the key isn't there.  But at this time there
			// isn't ultimately more efficient mechanism for this
			if (updatedConstructionTimers[id] == null)
			{
				userConstructions.Remove(id);
			}
			else
			{
				userConstructions[id] = updatedConstructionTimers[id];
			}
		}
		if (batchTransaction)
		{
			userConstructions.CommitTransaction();
		}
	}

	public void ProcessCityCombatTimerUpdates(Dictionary<int, CityCombat> updatedCityCombatTimers)
	{
		bool batchTransaction = userCityCombats.BeginTransaction();
		foreach (int id in updatedCityCombatTimers.Keys)
		{
			// if the server says it's a null stateID, remove it from the local cache.
			// this is slow, because the observers are going to print log error statements
			// telling us that the key isn't there.  But at this time there
			// isn't ultimately more efficient mechanism for this
			if (updatedCityCombatTimers[id] == null)
			{
				userCityCombats.Remove(id);
			}
			else
			{
				userCityCombats[id] = updatedCityCombatTimers[id];
			}
		}
		if (batchTransaction)
		{
			userCityCombats.CommitTransaction();
		}
	}

	public void OnGameStateUpdate(GameState gameState)
	{
		if (gameState.mapState != null)
		{
			ProcessNextLandCost(gameState.mapState.nextLandCost);
			ProcessNextLandTimeCost(gameState.mapState.nextLandTimeCost);
			ProcessLandUpdates(gameState.mapState.landUpdates);
		}

		if (gameState.userLands != null)
		{
			ProcessLandStateUpdates(gameState.userLands);
		}

		if (gameState.explorations != null)
		{
			ProcessExplorationTimerUpdates(gameState.explorations);
		}

		if (gameState.constructions != null)
		{
			ProcessConstructionTimerUpdates(gameState.constructions);
		}

		// Handles city pve and city combat expiration time updates
		if (gameState.cityCombats != null)
		{
			ProcessCityCombatTimerUpdates(gameState.cityCombats);
		}
	}

	/// <summary>
	/// Always returns true; results is a copy, so callers may change it without touching the lands
	/// dictionary.
	/// </summary>
	public bool TryGetLands(out Dictionary<int, Land> results, Predicate<Land> predicate = null)
	{
		results = null;

		if (predicate != null)
		{
			// If we've supplied a predicate, construct the dictionary resultset from the Lands which validate
			results = new Dictionary<int, Land>();
			foreach (var kvp in lands)
			{
				if (predicate(kvp.Value))
				{
					results.Add(kvp.Key, kvp.Value);
				}
			}
		}
		else
		{
			// If there's no predicate, simply include everything.
			results = new Dictionary<int, Land>(lands);
		}

		if(results == null)
		{
			return false;
		}

		return true;
	}

	public bool TryGetLandIds(out List<int> landIds, Predicate<Land> predicate = null)
	{
		landIds = null;
		Dictionary<int, Land> results;
		if (TryGetLands(out results, predicate))
		{
			landIds = new List<int>(results.Keys);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns a landId for a land meeting the conditions described by the passed predicate, as well as
	/// the optional comparer function.  Comparison may be used to affect which member of the landset is
	/// resturned.
	/// </summary>
	/// <param name="landId">Output value of found landId</param>
	/// <param name="predicate">Predicate to use to determine matching lands</param>
	/// <param name="comparison">Comparer function to use to affect output in the case of multiple matching landIds</param>
	/// <returns>True: a landId was found.  Fall: a landId was not found</returns>
	public bool TryGetLandId(out int landId,Predicate<CityLayoutLandController> predicate = null,Comparison<CityLayoutLandController> comparison = null)
	{
		// -1 when nothing matches; otherwise the first id in the order given back by
		// CityLayoutController.
		landId = -1;
		List<int> landIds;
		if (TryGetLandIds(out landIds, predicate, comparison))
		{
			landId = landIds[0];
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns a dictionary keyed on landId containing CityLayoutLandControllers associated with
	/// lands from this CityLayoutController, meeting the conditions described by the passed predicate, 
	/// and any comparison function provided to sort the results.
	/// </summary>
	/// <param name="predicate">Predicate to use to determine matching lands</param>
	/// <param name="comparison">Comparer function to use to sort results</param>
	/// <returns></returns> True: A list of landIds was found
	public bool TryGetLandIds(out List<int> landIds, Predicate<CityLayoutLandController> predicate = null, Comparison<CityLayoutLandController> comparison = null)
	{
		landIds = SingletonBehaviour<CityLayoutController>.Instance.GetLandIds(predicate, comparison);
		if(landIds.Count < 1)
		{
			return false;
		}
		return true;
	}

	public bool ConstructionAvailable()
	{
		return GetConstructableLandId() > 0;
	}

	/// <summary>
	/// Gets a Constructable Land from the available Land data
	/// Based off of getExploreLandID
	/// </summary>
	/// <returns>The constructable land identifier</returns>
	/// <remarks>
	/// This returns a landId with construcitonless buildings before empty starter plots. Futhermore, for constructionless buildings that needs to CHOOSE the type. If any of them IS available to the user, a landId of that land would be returned.
	/// When used as conditional statement, this method should be prefered.
	/// </remarks>
	public int GetConstructableLandId()
	{
		int preBuiltLandId = -1;
		int emptyLandId = -1;
		// Initial value is set as biggest float number.
		float bestBuildingCost = float.MaxValue;

		foreach (var kvp in lands)
		{
			var land = kvp.Value;
			if (land.construction == null && land.userBuilding == null && land.exploration == null && land.landPve == null)
			{
				// Empty plot (with no drops leftover)
				if ((land.drops == null || land.drops.Count == 0) && LandService.ConstructionAvailableByLand(kvp.Key))
				{
					preBuiltLandId = kvp.Key;
					break;
				}
			}
			else if (land.userBuilding != null)
			{
				// Building constructed with a way to regenerate && no activity associated

				var constructability = land.userBuilding.Building.GetConstructability(kvp.Key, land.userBuilding.level + 1);

				if (constructability.available)
				{
					// Cost max index would be 3 after removing teleport cost
					float cost =   constructability.costRes1 > 0f ? constructability.costRes1 : constructability.costRes2 > 0f ? constructability.costRes2 : constructability.costRes3 > 0f ? constructability.costRes3 : constructability.costRes4;

					// Comparing with the cheapest: Only choosing earliest-invalid-land with cheapest upgrades to prevent collision with teleport. (NOTE: Idle lands are always > 0 costs)
					if (cost > 0 && cost < bestBuildingCost)
					{
						bestBuildingCost = cost;
						emptyLandId = kvp.Key;
					}
				}
			}
		}

		// Land ids of 0 or below are never chosen as the pre-built result.
		return preBuiltLandId > 0 ? preBuiltLandId : emptyLandId;
	}

	//Based off of getExploreLandID
	//find the lowest number available to explore
	public int GetExplorableLandId()
	{

		int bestLandNumberYet = -1;
		Land bestLandYet = null;
		var enumerator = userLandStates.GetEnumerator();
		while (enumerator.MoveNext())
		{
			int landKey = enumerator.Current.Key;
			var stateWrapper = enumerator.Current.Value;
			if (stateWrapper.state == LandState.UNEXPLORED)
			{
				if (bestLandNumberYet == -1 || bestLandNumberYet > landKey)
				{
					bestLandNumberYet = landKey;
				}
			}
		}
		return bestLandNumberYet;
	}

	/// <summary>
	/// First land with an exploration in dictionary order; 0 when none.
	/// </summary>
	public int GetExplorationLandID()
	{
		foreach (var kvp in lands)
		{
			if (kvp.Value.exploration != null)
			{
				return kvp.Key;
			}
		}

		return 0;
	}
	
	public string GetFormattedLandId(int landId)
	{
		// Remind: We're keeping regular map negative to keep backend consistency, which causes some annoying convert.

		int regularLandId = landId < Singleton<ConfigStore>.Instance.startingLandId ? landId : landId - Singleton<ConfigStore>.Instance.startingLandId + 1;

		return GetFormattedVisualLandId(regularLandId);
	}

	public string GetFormattedVisualLandId(int visualLandId)
	{
		return String.Format(new LocalizedString("#{0}"), visualLandId);
	}
	
	public string GetFormattedExplorationLandID()
	{
		int landId = GetExplorationLandID();
		return GetFormattedLandId(landId);
	}

	public bool GetConstructionLand(out Land land, out int landId)
	{
		foreach (var kvp in lands)
		{
			if (kvp.Value.construction != null)
			{
				land = kvp.Value;
				landId = kvp.Key;
				return true;
			}
		}
		land = null;
		landId = -1;
		return false;
	}

	public int GetConstructionLandID()
	{
		foreach (var kvp in lands)
		{
			if (kvp.Value.construction != null)
			{
				return kvp.Key;
			}
		}

		return 0;
	}

	public bool GetCombatLand(out Land land, out int landId)
	{
		landId = -1;
		land = null;
		foreach (var kvp in lands)
		{
			if (kvp.Value.landCombat != null)
			{
				land = kvp.Value;
				landId = kvp.Key;
				return true;
			}
		}

		return false;
	}

	public int GetCombatLandId()
	{
		foreach (var kvp in lands)
		{
			if (kvp.Value.landCombat != null)
			{
				return kvp.Key;
			}
		}

		return -1;
	}

	public int GetCityPveLandId()
	{
		foreach (var kvp in lands)
		{
			if (kvp.Value.landPve != null)
			{
				return kvp.Key;
			}
		}

		return -1;
	}
	
	/// <summary>
	/// Counts lands at or above startingLandId unless ignoreStartingLandId is set. Lands under
	/// exploration count only when exploring is true.
	/// </summary>
	public int GetExploredLands(bool exploring = false, bool ignoreStartingLandId = false)
	{
		int landsExplored = 0;
		foreach (var kvp in lands)
		{
			if (kvp.Key >= Singleton<ConfigStore>.Instance.startingLandId || ignoreStartingLandId)
			{
				if (kvp.Value != null)
				{
					if (kvp.Value.exploration != null && !exploring || kvp.Value.exploration == null)
						landsExplored++;
				}
			}

		}
		return landsExplored;
	}

	/// <summary>
	/// Builds a dictionary of building type counts of buildings that the player owns
	/// |buildingType, count|
	/// Optimization is in place to cache this information since Guild Tower counts will
	/// be called up to 'tower cap' times during the loop of unit conversions.
	/// Paramaters of Guild Tower is hit on Every unit conversion found since it's ingored as an indirect.
	/// </summary>
	/// <returns></returns>
	public Dictionary<int, int> GetOwnedBuildingTypeCounts()
	{
		if (ownedBuildingTypeCountsDirty)
		{
			ownedBuildingTypeCounts.Clear();
			// Loop over all the player lands, adding counts to the dictionary
			foreach (Land land in lands.Values)
			{
				if (land.userBuilding != null && land.userBuilding.level > 0)
				{
					int buildingId = land.userBuilding.levelRegenUnitId;
					int buildingType = Singleton<TechTreeStore>.Instance.techTree.buildings[buildingId].type;

					if (!ownedBuildingTypeCounts.ContainsKey(buildingType))
					{
						ownedBuildingTypeCounts[buildingType] = 1;
					}
					else
					{
						ownedBuildingTypeCounts[buildingType]++;
					}
				}
			}
			ownedBuildingTypeCountsDirty = false;
		}
		return ownedBuildingTypeCounts;
	}

	/// <summary>
	/// Cached until the next land update, keyed by levelRegenUnitId. A land that only holds a
	/// construction counts as its building, and ids of 0 or below are skipped.
	/// </summary>
	public Dictionary<int, int> GetOwnedBuildingCounts()
	{
		if (ownedBuildingCountsDirty)
		{
			ownedBuildingCounts.Clear();
			// Loop over all the player lands, adding counts to the dictionary
			foreach (Land land in lands.Values)
			{
				// Need to check building and constructions, because a land that is only a construction has no userBuilding
				int buildingId = land.userBuilding != null ? land.userBuilding.levelRegenUnitId : 
					land.construction != null ? land.construction.levelRegenUnitId 
					: -1;
				if (buildingId > 0)
				{
					if (!ownedBuildingCounts.ContainsKey(buildingId))
					{
						ownedBuildingCounts[buildingId] = 0;
					}
					ownedBuildingCounts[buildingId]++;
				}
			}
			ownedBuildingCountsDirty = false;
		}
		return ownedBuildingCounts;
	}

	/// <summary>
	/// Returns a dictionary of attributes keyed on the string of the attribute name.
	/// Values are summed, rather than overridden, when multiple sources of the same
	/// attribute are present in the buildingStats object.
	/// 
	/// Example of filter:
	///		// Entire building gem effect summary, i.e. 'Daily Offering: 5000/d'
	///		ICollection<string> filter = new List<string> { AttributeType.GEM_PER_DAY_GEN, AttributeType.TRAINING_SURGE_GEM  };
	/// </summary>
	/// <param name="stats">Dict of building attributes</param>
	/// <param name="filter">Collection of attributes that will be summed and returned. If a value in stats is not in this list it will be ignored</param>
	/// <returns>Dictionary of the total attribute values</returns>
	public Dictionary<string, float> GetAttributesFromBuildingStats (BuildingStats stats, ICollection<string> filter)
	{
		Dictionary<string, float> summedValues = new Dictionary<string, float>();

		// Defaults summupValues to 0, later additions do not assume 0.
		foreach (var filterItem in filter)
		{
			summedValues[filterItem] = 0f;
		}

		if (stats != null && stats.attributes != null )
		{
			foreach (var filterItem in filter)
			{
				summedValues[filterItem] += stats.attributes.GetValueOrDefault(filterItem, 0f);
			}
		}
		return summedValues;
	}
}
