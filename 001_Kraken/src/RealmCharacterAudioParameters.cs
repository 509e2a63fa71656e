/*
 * Asset listing, per RealmCharacterType, the looping events a realm character plays in each state,
 * in RealmCharacterAudioEmitter's state event format.
 */
using UnityEngine;

public class RealmCharacterAudioParameters : ScriptableObject
{
	[System.Serializable]
	public class CharacterTypeConfig
	{
		[Tooltip("Name shown in editor just for convenience")]
		public string editorName;

		[Tooltip("Character type this configuration applies to")]
		public RealmCharacterType characterType;

		[Space]
		[Header("Looping events for this character during specified states")]
		public RealmCharacterAudioEmitter.StateAudioEventConfig[] stateLoopingEvents;
	}

	public CharacterTypeConfig[] characterConfiguration;
}
