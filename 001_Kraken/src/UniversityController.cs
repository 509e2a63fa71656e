/*
 * Drives a research particle effect on the building from whether the requirement store holds any
 * researches, observing that collection only while enabled. Start takes the first particle system,
 * gives its renderers the building's sorting order, refreshes their shaders and applies the
 * current state. Because OnEnable runs before Start, an early notification finds no particle
 * system and changes nothing, so Start's own refresh brings the effect up to date. The activity
 * state is switched together with the effect.
 */
using UnityEngine;
using JALMELIO.Extension;

public class UniversityController : BuildingController {
	private ParticleSystem researchingParticleSystem;
	public const string ACTIVITY_STATE_RESEARCHING = "researching";
	
	void Start () 
	{
		int sortingOrder = KrakenUtility.BuildingTransformToSortingOrder (this.gameObject.transform);
		researchingParticleSystem = ParticleSystems != null && ParticleSystems.Length > 0 ? ParticleSystems [0] : null;
		if (researchingParticleSystem != null)
		{
			foreach (ParticleSystemRenderer system in researchingParticleSystem.GetComponentsInChildren<ParticleSystemRenderer>())
			{
				system.sortingOrder = sortingOrder;
				system.sharedMaterial.RefreshShader();
			}
		}
		RefreshActiveEffect ();
	}

	private void OnEnable() {
		Singleton<RequirementStore>.Instance.researches.Observe(RefreshActiveEffect);
	}

	private void OnDisable() {
		Singleton<RequirementStore>.Instance.researches.RemoveObservation(RefreshActiveEffect);
	}

	private void RefreshActiveEffect()
	{
		if (Singleton<RequirementStore>.Instance.researches.Count > 0)
		{
			if (researchingParticleSystem != null)
			{
				researchingParticleSystem.Play();
				// Play and the researching state are applied on each notification while researches
				// exist, but only if a particle system was found.
				activityState = ACTIVITY_STATE_RESEARCHING;
			}
		}
		else
		{
			// The default state is restored only when the effect was actually playing.
			if (researchingParticleSystem != null && researchingParticleSystem.isPlaying)
			{
				researchingParticleSystem.Stop();
				activityState = ACTIVITY_STATE_DEFAULT;
			}
		}
	}

}
