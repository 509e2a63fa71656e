using UnityEngine;
using JALMELIO.Extension;

/// <summary>
/// Reflects troop healing on a hospital. Start takes the first inherited particle system, sets its
/// renderers' sorting order from the building transform and refreshes their shaders. Later changes
/// to injured troops or healings rerun RefreshActiveEffect. The first two sprite renderers act as a
/// pair: the first shows only when there are no injured troops and no healings, and the second
/// shows otherwise. While healings exist the particles play with the troop-healing state; they stop
/// and return to default only if they were playing.
/// </summary>
public class HospitalController : BuildingController
{
	public const string ACTIVITY_STATE_TROOP_HEALING = "troop_healing";
	private ParticleSystem healingParticleSystem;

	void Start()
	{
		// Without a usable particle system, Start returns before the first refresh, so the sprites
		// change only on a later store notification.
		if(ParticleSystems.Length == 0 || ParticleSystems[0] == null)
			return;

		healingParticleSystem = ParticleSystems[0];

		var particles = healingParticleSystem.GetComponentsInChildren<ParticleSystemRenderer>();
		foreach(var particle in particles)
		{
			particle.sortingOrder = KrakenUtility.BuildingTransformToSortingOrder(gameObject.transform);
			particle.sharedMaterial.RefreshShader();
		}

		RefreshActiveEffect();
	}

	private void OnEnable()
	{
		Singleton<TroopStore>.Instance.cityInjuredTroops.Observe(RefreshActiveEffect);
		Singleton<TroopStore>.Instance.troopHealings.Observe(RefreshActiveEffect);
	}
	private void OnDisable()
	{
		Singleton<TroopStore>.Instance.cityInjuredTroops.RemoveObservation(RefreshActiveEffect);
		Singleton<TroopStore>.Instance.troopHealings.RemoveObservation(RefreshActiveEffect);
	}

	private void RefreshActiveEffect()
	{
		//See if we can re-enable our healing particles
		if(SpriteRenderers.Length >= 2)
		{
			ulong injuredTroops = Singleton<TroopStore>.Instance.GetCityInjuredTroopCount();
			if(injuredTroops == 0 && Singleton<TroopStore>.Instance.troopHealings.Count == 0)
			{
				SpriteRenderers[0].enabled = true;
				SpriteRenderers[1].enabled = false;
			}
			else
			{
				SpriteRenderers[0].enabled = false;
				SpriteRenderers[1].enabled = true;
			}
		}

		//Do this after setting the renderers to make sure they get turned off if there's no particle system
		if(healingParticleSystem == null)
			return;

		if(Singleton<TroopStore>.Instance.troopHealings.Count > 0)
		{
			healingParticleSystem.Play();
			activityState = ACTIVITY_STATE_TROOP_HEALING;
		}
		else if(healingParticleSystem.isPlaying)
		{
			healingParticleSystem.Stop();
			activityState = ACTIVITY_STATE_DEFAULT;
		}
	}
}
