/*
 * Dragon actor in the city view. At Awake it spawns breath particles under the animator. Area
 * particles are created on demand under a ground transform and removed again by unload. Play and
 * stop go through a particle wrapper when the prefab has one, and otherwise through the bare
 * particle system. Hero updates copy hero state into public fields and send the state machine a
 * "wander", "attack" or "leave" event. Wander and standby calls notify the manager.
 */
using System.Collections.Generic;
using UnityEngine;

public class CityDragonController : Actor
{
	// Dragon constants
	public GameObject breathParticlesPrefab;
	private ParticleSystem breathParticleSystem;
	private ParticleSystemWrapper breathParticleSystemWrapper;

	public GameObject aoeParticlesPrefab;
	private ParticleSystem aoeParticleSystem;
	private ParticleSystemWrapper aoeParticleSystemWrapper;

	[HideInInspector]
	public int flightLayer = -1;

	// Dragon state
	[HideInInspector]
	public int dragonTypeId;
	[HideInInspector]
	public CityDragonsController manager;
	[HideInInspector]
	public List<Vector3> waypoints;
	[HideInInspector]
	public int combatIndex;
	[HideInInspector]
	public Transform aoeTarget;
	[HideInInspector]
	public float combatAltitude;
	[HideInInspector]
	public float flightAltitude;
	[HideInInspector]
	public bool isHome;
	[HideInInspector]
	public int targetLandId;
	[HideInInspector]
	public bool isAttackingLandPVE;

	protected override void Awake()
	{
		// The base call must come first because it fills the renderer fields that the rest of the
		// actor relies on.
		base.Awake();

		combatAltitude = 1.5f;
		flightAltitude = 1.5f;

		// Breath particles sit 0.45 units above the animator's origin and follow the animator's
		// transform.
		LoadParticleSystem(breathParticlesPrefab, animator.transform, new Vector3(0, 0.45f, 0), out breathParticleSystem, out breathParticleSystemWrapper);

		// This fixed Euler turn of the animator transform is applied once at Awake and sets the
		// model's base pose orientation.
		animator.transform.localRotation = Quaternion.Euler(new Vector3(0, 90, -90));
	}

	public void LoadTargetParticles(Transform groundTransform)
	{
		LoadParticleSystem(aoeParticlesPrefab, groundTransform, Vector3.zero, out aoeParticleSystem, out aoeParticleSystemWrapper);
	}

	public void UnloadTargetParticles()
	{
		if (aoeParticleSystem != null)
		{
			// Destroy takes effect at the end of the frame, so detaching first removes the object
			// from the ground hierarchy at once.
			aoeParticleSystem.transform.SetParent(null);
			Destroy(aoeParticleSystem.gameObject);
			aoeParticleSystem = null;
			aoeParticleSystemWrapper = null;
		}
	}

	private static void LoadParticleSystem(GameObject prefab, Transform parent, Vector3 offset, 
		out ParticleSystem system, out ParticleSystemWrapper wrapper)
	{
		// A missing prefab gives null outputs, so later play and stop calls do nothing.
		if (prefab == null)
		{
			system = null;
			wrapper = null;
			return;
		}

		GameObject particleObject = Instantiate(prefab);

		// With no parent the object stays at the scene root, and the offset then acts as a world
		// position.
		if(parent != null)
		{
			particleObject.transform.SetParent(parent);
		}
		
		wrapper = particleObject.GetComponent<ParticleSystemWrapper>();
		system = particleObject.GetComponent<ParticleSystem>();

		// The offset is set after parenting so it is measured in the parent's space.
		particleObject.transform.localPosition = offset;
	}

	public void PlayBreathParticles()
	{
		UpdateParticleSystem(breathParticleSystem, breathParticleSystemWrapper, true);
	}

	public void StopBreathParticles()
	{
		UpdateParticleSystem(breathParticleSystem, breathParticleSystemWrapper, false);
	}

	public void PlayAoeParticles()
	{
		if (aoeParticleSystem != null && aoeTarget != null)
		{
			// The target's local position is copied as is, which only puts the effect over the
			// target when both share the same parent space. Nothing plays unless both objects are
			// present.
			aoeParticleSystem.transform.localPosition = aoeTarget.localPosition;
			UpdateParticleSystem(aoeParticleSystem, aoeParticleSystemWrapper, true);
		}
	}

	public void StopAeoParticles()
	{
		UpdateParticleSystem(aoeParticleSystem, aoeParticleSystemWrapper, false);
	}

	private static void UpdateParticleSystem(ParticleSystem system, ParticleSystemWrapper wrapper, bool play)
	{
		// The wrapper takes precedence. The bare system is used only when the prefab has no
		// wrapper component.
		if (wrapper != null)
		{
			if (play)
			{
				wrapper.Play(true);
			}
			else
			{
				wrapper.Stop(true);
			}
		}
		else if (system != null)
		{
			if (play)
			{
				system.Play();
			}
			else
			{
				system.Stop();
			}
		}
	}

	public void OnUserHeroUpdate(UserHero oldValue, UserHero newValue)
	{
		// Null or inactive heroes are ignored and leave every field unchanged.
		if (newValue != null && newValue.active)
		{
			this.dragonTypeId = newValue.heroType;
			this.displayedAsset = newValue.HeroTier.displayedAsset;
			this.isHome = newValue.IsHome();
			this.isAttackingLandPVE = newValue.IsAttackingLandPVE();
			this.targetLandId = Singleton<LandStore>.Instance.GetCombatLandId();
			// The area target is cleared first, so it stays null unless this is a PVE attack on a
			// land that can be found.
			this.aoeTarget = null;

			// Home takes priority over attacking. The "attack" event and visibility are applied
			// even when no land controller is found.
			if (isHome)
			{
				behaviour.SendEvent("wander");
			}
			else if(isAttackingLandPVE)
			{
				CityLayoutLandController landController = SingletonBehaviour<CityLayoutController>.Instance.GetLandController(targetLandId);
				if(landController != null)
				{
					this.aoeTarget = landController.transform;
				}
				behaviour.SendEvent("attack");
				SetVisible(true);
			}
			else
			{
				behaviour.SendEvent("leave");
			}
		}
	}

	public void StartWander()
	{
		if(manager != null)
		{
			manager.OnDragonWanderStart(this);
		}

		// The manager hears about the wander before the state machine resumes.
		behaviour.SendEvent("resume");
	}

	public void EndWander()
	{
		if(manager != null)
		{
			manager.OnDragonWanderEnd(this);
		}
	}

	public void StartStandby()
	{
		if(manager != null)
		{
			manager.OnDragonStandby(this);
		}
	}
}
