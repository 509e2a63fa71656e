/*
 * Drives resource-accumulation particle effects: Accumulate emits a burst of the given count from
 * either the active or the passive particle system and passes the same count to an optional audio
 * emitter. SetDarkened swaps every listed particle renderer between its light and dark material.
 * Start always sets the active system's continuous emission rate to zero, and does the same for
 * the passive one outside the realm view, so the active system's particles come only from the
 * explicit Emit bursts.
 */
using System;
using UnityEngine;
using JALMELIO.Extension;
using JALMELIO.Utility;

public class AccumulationController : MonoBehaviour
{
	public ResourceType resourceType;
	public ParticleSystem passiveParticle;
	public ParticleSystem activeParticle;

	[System.Serializable]
	public class ParticleMaterialSet
	{
		public Material lightMaterial;
		public Material darkMaterial;

		public ParticleSystemRenderer[] particleRenderers;
	}
	public ParticleMaterialSet[] adjustedMaterials;

	public AccumulationAudioEmitter audioEmitter;

	private void Start()
	{
		//When in the camp attack view, don't allow these effects to play, as they cover up troops.
		if(SingletonBehaviour<NavigationController>.Instance.notInRealmView)
		{
			var passiveEmissionModule = passiveParticle.emission;
			passiveEmissionModule.rate = 0.0f;
		}

		var activeEmissionModule = activeParticle.emission;
		activeEmissionModule.rate = 0.0f;

		foreach(var aSet in adjustedMaterials)
		{
			aSet.lightMaterial.RefreshShader();
			aSet.darkMaterial.RefreshShader();
		}
	}

	public void Accumulate(int count, bool active)
	{
		// A missing system for the chosen mode logs a warning and skips the audio too, so sound
		// never plays without particles.
		var particle = active ? activeParticle : passiveParticle;
		if(particle != null)
		{
			particle.Emit(count);

			if (audioEmitter != null)
				audioEmitter.Accumulate(count, active);
		}
		else
		{
			Logging.LogWarning("{0}: Cannot get particle system.", Logging.GetLogPrefix(this));
		}
	}

	public void SetDarkened(bool darkened)
	{
		foreach(var aSet in adjustedMaterials)
		{
			//Swap renderer materials
			var material = darkened ? aSet.darkMaterial : aSet.lightMaterial;
			foreach(var pRenderer in aSet.particleRenderers)
			{
				pRenderer.material = material;
			}
		}
	}
}
