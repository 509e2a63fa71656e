using UnityEngine;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Utility;

public class CityDragonsController : MonoBehaviour {

	/// <summary>
	/// Built once in Awake from lands that hold a building; it is never rebuilt, so lands built
	/// later are not added. A point lives either here or in exactly one wandering dragon's waypoint
	/// list, never both.
	/// </summary>
	private HashSet<Vector3> availableWaypoints;
	
	/// The starting Y offset to use for a dragon when flying. Note: We're using camera-space Y.
	public float dragonFlightAltitude = 1.5f;
	
	/// How much variance should be on top of the starting height the dragon will fly at.
	public float altitudeVariance = 0.75f;
	
	/// The max number of dragons simultaneously wandering the island.
	public int maxWanderCount = 3;

	/// key = UserHero.heroType
	private readonly Dictionary<int, CityDragonController> cityDragonControllers = new Dictionary<int, CityDragonController> ();

	/// Used to track dragons flying directly to a target; the player is maybe attacking.
	private readonly HashSet<int> dragonsInCombat = new HashSet<int> ();
	
	/// Used to track all dragons wandering.
	private readonly HashSet<int> dragonsWandering = new HashSet<int> ();
	
	/// Cache of flight layers to use after we stop Wandering.
	private readonly Stack<int> dragonFlightLayers = new Stack<int> ();
	
	/// <summary>
	/// Dragon type ids waiting for a free wander slot, served first in, first out; an id can be
	/// queued more than once.
	/// </summary>
	private readonly Queue<int> dragonsOnStandby = new Queue<int> ();
	
	void Awake () {
		CacheBuildingWaypoints ();
	}
	
	void OnEnable () {
		Singleton<HeroStore>.Instance.userHeroes.Observe (OnUserHeroesUpdated);
		// Runs once right away so heroes owned before this component was enabled get their dragons
		// too.
		OnUserHeroesUpdated ();
	}

	void OnUserHeroesUpdated () {
		foreach (KeyValuePair<int, UserHero> kv in Singleton<HeroStore>.Instance.userHeroes) {
			var heroType = kv.Key;
			var userHero = kv.Value;
			if (userHero != null && userHero.HeroRank != null) {
				if (!cityDragonControllers.ContainsKey (heroType)) {
					// Loading is async, so the same hero can start a second load if the store
					// fires again before the first finishes; the later callback finds the entry
					// taken and destroys its own dragon.
					Actor.ConstructFromBundleAsync<CityDragonController> (AssetChannel.Dragon,
						userHero.HeroRank.displayedAsset,
						dragon => {
						if (dragon != null && cityDragonControllers.ContainsKey (userHero.heroType)) {
							// An earlier load for this hero already finished; keep that dragon.
							Destroy (dragon.gameObject);
						} else if (dragon != null) {
							// Keyed by the captured userHero's heroType, which is the same value
							// as heroType from the loop.
							cityDragonControllers[userHero.heroType] = dragon;
							dragon.manager = this;
							dragon.LoadTargetParticles (SingletonBehaviour<CityLayoutController>.Instance.transform);
							dragon.flightAltitude = dragonFlightAltitude;
							dragon.combatAltitude = dragonFlightAltitude;
							Singleton<HeroStore>.Instance.userHeroes.ObserveKey (heroType, OnUserHeroUpdate);
							// Passing null as the old value lets a freshly loaded dragon take on
							// the hero's current combat state at once.
							OnUserHeroUpdate (null, userHero);
						} else {
							Logging.LogError ("Failed to load {0}", userHero.HeroRank.displayedAsset);
						}
					});
				}
			}
		}
		
		// Destroy any controllers that correspond to heroes we no longer have.
		List<int> removedHeroIds = new List<int> ();
		foreach (KeyValuePair<int, CityDragonController> kv in cityDragonControllers) {
			int userHeroId = kv.Key;
			UserHero hero = null;
			if (!Singleton<HeroStore>.Instance.userHeroes.TryGetValue (userHeroId, out hero)
				|| hero == null || !hero.active) {
				Singleton<HeroStore>.Instance.userHeroes.RemoveObservationOnKey (userHeroId, OnUserHeroUpdate);
				// Only the dragon's GameObject is destroyed here; its entry is removed from
				// cityDragonControllers after the loop, since the loop does not change the
				// dictionary while it iterates it.
				Destroy (kv.Value.gameObject);
				removedHeroIds.Add (userHeroId);
				dragonsInCombat.Remove (userHeroId);
				dragonsWandering.Remove (userHeroId);
			}
		}
		for (int i = 0; i < removedHeroIds.Count; i++) {
			cityDragonControllers.Remove (removedHeroIds[i]);
		}
	}

	void OnUserHeroUpdate (UserHero oldUserHero, UserHero newUserHero) {
		CityDragonController dragonController = null;
		// A removed hero arrives with a null new value, so its type is read from the old value.
		int heroType = newUserHero != null ? newUserHero.heroType : oldUserHero.heroType;
		cityDragonControllers.TryGetValue (heroType, out dragonController);
		
		if (newUserHero != null && newUserHero.IsAttackingLandPVE ()) {
			dragonsInCombat.Add (newUserHero.heroType);
			if (dragonController != null) {
				// combatIndex is the dragon's position at the time it joined the combat set; with
				// three dragons already fighting it gets 3. Indices are not packed again when one
				// leaves.
				dragonController.combatIndex = dragonsInCombat.Count - 1;
			}
		} else {
			dragonsInCombat.Remove (heroType);
		}
		
		if (dragonController != null) {
			dragonController.OnUserHeroUpdate (oldUserHero, newUserHero);
		}
	}
	
	void OnDisable () {
		// The per-key observers are removed one by one below, because only the collection-wide
		// observer is dropped here.
		Singleton<HeroStore>.Instance.userHeroes.RemoveObservation (OnUserHeroesUpdated);
		foreach (KeyValuePair<int, CityDragonController> kv in cityDragonControllers) {
			Singleton<HeroStore>.Instance.userHeroes.RemoveObservationOnKey (kv.Key, OnUserHeroUpdate);
			Destroy (kv.Value.gameObject);
		}
		
		cityDragonControllers.Clear ();
		dragonsInCombat.Clear ();
		dragonsWandering.Clear ();
		// Pending flight layers and standby ids refer to dragons that have just been destroyed, so
		// they are cleared as well.
		dragonFlightLayers.Clear ();
		dragonsOnStandby.Clear ();
	}

	private void CacheBuildingWaypoints () {
		if (availableWaypoints == null) {
			availableWaypoints = new HashSet<Vector3> ();
			List<int> landIds = null;
			if (Singleton<LandStore>.Instance.TryGetLandIds (out landIds,
				x => x.userBuilding != null)) {

				List<CityLayoutLandController> cityLayoutLandControllers =
					SingletonBehaviour<CityLayoutController>.Instance.GetLandControllers (x => landIds.Contains (x.landId));
				
				int count = cityLayoutLandControllers.Count;
				for (int i = 0; i < count; i++) {
					availableWaypoints.Add (cityLayoutLandControllers[i].buildingLocation.position);
				}
			}
		}
	}

	/// <summary>
	/// Needs at least two free points; with fewer the dragon keeps no waypoints and, since the end
	/// call above has already run, its flight layer stays at -1.
	/// </summary>
	public void OnDragonWanderStart (CityDragonController cityDragonController) {
		// Aggressively ensure we aren't waiting to be unstacked.
		OnDragonWanderEnd (cityDragonController);
		
		if (availableWaypoints.Count < 2) {
			return;
		}
		
		if (!dragonsWandering.Contains (cityDragonController.dragonTypeId)) {
			// Yes this is a little odd, but this is the most efficient generator of
			//	"Max(dragonFlightLayers.Count, 5) consecutive values greater than the current max"
			//	that doesn't require tracking which values are in/out -- we've cached
			//	that off already using another stack.
			var layer = dragonFlightLayers.Count == 0
				? dragonsWandering.Count
				: dragonFlightLayers.Pop (); // Usually this should be 0...
			
			cityDragonController.flightLayer = layer;
			cityDragonController.flightAltitude = dragonFlightAltitude + (layer * altitudeVariance);
			dragonsWandering.Add(cityDragonController.dragonTypeId);
		}
		
		// Generate enough waypoints for a few passes over the island.
		int targetWaypointsCount = Random.Range (3, 6);
		// Capped by the free pool, so with 2 free points a dragon gets only 2 waypoints.
		int numNewWaypoints = Mathf.Min (targetWaypointsCount, availableWaypoints.Count);
		
		// First thing we do is grab ALL of the points, and shuffle them all once.
		//	MATH: https://stackoverflow.com/a/1226820/4677092
		//		- This makes the distribution closer to random rather than NON-REPEATING random
		//			(this showed up in obvious data-analytics across dragons...)
		Vector3[] points = new Vector3[availableWaypoints.Count];
		availableWaypoints.CopyTo (points);
		points.FisherYatesShuffle ();
		points.FisherYatesShuffle ();
		points.FisherYatesShuffle ();

		// Starts after the waypoints the dragon already has. Since OnDragonWanderEnd has just
		// cleared them, this always starts at 0.
		for (int i = cityDragonController.waypoints.Count; i < numNewWaypoints; i++) {
			// Add this position as a waypoint.
			cityDragonController.waypoints.Add (points[i]);
			
			// Remove this position from the available pool so no other dragon can 'use' it.
			availableWaypoints.Remove (points[i]);
		}
	}
	
	public void OnDragonWanderEnd (CityDragonController cityDragonController) {
		// The layer is returned only while the dragon is still counted as wandering, so calling
		// this twice never pushes the same layer twice.
		if (cityDragonController.flightLayer >= 0 && dragonsWandering.Contains(cityDragonController.dragonTypeId)) {
			// Store off the old layer for the next end call to use.
			dragonFlightLayers.Push(cityDragonController.flightLayer);
		}
		
		// Setup a default for the singular OnDragonWanderStart
		cityDragonController.flightLayer = -1;
		cityDragonController.flightAltitude = dragonFlightAltitude;
		
		dragonsWandering.Remove(cityDragonController.dragonTypeId);
		
		// Place all of this dragon's waypoints back into the availableWaypoints set.
		int count = cityDragonController.waypoints.Count;
		for (int i = 0; i < count; i++) {
			availableWaypoints.Add (cityDragonController.waypoints[i]);
		}
		
		cityDragonController.waypoints.Clear ();
	}

	/// <summary>
	/// Pass null just to retry sending out dragons that are already queued, without adding a new
	/// one.
	/// </summary>
	public void OnDragonStandby (CityDragonController cityDragonController) {
		if (cityDragonController != null) {
			dragonsOnStandby.Enqueue (cityDragonController.dragonTypeId);
		}
		
		// Fire off whatever dragons we have available...
		while (dragonsWandering.Count < maxWanderCount
			&& dragonsOnStandby.Count > 0
			&& availableWaypoints.Count > 2) {
			
			int idleTypeId = dragonsOnStandby.Dequeue ();
			
			CityDragonController nextPooledCityController = null;
			// Ids whose dragon is gone are taken off the queue and dropped without starting
			// anything.
			if (cityDragonControllers.TryGetValue (idleTypeId, out nextPooledCityController)) {
				nextPooledCityController.StartWander ();
			}
		}
	}
}
