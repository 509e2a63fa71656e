/*
 * Runs a generic music state machine over a MusicController, where each state runs an action
 * preset. Awake indexes the subclass's state configurations by state. A transition is checked
 * against the entry list when music is not playing, or against the current state's list when it
 * is. A transition that is not direct walks its intermediate states first. A state may schedule a
 * random-timed automatic move to a next state through Invoke, and Play resumes the saved state or
 * falls back to defaultState.
 */
using JALMELIO;
using JALMELIO.Utility;
using JALMELIO.Extension;
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MusicController))]
public abstract class MusicStateController<TStateType> : AbstractMusicStateController where TStateType : struct, IConvertible {
	[Serializable]
	public class StateConfiguration<TStateTypeInner> {
		// The state that this configuration data applies to
		public TStateTypeInner state;
		// The action preset
		[Tooltip("Action preset as created in Elias")]
		public string actionPreset;

		[Header("Auto Transition")]
		[Tooltip("Whether to automatically transition from this state to the next state after a period of time")]
		public bool autoTransitionEnabled;
		[Tooltip("Minimum time to wait before transitioning to the next state")]
		public float autoTransitionAfterMinTime;
		[Tooltip("Maximum time to wait before transitioning to the next state")]
		public float autoTransitionAfterMaxTime;
		[Tooltip("Next state to automatically transition to")]
		public TStateTypeInner autoTransitionNextState;

		/// <summary>
		/// Returns null here; ValidateTransition throws InvalidConfigurationException when the
		/// current state's list is null, so subclasses override it.
		/// </summary>
		public virtual Transition<TStateTypeInner>[] internalValidTransitions {
			get {
				return null;
			}
		}
	}

	/// <summary>
	/// When validDirectTransition is false, intermediateStates are entered in array order before
	/// destination.
	/// </summary>
	public class Transition<TStateTypeInner> {
		public TStateTypeInner destination;
		[Tooltip("Whether we can directly transition to this state")]
		public bool validDirectTransition;
		[Tooltip("List of states we have to go through to get to the destination in a valid way.  Assumes sequence here is valid")]
		public TStateTypeInner[] intermediateStates;
	}

	protected string logPrefix;
	[Header("Entry state configuration")]
	public TStateType defaultState;

	/// <summary>
	/// Null until the first transition; it is not cleared by Stop, so Play can resume the same
	/// state.
	/// </summary>
	protected Nullable<TStateType> currentState;
	/// <summary>
	/// Built in Awake; if two configurations name the same state, the later one wins.
	/// </summary>
	protected Dictionary<TStateType, StateConfiguration<TStateType>> stateConfigurationMap = new Dictionary<TStateType, StateConfiguration<TStateType>>();

	/// <summary>
	/// Awake reads Length on this, so a subclass must return an array.
	/// </summary>
	protected virtual StateConfiguration<TStateType>[] internalStateConfiguration {
		get {
			return null;
		}
	}

	/// <summary>
	/// Used as the transition list whenever music is not playing; a null value makes
	/// ValidateTransition throw.
	/// </summary>
	protected virtual Transition<TStateType>[] internalValidEntryStates {
		get {
			return null;
		}
	}

	public MusicController musicController { get; protected set; }
	/// <summary>
	/// Null when no state has been entered or the current state has no configuration.
	/// </summary>
	protected StateConfiguration<TStateType> currentStateConfiguration {
		get {
			if (!currentState.HasValue) {
				return null;
			}
			return stateConfigurationMap.GetValueOrDefault(currentState.Value);
		}
	}

	public virtual void Awake() {
		musicController = GetComponent<MusicController>();
		for (int i = 0; i < internalStateConfiguration.Length; i++) {
			StateConfiguration<TStateType> stateConfig = internalStateConfiguration[i];
			stateConfigurationMap[stateConfig.state] = stateConfig;
		}
		logPrefix = Logging.GetLogPrefix(this);
	}

	/// <summary>
	/// Cancels any pending auto transition so it cannot fire while disabled.
	/// </summary>
	public virtual void OnDisable() {
		CancelInvoke();
	}

	/// <summary>
	/// If resuming the saved state throws InvalidOperationException, because it is not a valid
	/// entry, the default state is tried instead; an InvalidConfigurationException is not caught.
	/// </summary>
	public override void Play() {
		bool didTransition = false;
		if (currentState.HasValue) {
			try {
				TransitionToState(currentState.Value, true);
				didTransition = true;
			} catch (InvalidOperationException) {
				Logging.Log("{0}: Resuming state {1} is invalid.  Attempting default state.", logPrefix, currentState);
			}
		}
		if (!didTransition) {
			TransitionToState(defaultState, true);
		}
	}

	public virtual void Play(TStateType enterState) {
		TransitionToState(enterState, true);
	}

	/// <summary>
	/// Acts only while playing; currentState is kept.
	/// </summary>
	public override void Stop() {
		if (musicController.isPlaying) {
			Logging.Log("{0}: Stopping", logPrefix);
			musicController.Stop();
			CancelInvoke();
		}
	}

	public virtual void TransitionToState(TStateType newState) {
		TransitionToState(newState, false);
	}

	protected virtual void TransitionToState(TStateType newState, bool isPlay) {
		// While stopped, lastState is null even if a state was saved, so the entry list decides;
		// for example, music stopped in BATTLE resumes only if BATTLE is listed as an entry state.
		Nullable<TStateType> lastState = musicController.isPlaying ? currentState : null;
		TStateType[] intermediateStates = null;
		if (ValidateTransition(lastState, newState, out intermediateStates)) {
			if (intermediateStates != null) {
				for (int i = 0; i < intermediateStates.Length; i++) {
					TStateType intermediateState = intermediateStates[i];
					InternalTransitionToState(intermediateState, isPlay, true);
				}
			}
			InternalTransitionToState(newState, isPlay, false);
		} else {
			throw new InvalidOperationException(string.Format("Transition from state {0} to {1} is not valid", currentState, newState));
		}
	}

	/// <summary>
	/// Has three outcomes: while playing it runs the preset, when starting it starts music with the
	/// preset, and otherwise it only records the state for a later Play.
	/// </summary>
	protected void InternalTransitionToState(TStateType newState, bool isPlay, bool isIntermediate) {
		StateConfiguration<TStateType> stateConfig = stateConfigurationMap.GetValueOrDefault(newState);
		if (stateConfig == null) {
			throw new InvalidConfigurationException(string.Format("State configuration for {1} not found (attempting transition from {0})", currentState, newState));
		}
		// currentState is set before the preset runs, also when music is not playing.
		currentState = newState;
		if (musicController.isPlaying) {
			Logging.Log("{0}: Transitioning to state: {1}", logPrefix, newState);
			musicController.RunActionPreset(stateConfig.actionPreset);
		} else if (isPlay) {
			Logging.Log("{0}: Starting in state: {1}", logPrefix, newState);
			musicController.StartWithActionPreset(stateConfig.actionPreset);
		} else {
			Logging.Log("{0}: Saving new state: {1}", logPrefix, newState);
		}
		// Clears any earlier timer so only the newest state can schedule a move.
		CancelInvoke("AutoTransitionToNextState");
		// Intermediate states never schedule, and both bounds must be above zero; for example,
		// bounds of 30 and 60 pick a delay between 30 and 60 seconds.
		if (!isIntermediate && musicController.isPlaying && stateConfig.autoTransitionEnabled && stateConfig.autoTransitionAfterMinTime > 0f && stateConfig.autoTransitionAfterMaxTime > 0f) {
			float scheduledTransitionTimeSeconds = UnityEngine.Random.Range(stateConfig.autoTransitionAfterMinTime, stateConfig.autoTransitionAfterMaxTime);
			Invoke("AutoTransitionToNextState", scheduledTransitionTimeSeconds);
			Logging.Log("{0}: Auto transition scheduled for {1} s", logPrefix, scheduledTransitionTimeSeconds);
		}
	}

	/// <summary>
	/// Called by name through Invoke; it goes through the normal validated path, so an unlisted
	/// next state throws.
	/// </summary>
	protected virtual void AutoTransitionToNextState() {
		TransitionToState(currentStateConfiguration.autoTransitionNextState);
	}

	/// <summary>
	/// Returns false when toState is not listed, and the first entry with a matching destination
	/// wins; intermediates are returned only for a transition that is not direct.
	/// </summary>
	protected virtual bool ValidateTransition(Nullable<TStateType> fromState, TStateType toState, out TStateType[] requiredIntermediateStates) {
		Transition<TStateType>[] validTransitions = null;
		requiredIntermediateStates = null;

		if (!fromState.HasValue) {
			validTransitions = internalValidEntryStates;
		} else {
			validTransitions = stateConfigurationMap.GetValueOrDefault(fromState.Value).internalValidTransitions;
		}
		if (validTransitions == null) {
			throw new InvalidConfigurationException(string.Format("State configuration for {0} not found when validating transition to {1}", fromState, toState));
		}

		Transition<TStateType> foundTransition = null;
		for (int i = 0; i < validTransitions.Length; i++) {
			if (validTransitions[i].destination.Equals(toState)) {
				foundTransition = validTransitions[i];
				break;
			}
		}

		if (foundTransition == null) {
			return false;
		}

		if (!foundTransition.validDirectTransition) {
			requiredIntermediateStates = foundTransition.intermediateStates;
		}

		return true;
	}
}
