/*
 * Maps the PlayMaker FSM state names of realm characters onto animator audio states, for emitters
 * that take their looping events from a ScriptableObject config. The shared base fetches the
 * RealmCharacterController in Awake. RealmCharacterAudioEmitter keys its looping events by the
 * controller's character type.
 */
using HutongGames.PlayMaker;
using JALMELIO.Audio;
using JALMELIO.Extension;
using JALMELIO.Utility;
using System;
using UnityEngine;
using JALMELIO.Foundation.Observer.Audio;

/// <summary>
/// Adds no members to its base.
/// </summary>
public class ParticleSystemAudioEmitter : BaseParticleSystemAudioEmitter {}

public abstract class BaseRealmCharacterFSMAudioEmitter<TObjectType, TStateEventConfig, TConfig> : PlaymakerFSMAudioEmitter<TObjectType, RealmCharacterAnimatorStateType, TStateEventConfig, TConfig>
		where TStateEventConfig : AnimatorStateAudioEventConfig<RealmCharacterAnimatorStateType> 
		where TConfig : ScriptableObject {
	protected RealmCharacterController realmCharacterController;

	protected BaseRealmCharacterFSMAudioEmitter() {
	}

	protected override void Awake() {
		base.Awake();
		realmCharacterController = GetComponent<RealmCharacterController>();
	}

	/// <summary>
	/// The exact names must be checked before the "Combat" prefix, since "Combat_Killed" would
	/// otherwise map to ATTACK; any name that matches none of the checks maps to IDLE.
	/// </summary>
	protected override RealmCharacterAnimatorStateType GetAudioStateFromFSMState(FsmState state) {
		string stateName = state.Name;
		if (stateName == "Combat_Killed") {
			return RealmCharacterAnimatorStateType.DEATH;
		}
		if (stateName == "Combat_Celebrating") {
			return RealmCharacterAnimatorStateType.CELEBRATE;
		}
		if (stateName.StartsWith("Combat")) {
			return RealmCharacterAnimatorStateType.ATTACK;
		}
		// This appears to be the best place to send the march state transition to the sound emitter
		if (stateName.StartsWith("March")) {
			return RealmCharacterAnimatorStateType.MOVE;
		}
		return RealmCharacterAnimatorStateType.IDLE;
	}
}

[RequireComponent(typeof(RealmCharacterController))]
public class RealmCharacterAudioEmitter : BaseRealmCharacterFSMAudioEmitter<RealmCharacterType, RealmCharacterAudioEmitter.StateAudioEventConfig, RealmCharacterAudioParameters> {
	[Serializable]
	public class StateAudioEventConfig : AnimatorStateAudioEventConfig<RealmCharacterAnimatorStateType> {}

	protected override string configFileName {
		get {
			return "RealmCharacter";
		}
	}

	/// <summary>
	/// Fills stateLoopingEventsMap by character type; a later entry with the same type overwrites
	/// an earlier one.
	/// </summary>
	protected override void LoadConfig(RealmCharacterAudioParameters config) {
		for (int i = 0; i < config.characterConfiguration.Length; i++) {
			stateLoopingEventsMap[config.characterConfiguration[i].characterType] = config.characterConfiguration[i].stateLoopingEvents;
		} 
	}

	protected override bool currentObjectTypeValid {
		get {
			return realmCharacterController != null;
		}
	}

	/// <summary>
	/// Falls back to Undefined when the controller is missing.
	/// </summary>
	protected override RealmCharacterType currentObjectType {
		get {
			if (realmCharacterController != null) {
				return realmCharacterController.character;
			} else {
				return RealmCharacterType.Undefined;
			}
		}
	}
}
