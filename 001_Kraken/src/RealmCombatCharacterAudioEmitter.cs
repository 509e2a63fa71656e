/*
 * Provides the audio emitter for combat characters, keying looping events by troop id instead of
 * character type. LoadConfig also builds a static map from attacked troop id to a hit parameter.
 * PlayEventAttackHit uses that map to turn the current target's model id into a named float
 * parameter before calling the base PlayEvent.
 */
using HutongGames.PlayMaker;
using JALMELIO.Audio;
using JALMELIO.Extension;
using JALMELIO.Utility;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(RealmCharacterController))]
public class RealmCombatCharacterAudioEmitter : BaseRealmCharacterFSMAudioEmitter<int, RealmCharacterAudioEmitter.StateAudioEventConfig, RealmCombatCharacterAudioParameters> {
	protected override string configFileName {
		get {
			return "RealmCombatCharacter";
		}
	}

	/// <summary>
	/// The hit map is static and built only while it is null, so the first config loaded fills it
	/// for every later instance.
	/// </summary>
	protected override void LoadConfig(RealmCombatCharacterAudioParameters config) {
		if (config.troopTypeConfiguration != null) {
			for (int i = 0; i < config.troopTypeConfiguration.Length; i++) {
				stateLoopingEventsMap[config.troopTypeConfiguration[i].troopId] = config.troopTypeConfiguration[i].stateLoopingEvents;
			}
		}
		if (troopHitParameterMap == null) {
			troopHitParameterMap = new Dictionary<int, RealmCombatCharacterAudioParameters.TroopHitEventParameter>();
			if (config.attackHitParameter != null) {
				for (int i = 0; i < config.attackHitParameter.Length; i++) {
					troopHitParameterMap[config.attackHitParameter[i].attackedTroopId] = config.attackHitParameter[i];
				}
			}
		}
	}

	protected override bool currentObjectTypeValid {
		get {
			if (realmCharacterController != null && realmCharacterController.troop != null) {
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Returns 0 when there is no controller or troop.
	/// </summary>
	protected override int currentObjectType {
		get {
			if (realmCharacterController != null && realmCharacterController.troop != null) {
				return realmCharacterController.troop.troopId;
			}
			return 0;
		}
	}

	/// <summary>
	/// Static and shared by all instances; the key is the attacked troop's id.
	/// </summary>
	protected static Dictionary<int, RealmCombatCharacterAudioParameters.TroopHitEventParameter> troopHitParameterMap = null;

	public void PlayEventAttackHit (string eventName) {
		// Called before troopHitParameterMap is read below.
		InitializeStatic(this);
		Dictionary<string, float> parameters = null;
		if (realmCharacterController != null) {
			int targetTroopId = 0;
			RealmCombatCharacterAudioParameters.TroopHitEventParameter parameter = null;
			string useParameterName = "target_troop";
			float useParameterValue = 0f;

			// A missing target or a ModelId of 0 leaves the lookup key at 0.
			if (realmCharacterController.target != null && realmCharacterController.target.ModelId != 0) {
				targetTroopId = realmCharacterController.target.ModelId;
			}

			// An unmapped target logs a warning and falls back to "target_troop" with the raw id;
			// for example, target 42 sends {"target_troop": 42}.
			if (troopHitParameterMap.TryGetValue(targetTroopId, out parameter)) {
				useParameterName = parameter.parameterName;
				useParameterValue = parameter.parameterValue;
			} else {
				Logging.LogWarning("{0}: Troop ID {1} not found in audio troop id map", Logging.GetLogPrefix(this), targetTroopId);
				useParameterValue = targetTroopId;
			}

			parameters = new Dictionary<string, float> {
				{ useParameterName, useParameterValue }
			};
		}
		
		// Parameters stay null when there is no controller.
		base.PlayEvent(eventName, parameters);
	}
}
