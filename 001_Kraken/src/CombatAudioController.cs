/*
 * Drives combat audio from the troop counts of a Combat object. A static map, loaded once from a
 * JSON asset, gives the audio event for each troop event name and troop id. While combat is
 * playing, UpdateCombat starts a looping attacking event for each troop id in allCurrentTroops and
 * feeds it the troop quantity. It also stops the loops of troops that have left, and Update
 * repeats this at most about once a second. PlayTroopEvent starts the loops on attacking and stops
 * them on celebrating. Deploy, celebrate and death sounds play once per troop id until Reset.
 */
using JALMELIO.Audio;
using JALMELIO.Extension;
using JALMELIO.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(AudioEmitter))]
public class CombatAudioController : MonoBehaviour {
	// This would be an enum, but keys need to be strings in the configuration asset
	public const string TROOP_EVENT_ATTACKING = "attacking";
	public const string TROOP_EVENT_DEPLOYING = "deploying";
	public const string TROOP_EVENT_CELEBRATING = "celebrating";
	public const string TROOP_EVENT_DEATH = "death";

	private class TroopCombatAudioEvent {
		public string eventName;
		public string quantityParameter;
	}

	/// <summary>
	/// Troop ids whose attacking loop has been started and not yet stopped, so PlayEvent is sent
	/// only once per troop while SetParameter is sent on every pass.
	/// </summary>
	private HashSet<int> activeCombatTroopIds = new HashSet<int>();
	/// <summary>
	/// Holds (event name, troop id) pairs already played; ShouldPlayTroopEvent relies on Add
	/// returning false for a pair already present to play each one-shot sound once.
	/// </summary>
	private HashSet<JALMELIO.Tuple<string, int>> playedTroopEvents = new HashSet<JALMELIO.Tuple<string, int>>();

	private Combat combat;
	private AudioEmitter emitter;
	private bool isCombatPlaying;
	/// <summary>
	/// Starts at DateTime.MinValue, so the first Update after PlayCombat is already past the
	/// one-second gap and refreshes at once.
	/// </summary>
	private DateTime lastCombatUpdate;

	/// <summary>
	/// Static and shared by every instance; the outer key is a TROOP_EVENT_* string and the inner
	/// key a troop id.
	/// </summary>
	private static Dictionary<string, Dictionary<int, TroopCombatAudioEvent>> combatAudioConfig;

	/// <summary>
	/// Loads only on the first call; the asset queries are released right after deserializing,
	/// while the parsed map stays in the static field.
	/// </summary>
	private static void LoadCombatAudioConfig() {
		if (combatAudioConfig == null) {
			Type combatAudioControllerType = typeof(CombatAudioController);
			JsonTextAsset config = AssetStore.Instance.GetAsset<JsonTextAsset>(combatAudioControllerType, AssetStore.GetAssetName(AssetChannel.AudioConfig, "CombatAudioHooks"));
			combatAudioConfig = config.Deserialize<Dictionary<string, Dictionary<int, TroopCombatAudioEvent>>>();
			AssetStore.Instance.ClearQueriedAssets(combatAudioControllerType);
		}
	}

	/// <summary>
	/// Returns null when either key is missing, for example ("death", 5) with no entry for troop 5;
	/// callers then play nothing for that troop.
	/// </summary>
	private static TroopCombatAudioEvent GetAudioEvent(string troopEventName, int troopId) {
		Dictionary<int, TroopCombatAudioEvent> troopEventConfigMap;
		TroopCombatAudioEvent foundEvent;
		if (combatAudioConfig.TryGetValue(troopEventName, out troopEventConfigMap) && troopEventConfigMap.TryGetValue(troopId, out foundEvent)) {
			return foundEvent;
		}
		return null;
	}
		
	private void Awake() {
		LoadCombatAudioConfig();
	}

	private void Start() {
		emitter = GetComponent<AudioEmitter>();
	}

	private void Update() {
		if (isCombatPlaying) {
			// Refreshes only when more than one second has passed since the last refresh done
			// here.
			if ((DateTime.Now - lastCombatUpdate).TotalSeconds > 1d) {
				UpdateCombat();
				lastCombatUpdate = DateTime.Now;
			}
		}
	}

	/// <summary>
	/// Stops any running loops and forgets which one-shot events were played, so a new combat can
	/// play deploy, celebrate and death sounds again.
	/// </summary>
	public void Reset () {
		StopCombat ();
		playedTroopEvents.Clear ();
	}

	/// <summary>
	/// Stores the new combat and refreshes at once; the refresh does nothing unless combat is
	/// playing.
	/// </summary>
	public void OnCombatUpdate(Combat combat) {
		this.combat = combat;
		UpdateCombat();
	}

	public void PlayCombat() {
		if (!isCombatPlaying) {
			isCombatPlaying = true;
		}
		UpdateCombat();
	}

	public void UpdateCombat() {
		if (isCombatPlaying) {
			// For example, troop 12 with 30 units starts its event and sets the quantity to 30; on
			// a later pass with 25 units only the parameter changes to 25.
			foreach (KeyValuePair<int, long> pair in combat.processedData.allCurrentTroops) {
				TroopCombatAudioEvent audioEvent = GetAudioEvent(TROOP_EVENT_ATTACKING, pair.Key);
				if (audioEvent != null) {
					// We should send all events before combat started, but since we aren't always doing that
					// we need to get the events loaded in the IDLE state.  Need to revisit if we still need IDLE.
					if (!activeCombatTroopIds.Contains(pair.Key)) {
						emitter.PlayEvent(audioEvent.eventName);
						activeCombatTroopIds.Add(pair.Key);
					}
					emitter.SetParameter(audioEvent.eventName, audioEvent.quantityParameter, pair.Value.ToFloat());
				}
			}
			// Where is evaluated lazily over activeCombatTroopIds, so the events are stopped here
			// before RemoveWhere changes the set, not while it is being enumerated.
			foreach (int stoppedTroopId in activeCombatTroopIds.Where(troopId => !combat.processedData.allCurrentTroops.ContainsKey(troopId))) {
				TroopCombatAudioEvent audioEvent = GetAudioEvent(TROOP_EVENT_ATTACKING, stoppedTroopId);
				if (audioEvent != null) {
					emitter.StopEvent(audioEvent.eventName);
				}
			}
			activeCombatTroopIds.RemoveWhere((int troopId) => !combat.processedData.allCurrentTroops.ContainsKey(troopId));
		}
	}

	public void StopCombat() {
		if (isCombatPlaying) {
			// Stops every loop still tracked before clearing the set; nothing happens when combat
			// is not playing.
			foreach (int troopId in activeCombatTroopIds) {
				TroopCombatAudioEvent audioEvent = GetAudioEvent(TROOP_EVENT_ATTACKING, troopId);
				if (audioEvent != null) {
					emitter.StopEvent(audioEvent.eventName);
				}
			}
			activeCombatTroopIds.Clear();
			isCombatPlaying = false;
		}
	}

	/// <summary>
	/// The attacking and celebrating checks run before ShouldPlayTroopEvent, so those names switch
	/// the continuous loop on or off even though attacking itself never plays a one-shot.
	/// </summary>
	public void PlayTroopEvent(string troopEventName, CombatSide side, int troopId) {
		// The long contain the troop quantity if you need it
		if (combat == null) {
			// Combat not valid currently so not playing any troop events
			return;
		}
		if (troopEventName == TROOP_EVENT_ATTACKING) {
			PlayCombat();
		}
		if (troopEventName == TROOP_EVENT_CELEBRATING) {
			StopCombat();
		}
		if (ShouldPlayTroopEvent(troopEventName, side, troopId)) {
			long quantity = 1L;
			combat.processedData.allCurrentTroops.TryGetValue(troopId, out quantity);
			TroopCombatAudioEvent audioEvent = GetAudioEvent(troopEventName, troopId);
			// The emitter is only assigned in Start, so an event arriving before Start is skipped.
			if (audioEvent != null && emitter != null) {
				emitter.PlayEvent(audioEvent.eventName, new Dictionary<string, float> {
					{ audioEvent.quantityParameter, quantity.ToFloat() }
				});
			}
		}
	}

	/// <summary>
	/// Only deploying, celebrating and death can return true, and only the first time for a given
	/// event name and troop id; any other name returns false.
	/// </summary>
	private bool ShouldPlayTroopEvent(string troopEventName, CombatSide side, int troopId) {
		if (troopEventName == TROOP_EVENT_ATTACKING) {
			// attacking is currently played from continuous update instead of individually
			return false;
		}
		if (troopEventName == TROOP_EVENT_CELEBRATING || troopEventName == TROOP_EVENT_DEATH) {
			// Play from either side the first time we hear this event
			JALMELIO.Tuple<string, int> eventTuple = new JALMELIO.Tuple<string, int>(troopEventName, troopId);
			return playedTroopEvents.Add(eventTuple);
		}
		if (troopEventName == TROOP_EVENT_DEPLOYING) {
			// Play deploy from any side the first time it happens
			JALMELIO.Tuple<string, int>  eventTuple = new JALMELIO.Tuple<string, int>(troopEventName, troopId);
			if (playedTroopEvents.Add(eventTuple)) {
				return true;
			}
		}
		return false;
	}
}
