/*
 * Asset listing, for each dragon displayed-asset name, the looping events CityDragonAudioEmitter
 * plays in animator states, read by that emitter's LoadConfig.
 */
using UnityEngine;

public class CityDragonAudioParameters : ScriptableObject
{
	[System.Serializable]
	public class DragonTypeConfig
	{
		[Tooltip("Name shown in editor just for convenience")]
		public string editorName;

		[Tooltip("Displayed asset this configuration applies to")]
		public string dragonDisplayedAsset;

		[Space]
		[Header("Looping events for this dragon during specified states")]
		public CityDragonAudioEmitter.StateAudioEventConfig[] stateLoopingEvents;
	}

	public DragonTypeConfig[] dragonConfiguration;
}
