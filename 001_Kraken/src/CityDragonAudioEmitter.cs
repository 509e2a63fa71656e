/*
 * Animator-driven audio emitter for a dragon, which looks up its looping state events by the
 * assetName set on the component, using the "CityDragon" config. LoadConfig fills the base class's
 * map from each dragon configuration, and PlayEvent adds a "mode" parameter that carries
 * CityDragonMode as a number.
 */
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Foundation.Observer.Audio;

public class CityDragonAudioEmitter : AnimatorAudioEmitter<string, CityDragonAnimatorStateType, CityDragonAudioEmitter.StateAudioEventConfig, CityDragonAudioParameters>
{
	[System.Serializable]
	public class StateAudioEventConfig : AnimatorStateAudioEventConfig<CityDragonAnimatorStateType>
	{
	}

	public enum CityDragonMode
	{
		CITY,
		UI
	}

	[Header("Dragon-specific configuration")]
	public CityDragonMode mode;
	public string assetName;
	
	protected override string configFileName { get { return "CityDragon"; } }

	protected override void LoadConfig(CityDragonAudioParameters config)
	{
		for(int i = 0; i < config.dragonConfiguration.Length; i++)
		{
			// Keyed by displayed asset name; a later entry with the same name replaces an earlier
			// one.
			stateLoopingEventsMap[config.dragonConfiguration[i].dragonDisplayedAsset] = config.dragonConfiguration[i].stateLoopingEvents;
		}
	}

	protected override bool currentObjectTypeValid
	{
		get 
		{ 
			// Returns true in every case, so the lookup always uses assetName.
			return true;
		}
	}

	protected override string currentObjectType
	{
		get 
		{ 
			return assetName;
		}
	}

	public void PlayEvent(string eventName)
	{
		// The mode is sent as its enum position, so CITY sends 0 and UI sends 1.
		PlayEvent(eventName, new Dictionary<string, float>() { { "mode", (float)mode } });
	}
}
