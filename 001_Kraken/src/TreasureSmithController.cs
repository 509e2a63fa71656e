using UnityEngine;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;

/// <summary>
/// Plays an unlock effect on the treasure smith while any chest unlocking exists. Start caches the
/// first inherited particle system, sorts its renderers by the building transform and refreshes
/// their shaders. Later changes to the chest unlockings collection trigger further refreshes. The
/// system stops and returns to the default state only if it was playing.
/// </summary>
public class TreasureSmithController : BuildingController
{
	public const string ACTIVITY_STATE_CHEST_UNLOCKING = "chest_unlocking";
	private ParticleSystem unlockingParticleSystem;

	void Start()
	{
		if(ParticleSystems.Length == 0 || ParticleSystems[0] == null)
			return;

		unlockingParticleSystem = ParticleSystems[0];

		var particles = unlockingParticleSystem.GetComponentsInChildren<ParticleSystemRenderer>();
		foreach(var particle in particles)
		{
			particle.sortingOrder = KrakenUtility.BuildingTransformToSortingOrder(gameObject.transform);
			particle.sharedMaterial.RefreshShader();
		}

		RefreshActiveEffect();
	}

	private void OnEnable()
	{
		Singleton<ChestStore>.Instance.unlockings.Observe(RefreshActiveEffect);
	}
	private void OnDisable()
	{
		Singleton<ChestStore>.Instance.unlockings.RemoveObservation(RefreshActiveEffect);
	}

	private void RefreshActiveEffect()
	{
		// Notifications that arrive before Start has cached the system are ignored.
		if(unlockingParticleSystem == null)
			return;

		if(Singleton<ChestStore>.Instance.unlockings.Count > 0)
		{
			unlockingParticleSystem.Play();
			// Runs on every notification while unlockings exist, so ActivityStateUpdated fires
			// again even when the state is unchanged.
			activityState = ACTIVITY_STATE_CHEST_UNLOCKING;
		}
		else if(unlockingParticleSystem.isPlaying)
		{
			unlockingParticleSystem.Stop();
			activityState = ACTIVITY_STATE_DEFAULT;
		}
	}
}
