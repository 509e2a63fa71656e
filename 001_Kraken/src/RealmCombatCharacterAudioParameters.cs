/*
 * Asset for realm combat audio: troopTypeConfiguration maps troop ids to looping state events, and
 * attackHitParameter lists, per attacked troop id, a value for a named audio parameter on a hit
 * event.
 */
using UnityEngine;

public class RealmCombatCharacterAudioParameters : ScriptableObject
{
	[System.Serializable]
	public class TroopTypeConfig
	{
		[Tooltip("Name shown in editor just for convenience")]
		public string editorName;

		[Tooltip("Troop ID from the database")]
		public int troopId;

		[Space]
		[Header("Looping events for this troop during specified states")]
		public RealmCharacterAudioEmitter.StateAudioEventConfig[] stateLoopingEvents;
	}

	[System.Serializable]
	public class TroopHitEventParameter
	{
		/// <summary>
		/// New hit entries use this parameter name unless it is changed in the asset, so only
		/// entries for other parameters need to set it.
		/// </summary>
		public const string DEFAULT_PARAMETER_NAME = "target_troop";

		[Tooltip("Name shown in editor just for convenience")]
		public string editorName;

		[Tooltip("Troop ID being hit - from the database")]
		public int attackedTroopId;

		[Tooltip("Value to apply to the specified FMOD parameter")]
		public float parameterValue;

		[Space]
		[Tooltip("Name of the FMOD parameter to apply to the audio event")]
		public string parameterName = DEFAULT_PARAMETER_NAME;
	}

	public TroopTypeConfig[] troopTypeConfiguration;
	public TroopHitEventParameter[] attackHitParameter;
}
