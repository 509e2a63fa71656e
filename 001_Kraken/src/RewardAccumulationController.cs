using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;

public class RewardAccumulationController : MonoBehaviour
{
	//Every particle emission will carry an equal amount of item count to distribute over the amount of frames
	private const int FRAME_LENGTH = 30;

	public ParticleSystem particle;

	public AccumulationAudioEmitter audioEmitter;

	private void Start()
	{
		//When in the camp attack view, don't allow these effects to play, as they cover up troops.
		if(SingletonBehaviour<NavigationController>.Instance.notInRealmView)
		{
			var emissionModule = particle.emission;
			emissionModule.rate = 0.0f;
		}

		var particles = GetComponentsInChildren<ParticleSystemRenderer>();
		foreach(var particleRenderer in particles)
		{
			particleRenderer.material.RefreshShader();
		}
	}

	public void Accumulate(int count)
	{
		StartCoroutine(Emit(count));
	}

	/// <summary>
	/// Spreads count over FRAME_LENGTH frames and keeps the fractional remainder. For example, 45
	/// items gives 1.5 per frame, which emits 1, 2, 1, 2 and so on, 45 in total; a count of 0 or
	/// less emits nothing. Because of float accumulation, the last unit can be lost to rounding.
	/// </summary>
	private IEnumerator Emit(int count)
	{
		float rate = count / (float)FRAME_LENGTH;
		float pendingAccumulation = 0.0f;
		for(int frame = 0; frame < FRAME_LENGTH; frame++)
		{
			pendingAccumulation += rate;
			var num = Mathf.FloorToInt(pendingAccumulation);
			if(num > 0)
			{
				pendingAccumulation -= num;
				particle.Emit(num);

				if (audioEmitter != null)
					audioEmitter.Accumulate(num, true);
			}
			yield return null;
		}

		//Give the last particle time to move up and finish.
		yield return new WaitForSeconds(particle.startLifetime);
		//Remove self
		Destroy(gameObject);
	}
}
