/*
 * Drives the city-map battle scenes for land plots that have PVE content. It listens to the land
 * store and the PVE march store. When a march targets a land, it spawns player attackers and NPC
 * defenders there, plays their combat animations and starts a gore particle effect. When a land's
 * combat ends, it stops the gore, plays victory or defeat animations, kills or removes troops and
 * shows a result flare. Troop objects and particles are tracked per land id, and all of them are
 * destroyed when the component is disabled.
 */
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;
using DG.Tweening;
using UnityEngine;
public class CityCombatController : MonoBehaviour
{
	/// <summary>
	/// Instantiated at most once per land and reused through goreParticles until StopGoreParticles
	/// destroys it.
	/// </summary>
	public ParticleSystem goreParticleSystemPrefab;

	public ParticleSystem deathParticlePrefab;

	/// <summary>
	/// Gore effect per land id, stored with its optional ParticleSystemWrapper; a wrapper found
	/// here is preferred when playing and stopping.
	/// </summary>
	private readonly Dictionary<int, JALMELIO.Tuple<ParticleSystem, ParticleSystemWrapper>> goreParticles = new Dictionary<int, JALMELIO.Tuple<ParticleSystem, ParticleSystemWrapper>>();

	/// <summary>
	/// Player troops per land id; SpawnTroops adds to the set returned by GetValues, and
	/// CleanupCombatGameObjects destroys every set in the map.
	/// </summary>
	private readonly MultiMap<int, CityTroopController> playerTroops = new MultiMap<int, CityTroopController>();

	private readonly MultiMap<int, CityTroopController> npcTroops = new MultiMap<int, CityTroopController>();

	/// <summary>
	/// Lands whose structureObservable this component has subscribed to; it prevents double
	/// subscription and lists what to unsubscribe on disable.
	/// </summary>
	private readonly Dictionary<int, CityLayoutLandController> observedLands = new Dictionary<int, CityLayoutLandController>();

	private void OnEnable()
	{
		StartObservingLands();
		StartObservingPveMarches();
	}

	private void OnDisable()
	{
		// Unsubscribes before destroying objects, so store updates during teardown no longer spawn
		// troops into sets that are being cleared.
		StopObservingLands();
		StopObservingPveMarches();
		CleanupCombatGameObjects();
	}

	private void StartObservingPveMarches()
	{
		Singleton<TroopStore>.Instance.marchPveTroops.Observe(OnPveMarchUpdate);
		// Runs once right away so marches already in the store get their battles without waiting
		// for a change.
		OnPveMarchUpdate();
	}

	private void OnPveMarchUpdate()
	{
		foreach (KeyValuePair<int, Dictionary<int, ulong>> entry in Singleton<TroopStore>.Instance.marchPveTroops)
		{
			int landId = entry.Key;
			Dictionary<int, ulong> troopCounts = entry.Value;
			if (troopCounts != null)
			{
				SpawnPveBattle(landId, troopCounts);
			}
		}
	}

	/// <summary>
	/// Spawns a fresh attacker group. If the land has no defenders yet, it spawns them in combat
	/// stance; otherwise it turns the existing defenders toward the new attacker slots. It then
	/// snaps everyone to the structure's combat locations, when the structure has them, and starts
	/// gore particles. The method returns without effect unless the land exists, has PVE data and
	/// has a layout controller.
	/// </summary>
	private void SpawnPveBattle(int landId, Dictionary<int, ulong> playerTroopCounts)
	{
		if (!Singleton<LandStore>.Instance.lands.TryGetValue(landId, out var land) || land.landPve == null || !SingletonBehaviour<CityLayoutController>.Instance.cityLandControllers.TryGetValue(landId, out var landController))
		{
			return;
		}
		Vector3 position = landController.buildingLocation.position;
		// A positive dragon unlock reward id marks a caged land. That moves the front defender 0.7
		// below the building instead of 0.2 above it.
		bool hasCage = land.landPve.LandPve.GetDragonUnlockRewardId() > 0;
		Vector3[] defenderPositions = new Vector3[3]
		{
			position + ((!hasCage) ? new Vector3(0f, 0.2f, 0f) : new Vector3(0f, -0.7f, 0f)),
			position + new Vector3(-0.6f, -0.3f, 0f),
			position + new Vector3(0.6f, -0.3f, 0f)
		};
		Vector3 attackerOffset = new Vector3(0f, -0.7f, 0f);
		// Each attacker stands 0.7 below its defender, with up to ±0.1 random jitter on x and y so
		// groups don't line up exactly.
		Vector3[] attackerPositions = new Vector3[3]
		{
			defenderPositions[0] + attackerOffset + new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f), UnityEngine.Random.Range(-0.1f, 0.1f), 0f),
			defenderPositions[1] + attackerOffset + new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f), UnityEngine.Random.Range(-0.1f, 0.1f), 0f),
			defenderPositions[2] + attackerOffset + new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f), UnityEngine.Random.Range(-0.1f, 0.1f), 0f)
		};
		HashSet<CityTroopController> defenders = npcTroops.GetValues(landId);
		if (defenders.Count == 0)
		{
			Dictionary<int, ulong> troopCounts = new Dictionary<int, ulong>(1)
			{
				{
					land.landPve.LandPve.displayedTroopId,
					1uL
				}
			};
			SpawnTroops(landController, defenders, troopCounts, defenderPositions, attackerPositions, attacking: true);
		}
		else
		{
			int slot = 0;
			foreach (CityTroopController defender in defenders)
			{
				// The up vector (0,0,-1) keeps troops upright while they turn in the x/y plane;
				// the same vector is used for every LookAt here.
				defender.transform.LookAt(attackerPositions[slot], new Vector3(0f, 0f, -1f));
				defender.TriggerCombatAnimation();
				slot++;
			}
		}
		HashSet<CityTroopController> attackers = playerTroops.GetValues(landId);
		// Any previous attackers on this land are destroyed first inside SpawnTroops, so a repeat
		// march update replaces the group instead of adding to it.
		SpawnTroops(landController, attackers, playerTroopCounts, attackerPositions, defenderPositions, attacking: true);
		OnStructureUpdated(landId, landController);
		PlayGoreParticles(landController);
	}

	private void StopObservingPveMarches()
	{
		Singleton<TroopStore>.Instance.marchPveTroops.RemoveObservation(OnPveMarchUpdate);
	}

	private void StartObservingLands()
	{
		Singleton<LandStore>.Instance.lands.Observe(OnLandsUpdate);
		OnLandsUpdate();
		// Passing the same land as old and new value subscribes to structure updates for PVE
		// lands. It never enters the combat-end branch, because LandHasCombat gives the same
		// answer for both arguments.
		using (Dictionary<int, Land>.Enumerator enumerator = Singleton<LandStore>.Instance.lands.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				KeyValuePair<int, Land> current = enumerator.Current;
				OnLandUpdate(current.Value, current.Value);
			}
		}
		SetupPreviewLands();
	}

	/// <summary>
	/// Shows idle, caged defenders on lands whose PVE config has alwaysDisplay set, but only when
	/// the land is locked or has no user state yet.
	/// </summary>
	private void SetupPreviewLands()
	{
		using (Dictionary<int, CityLayoutLandController>.Enumerator enumerator = SingletonBehaviour<CityLayoutController>.Instance.cityLandControllers.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				KeyValuePair<int, CityLayoutLandController> current = enumerator.Current;
				int key = current.Key;
				LandPve landPveByLandId = Singleton<TechTreeStore>.Instance.GetLandPveByLandId(key);
				UserLandState userLandState = Singleton<LandStore>.Instance.userLandStates.GetValueOrNull(key);
				if (userLandState != null && userLandState.state != LandState.LOCKED)
				{
					continue;
				}
				if (landPveByLandId != null && landPveByLandId.alwaysDisplay)
				{
					SetupDefenders(key, current.Value, landPveByLandId, hasCage: true);
					current.Value.structureObservable.Observe(OnStructureUpdated);
					observedLands.Add(key, current.Value);
				}
			}
		}
	}

	/// <summary>
	/// Subscribes OnLandUpdate once per non-null land key and, for PVE lands with a layout
	/// controller, places defenders and subscribes to structure changes.
	/// </summary>
	public void OnLandsUpdate()
	{
		ObservableDictionary<int, Land> lands = Singleton<LandStore>.Instance.lands;
		using (Dictionary<int, Land>.Enumerator enumerator = Singleton<LandStore>.Instance.lands.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				KeyValuePair<int, Land> current = enumerator.Current;
				int key = current.Key;
				if (current.Value != null && !lands.HasKeyObserverPair(key, OnLandUpdate))
				{
					Singleton<LandStore>.Instance.lands.ObserveKey(current.Key, OnLandUpdate);
					if (SingletonBehaviour<CityLayoutController>.Instance.cityLandControllers.TryGetValue(key, out var landController) && LandHasPve(current.Value))
					{
						bool hasCage = current.Value.landPve.LandPve.GetDragonUnlockRewardId() > 0;
						SetupDefenders(key, landController, current.Value.landPve.LandPve, hasCage);
						if (!observedLands.ContainsKey(key))
						{
							landController.structureObservable.Observe(OnStructureUpdated);
							observedLands.Add(key, landController);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Moves existing troops onto the transforms listed by a CityCombatStructureController; for any
	/// other structure type it does nothing. Troops beyond the available locations are hidden. Each
	/// troop faces the opposite side's location at slot modulo that side's count. For example, with
	/// 3 defender and 2 attacker locations, defender 2 faces attacker location 0.
	/// </summary>
	public void OnStructureUpdated(int landId, CityLayoutLandController landController)
	{
		HashSet<CityTroopController> defenders = npcTroops.GetValues(landId);
		HashSet<CityTroopController> attackers = playerTroops.GetValues(landId);
		CityCombatStructureController cityCombatStructureController = landController.structureController as CityCombatStructureController;
		if (cityCombatStructureController == null)
		{
			return;
		}
		Vector3 up = new Vector3(0f, 0f, -1f);
		int slot = 0;
		foreach (CityTroopController defender in defenders)
		{
			if (cityCombatStructureController.defenderLocations.Count <= slot)
			{
				defender.gameObject.SetActive(value: false);
				continue;
			}
			Transform troopLocation = cityCombatStructureController.defenderLocations[slot];
			Transform targetLocation = cityCombatStructureController.attackerLocations[slot % cityCombatStructureController.attackerLocations.Count];
			Transform troopTransform = defender.transform;
			troopTransform.localPosition = troopLocation.position;
			troopTransform.LookAt(targetLocation.position, up);
			slot++;
		}
		slot = 0;
		foreach (CityTroopController attacker in attackers)
		{
			if (cityCombatStructureController.attackerLocations.Count <= slot)
			{
				attacker.gameObject.SetActive(value: false);
				continue;
			}
			Transform troopLocation = cityCombatStructureController.attackerLocations[slot];
			Transform targetLocation = cityCombatStructureController.defenderLocations[slot % cityCombatStructureController.defenderLocations.Count];
			Transform troopTransform = attacker.transform;
			troopTransform.localPosition = troopLocation.position;
			troopTransform.LookAt(targetLocation.position, up);
			slot++;
		}
	}

	/// <summary>
	/// Spawns one idle defender kind into three slots only when the land has none. The zero facing
	/// targets are later replaced by OnStructureUpdated's facing, when the structure supports it.
	/// With landPve null, nothing is spawned, but existing troops are still repositioned.
	/// </summary>
	private void SetupDefenders(int landId, CityLayoutLandController cityLayoutLandController, LandPve landPve, bool hasCage)
	{
		HashSet<CityTroopController> defenders = npcTroops.GetValues(landId);
		if (defenders.Count == 0)
		{
			Vector3 position = cityLayoutLandController.buildingLocation.position;
			Vector3[] defenderPositions = new Vector3[3]
			{
				position + ((!hasCage) ? new Vector3(0f, 0.2f, 0f) : new Vector3(0f, -0.7f, 0f)),
				position + new Vector3(-0.6f, -0.3f, 0f),
				position + new Vector3(0.6f, -0.3f, 0f)
			};
			Vector3[] facingTargets = new Vector3[3]
			{
				Vector3.zero,
				Vector3.zero,
				Vector3.zero
			};
			if (landPve != null)
			{
				Dictionary<int, ulong> troopCounts = new Dictionary<int, ulong>(1)
				{
					{
						landPve.displayedTroopId,
						1uL
					}
				};
				SpawnTroops(cityLayoutLandController, defenders, troopCounts, defenderPositions, facingTargets, attacking: false);
			}
		}
		OnStructureUpdated(landId, cityLayoutLandController);
	}

	public void OnLandUpdate(Land oldLand, Land newLand)
	{
		if (oldLand == null && newLand == null)
		{
			return;
		}
		// The land id comes from whichever side is non-null, so removals (new value null) are
		// still handled.
		int key = ((newLand != null) ? newLand.landId : oldLand.landId);
		if (SingletonBehaviour<CityLayoutController>.Instance.cityLandControllers.TryGetValue(key, out var landController))
		{
			if (newLand != null && newLand.landPve != null && !observedLands.ContainsKey(key))
			{
				landController.structureObservable.Observe(OnStructureUpdated);
				observedLands[key] = landController;
			}
			else if ((newLand == null || newLand.userBuilding != null) && observedLands.ContainsKey(key))
			{
				landController.structureObservable.RemoveObservation(OnStructureUpdated);
				observedLands.Remove(key);
			}
			if (LandHasCombat(oldLand) && !LandHasCombat(newLand))
			{
				StopGoreParticles(oldLand.landId);
				// A land that has lost both combat and PVE data counts as a player win; PVE still
				// present means the attack failed.
				if (newLand == null || newLand.landPve == null)
				{
					EndPveBattle(landController, playerWon: true);
				}
				else
				{
					EndPveBattle(landController, playerWon: false);
				}
			}
		}
	}

	/// <summary>
	/// On a win, attackers celebrate and are removed after 4 seconds while defenders die. On a
	/// loss, the attackers die and the defenders stay on the land in their victory pose.
	/// </summary>
	private void EndPveBattle(CityLayoutLandController target, bool playerWon)
	{
		HashSet<CityTroopController> defenders = npcTroops.GetValues(target.landId);
		HashSet<CityTroopController> attackers = playerTroops.GetValues(target.landId);
		if (playerWon)
		{
			foreach (CityTroopController attacker in attackers)
			{
				attacker.TriggerVictoryAnimation();
			}
			RemoveTroops(attackers, 4f);
			KillTroops(defenders, deathParticlePrefab, base.transform);
			PlayVictoryFlare(target.buildingLocation.position);
		}
		else
		{
			foreach (CityTroopController defender in defenders)
			{
				defender.TriggerVictoryAnimation();
			}
			KillTroops(attackers, deathParticlePrefab, base.transform);
			PlayDefeatFlare(target.buildingLocation.position);
		}
	}

	private void StopObservingLands()
	{
		Singleton<LandStore>.Instance.lands.RemoveObservation(OnLandsUpdate);
		ObservableDictionary<int, Land> lands = Singleton<LandStore>.Instance.lands;
		using (Dictionary<int, Land>.Enumerator enumerator = Singleton<LandStore>.Instance.lands.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				KeyValuePair<int, Land> current = enumerator.Current;
				int key = current.Key;
				lands.RemoveObservationOnKey(key, OnLandUpdate);
			}
		}
		foreach (KeyValuePair<int, CityLayoutLandController> observedLand in observedLands)
		{
			observedLand.Value.structureObservable.RemoveObservation(OnStructureUpdated);
		}
		observedLands.Clear();
	}

	/// <summary>
	/// Destroys the set's current troops, then fills each position slot with a troop type. Types
	/// are ranked by count, highest first, and cycled through. For example, counts {A:50, B:200}
	/// over three slots give B, A, B. Troops load asynchronously and join the set only when their
	/// callback runs, so the set can be partly filled for a while.
	/// </summary>
	private static void SpawnTroops(CityLayoutLandController target, HashSet<CityTroopController> troops, Dictionary<int, ulong> troopCounts, Vector3[] positions, Vector3[] facingTargets, bool attacking)
	{
		CleanupTroops(troops);
		if (troopCounts.Count == 0)
		{
			return;
		}
		int slotCount = positions.Length;
		Transform transform = target.transform;
		List<KeyValuePair<int, ulong>> sortedTroopCounts = troopCounts.ToList();
		Vector3 up = new Vector3(0f, 0f, -1f);
		sortedTroopCounts.Sort(delegate(KeyValuePair<int, ulong> left, KeyValuePair<int, ulong> right)
		{
			return right.Value.CompareTo(left.Value);
		});
		for (int i = 0; i < slotCount; i++)
		{
			int assetId = sortedTroopCounts[i % sortedTroopCounts.Count].Key;
			Vector3 troopPosition = positions[i];
			Vector3 facingTarget = facingTargets[i];
			CityTroopController.ConstuctFromBundleAsync(assetId, delegate(CityTroopController troop)
			{
				Transform troopTransform = troop.gameObject.transform;
				troopTransform.localPosition = troopPosition;
				troopTransform.LookAt(facingTarget, up);
				if (attacking)
				{
					troop.TriggerCombatAnimation();
				}
				troops.Add(troop);
			});
		}
	}

	/// <summary>
	/// Installs a death sequence as the onCombatFailure callback, then starts the defeat animation.
	/// The sequence waits 0.5–1.25 s, spawns death particles and a sound, shrinks the troop to 0.1
	/// over 0.1 s and destroys it.
	/// </summary>
	private static void KillTroops(HashSet<CityTroopController> troops, ParticleSystem deathParticlePrefab, Transform parent)
	{
		foreach (CityTroopController troop in troops)
		{
			CityTroopController blockTroop = troop;
			blockTroop.onCombatFailure = delegate
			{
				GameObject troopGameObject = blockTroop.gameObject;
				Sequence s = DOTween.Sequence();
				s.AppendInterval(UnityEngine.Random.Range(0.5f, 1.25f));
				s.AppendCallback(delegate
				{
					SpawnParticleSystem(deathParticlePrefab, parent, blockTroop.transform);
					AudioController.Instance.PlayInterfaceCityCombatDeathPoof();
				});
				s.Append(troopGameObject.transform.DOScale(0.1f, 0.1f));
				s.AppendCallback(delegate
				{
					UnityEngine.Object.Destroy(troopGameObject);
				});
				// OnKill destroys the object when the sequence is killed before its destroy
				// callback runs; the bool check skips objects Unity already reports as destroyed.
				s.OnKill(delegate
				{
					if ((bool)troopGameObject)
					{
						UnityEngine.Object.Destroy(troopGameObject);
					}
				});
				s.Play();
			};
			blockTroop.TriggerDefeatAnimation();
		}
		// The set forgets these troops at once; the captured closures keep their own references
		// for the death sequence.
		troops.Clear();
	}

	private static void SpawnParticleSystem(ParticleSystem prefab, Transform parent, Transform location)
	{
		ParticleSystem instance = UnityEngine.Object.Instantiate(prefab);
		instance.transform.SetParent(parent, worldPositionStays: false);
		// Copies the location's local position into the new parent's space, not its world
		// position.
		instance.transform.localPosition = location.localPosition;
		instance.Play();
		// An empty sequence lasting the particle duration acts as a timer; OnKill destroys the
		// instance when it finishes.
		DOTween.Sequence().AppendInterval(instance.duration).OnKill(delegate
		{
			UnityEngine.Object.Destroy(instance.gameObject);
		});
	}

	/// <summary>
	/// Destroys whatever the set holds when the delay ends, not a snapshot taken at call time.
	/// </summary>
	private static void RemoveTroops(HashSet<CityTroopController> troops, float delay)
	{
		Sequence s = DOTween.Sequence();
		s.AppendInterval(delay);
		s.AppendCallback(delegate
		{
			CleanupTroops(troops);
		});
		s.Play();
	}

	private static bool LandHasCombat(Land land)
	{
		return land != null && land.landCombat != null;
	}

	private static bool LandHasPve(Land land)
	{
		return land != null && land.landPve != null;
	}

	private void PlayVictoryFlare(Vector3 position)
	{
		AssetStore.Instance.GetAssetInBackground(this, AssetStore.GetAssetName(AssetChannel.MapFx, "PVE_BattleResult_Victory"), delegate(GameObject prefab)
		{
			// The Unity null check skips the flare if this component was destroyed before the
			// asset finished loading.
			if (this != null && base.gameObject != null)
			{
				GameObject flare = UnityEngine.Object.Instantiate(prefab);
				// Offset by -1 on z, the axis used as up for troop facing.
				flare.transform.position = position + new Vector3(0f, 0f, -1f);
				AudioController.Instance.PlayInterfaceCityCombatVictory();
			}
		});
	}

	private void PlayDefeatFlare(Vector3 position)
	{
		AssetStore.Instance.GetAssetInBackground(this, AssetStore.GetAssetName(AssetChannel.MapFx, "PVE_BattleResult_Defeat"), delegate(GameObject prefab)
		{
			if (this != null && base.gameObject != null)
			{
				GameObject flare = UnityEngine.Object.Instantiate(prefab);
				flare.transform.position = position + new Vector3(0f, 0f, -1f);
				AudioController.Instance.PlayInterfaceCityCombatDefeat();
			}
		});
	}

	private static void CleanupTroops(HashSet<CityTroopController> troops)
	{
		foreach (CityTroopController troop in troops)
		{
			// Unity's bool conversion skips troops whose objects were already destroyed, for
			// example by a death sequence.
			if ((bool)troop && (bool)troop.gameObject)
			{
				UnityEngine.Object.Destroy(troop.gameObject);
			}
		}
		troops.Clear();
	}

	private void CleanupCombatGameObjects()
	{
		using (Dictionary<int, HashSet<CityTroopController>>.Enumerator enumerator = playerTroops.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				CleanupTroops(enumerator.Current.Value);
			}
		}
		using (Dictionary<int, HashSet<CityTroopController>>.Enumerator enumerator2 = npcTroops.GetEnumerator())
		{
			while (enumerator2.MoveNext())
			{
				CleanupTroops(enumerator2.Current.Value);
			}
		}
		// StopGoreParticles is called with withRemove false because removing keys while
		// enumerating goreParticles would throw; the dictionary is cleared afterwards.
		foreach (int key in goreParticles.Keys)
		{
			StopGoreParticles(key, withRemove: false);
		}
		goreParticles.Clear();
	}

	private void PlayGoreParticles(CityLayoutLandController cityLayoutLandController)
	{
		// Reuses the land's existing effect so repeated march updates replay one instance instead
		// of stacking new ones.
		if (!goreParticles.TryGetValue(cityLayoutLandController.landId, out var gore))
		{
			ParticleSystem particleSystem = UnityEngine.Object.Instantiate(goreParticleSystemPrefab);
			ParticleSystemWrapper wrapper = particleSystem.GetComponent<ParticleSystemWrapper>();
			gore = new JALMELIO.Tuple<ParticleSystem, ParticleSystemWrapper>(particleSystem, wrapper);
		}
		if (gore.Second != null)
		{
			gore.Second.Play(true);
		}
		else if (gore.First != null)
		{
			gore.First.Play();
		}
		// The effect is tracked only when it has a ParticleSystem to parent, so a later Stop can
		// find and destroy it.
		if (gore.First != null)
		{
			gore.First.transform.SetParent(cityLayoutLandController.transform, worldPositionStays: false);
			goreParticles[cityLayoutLandController.landId] = gore;
		}
	}

	/// <summary>
	/// Stops through the wrapper when present, then destroys the effect object; withRemove controls
	/// whether the dictionary entry is dropped here or by the caller.
	/// </summary>
	private void StopGoreParticles(int landId, bool withRemove = true)
	{
		if (!goreParticles.TryGetValue(landId, out var gore))
		{
			return;
		}
		if (gore.Second != null)
		{
			gore.Second.Stop(true);
		}
		else if (gore.First != null)
		{
			gore.First.Stop();
		}
		if (gore.First != null)
		{
			UnityEngine.Object.Destroy(gore.First.gameObject);
		}
		if (withRemove)
		{
			goreParticles.Remove(landId);
		}
	}
}
