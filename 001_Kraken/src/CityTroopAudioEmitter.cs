/*
 * Animator-driven audio emitter for city troops. It chooses looping state events by the troop
 * Actor's displayed asset, and LoadConfig loads them from the "CityTroop" config, keyed by each
 * troop configuration's asset name.
 */
using UnityEngine;
using JALMELIO.Foundation.Observer.Audio;

public class CityTroopAudioEmitter : AnimatorAudioEmitter<string, CityTroopAnimatorStateType, CityTroopAudioEmitter.StateAudioEventConfig, CityTroopAudioParameters>
{
	[System.Serializable]
	public class StateAudioEventConfig : AnimatorStateAudioEventConfig<CityTroopAnimatorStateType>
	{
	}

	[Header("Troop-specific configuration")]
	public Actor troopController;
	
	protected override string configFileName { get { return "CityTroop"; } }

	protected override void LoadConfig(CityTroopAudioParameters config)
	{
		for(int i = 0; i < config.troopConfiguration.Length; i++)
		{
			// A later configuration with the same asset name replaces an earlier one.
			stateLoopingEventsMap[config.troopConfiguration[i].troopDisplayedAsset] = config.troopConfiguration[i].stateLoopingEvents;
		}
	}

	protected override bool currentObjectTypeValid
	{
		get 
		{ 
			// Valid only while the actor has a displayed asset, so a null asset means no event
			// lookup.
			return (troopController.displayedAsset != null);
		}
	}

	protected override string currentObjectType
	{
		get 
		{ 
			return troopController.displayedAsset;
		}
	}

	public void PlayEvent(string eventName)
	{
		// Public entry point that forwards to the base PlayEvent with no extra parameters.
		base.PlayEvent(eventName);
	}
}
