/*
 * Makes the generic music state machine concrete for the realm using five states. It exposes
 * serialized arrays of state configurations, per-state transitions and entry transitions through
 * the base class's virtual properties.
 */
using JALMELIO;
using JALMELIO.Audio;
using JALMELIO.Utility;
using System;
using UnityEngine;

public class RealmMusicStateController : MusicStateController<RealmMusicStateController.State> {
	public enum State {
		DEFAULT,
		DEFAULT_VARIATION,
		MARCH_TO_BATTLE,
		BATTLE,
		MARCH_RETURN
	}

	[Serializable]
	public class RealmMusicTransition : Transition<State> { }
	/// <summary>
	/// Adds the serialized validTransitions array that the base class reads through
	/// internalValidTransitions.
	/// </summary>
	[Serializable]
	public class RealmMusicStateConfiguration : StateConfiguration<State> {
		[Header("Valid Transitions")]
		public RealmMusicTransition[] validTransitions;

		public override Transition<State>[] internalValidTransitions {
			get {
				return validTransitions;
			}
		}
	}

	[Header("State configuration and transitions")]
	public RealmMusicStateConfiguration[] stateConfiguration;
	/// <summary>
	/// Checked instead of a state's own transitions whenever the music is not playing.
	/// </summary>
	public RealmMusicTransition[] validEntryStates;

	protected override StateConfiguration<State>[] internalStateConfiguration { 
		get {
			return stateConfiguration;
		}
	}

	protected override Transition<State>[] internalValidEntryStates { 
		get {
			return validEntryStates;
		}
	}
}
