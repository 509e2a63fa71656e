using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Audio;
using JALMELIO.Utility;
using JALMELIO.Foundation.Observer.Audio;

// Controls audio events bassed on object states (like: Medium_Conveyor, Open, Closed)
public abstract class StateMachineAudioEmitter<TObjectType, TStateTypeEnum, TStateEventConfig, TConfig> : AudioEmitter
    where TStateTypeEnum : struct, System.IConvertible // TStateTypeEnum can be any struct and convertable
    where TStateEventConfig : AnimatorStateAudioEventConfig<TStateTypeEnum>
    where TConfig : ScriptableObject {

    /// <summary>
    /// Counts are keyed by event name and cleared on every state enter, so the play limit applies
    /// per state visit, not for the object's lifetime.
    /// </summary>
    protected Dictionary<string, int> playCounts = new Dictionary<string, int>();                   //tracks how many times a event has played
    protected System.Nullable<TStateTypeEnum> currentStateType;                                     // The current state of the game object that this class is attached to
    /// <summary>
    /// Static per closed generic type, so all emitters of the same concrete subclass share one map;
    /// it is built once and never rebuilt.
    /// </summary>
    protected static Dictionary<TObjectType, TStateEventConfig[]> stateLoopingEventsMap = null;    // A container for the state looping audio events

    protected abstract string configFileName { get; }
    protected abstract void LoadConfig(TConfig config); // a function that loads the configuration files

    protected virtual void InitializeStatic(object obj) {  // Initializes stateLoopingEventsMap once from the config asset.
		// Skips loading when the map exists, the asset store is not ready yet or the subclass
		// gives no file name; OnStateEnter retries later.
		if (stateLoopingEventsMap == null && AssetStore.Instance != null && configFileName != null) {
            // The map is assigned before LoadConfig, so LoadConfig can fill it, and a failed load
            // still leaves an empty map that is never retried.
            stateLoopingEventsMap = new Dictionary<TObjectType, TStateEventConfig[]>(); // If our container is empty, add elements
			TConfig config = AssetStore.Instance.GetAsset<TConfig>(obj, AssetStore.GetAssetName(AssetChannel.AudioConfig, configFileName));   // get the config file.
			if (config == null) {
				Logging.LogWarning("{0}: Configuration for {1} could not be loaded from asset {2}.", Logging.GetLogPrefix(this), GetType().Name, configFileName);
			}
			// LoadConfig is still called with a null config after the warning, so implementations
			// must handle null.
			LoadConfig(config);
			if (stateLoopingEventsMap.Count == 0) {
				Logging.LogWarning("{0}: No state looping events for {1} were loaded.",Logging.GetLogPrefix(this), GetType().Name);
			}
			AssetStore.Instance.ClearQueriedAssets(obj);
		}
    }

    protected virtual TStateEventConfig[] eventsForCurrentObjectType {
		get {
            TStateEventConfig[] stateEvents = null;
            // The map may still be null if initialization never ran, so the validity check must
            // come first for subclasses that report valid early.
            if (currentObjectTypeValid && currentObjectType != null) {
				stateLoopingEventsMap.TryGetValue(currentObjectType, out stateEvents); // Finally, let's extract the state events for the current object type.

            }
            return stateEvents;
        }
    }

    protected abstract bool currentObjectTypeValid { get; }
    protected abstract TObjectType currentObjectType { get; }

    // Initializes section

    protected virtual void Awake() { // On awake, call the above function InitializeStatic(this).
        InitializeStatic(this);
    }
    

    protected virtual void OnDestroy() {
        CancelInvoke();
    }

//State initializing functions

    // Plays an event at most a given number of times per state
    public virtual void PlayEventLimitedTimesPerState(string eventNameCommaMaxTimes) {

        // Parse the string, delimited by commas and create an array of the text split by commas
        string audioEventNameString = eventNameCommaMaxTimes.Split(',')[0];
        // A missing or non-numeric count leaves zero, so the event plays once (first call sets the
        // count to 1) and never again in that state.
        int maxEventPlays = 0;

        // The argument must contain a comma, as in "door.open,2", or indexing the second part
        // throws.
        int.TryParse(eventNameCommaMaxTimes.Split(',')[1], out maxEventPlays);

        int curPlayCount;
        // With "door.open,2" the first two calls play and the third returns early until the next
        // state enter.
        if (playCounts.TryGetValue(audioEventNameString, out curPlayCount)) {
            if (curPlayCount >= maxEventPlays) {
                return; // don't play, this audio event has reached its max play count for the current state
            } else {
                playCounts[audioEventNameString] = curPlayCount + 1;
            }
        } else {
            playCounts[audioEventNameString] = 1;
        }

        PlayEvent(audioEventNameString);
    }

    protected virtual void OnStateExit(TStateTypeEnum stateType) { // When a state is exited, its events are cued or stopped as configured.
        TStateEventConfig[] stateEvents = eventsForCurrentObjectType;
        if (stateEvents != null) {
            for (int i = 0; i < stateEvents.Length; i++) {
                if (stateEvents[i].state.Equals(stateType)) {
                    // Cue runs before stop for the same event when both flags are set.
                    if (stateEvents[i].cueOnExit) {
                        TriggerCue(stateEvents[i].eventName);
                    }
                    if (stateEvents[i].stopOnExit) {
                        StopEvent(stateEvents[i].eventName);
                    }
                }
            }
        }
    }

    protected virtual void OnStateEnter(TStateTypeEnum stateType) { // When a state is entered, this function will be called.
        // Called again here because Awake may have run before the asset store existed.
        InitializeStatic(this); // Initializes the containers
        // Cleared before playing so the new state's limited events start from zero.
        playCounts.Clear(); // cleans out the container
        TStateEventConfig[] stateEvents = eventsForCurrentObjectType; //the container holding the group of state events
        if (stateEvents != null) {
            for (int i = 0; i < stateEvents.Length; i++) {
                if (stateEvents[i].state.Equals(stateType)) {

                    PlayEvent(stateEvents[i]);
                }
            }
        }
    }
}
