/*
 * Asset listing, for each troop displayed-asset name, the looping events CityTroopAudioEmitter
 * plays in animator states, read by that emitter's LoadConfig.
 */
using UnityEngine;

public class CityTroopAudioParameters : ScriptableObject
{
	[System.Serializable]
	public class TroopTypeConfig
	{
		[Tooltip("Name shown in editor just for convenience")]
		public string editorName;

		[Tooltip("Displayed asset this configuration applies to")]
		public string troopDisplayedAsset;

		[Space]
		[Header("Looping events for this troop during specified states")]
		public CityTroopAudioEmitter.StateAudioEventConfig[] stateLoopingEvents;
	}

	public TroopTypeConfig[] troopConfiguration;
}
