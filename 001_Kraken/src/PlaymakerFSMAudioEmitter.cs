/*
 * Feeds PlayMaker FSM state changes into the shared state-machine audio emitter. Awake subscribes
 * to a PlayMakerFSMStateNotifier on the same GameObject, and OnDestroy removes that subscription.
 * Each change maps the FSM state to an audio state through the subclass's
 * GetAudioStateFromFSMState, then exits the current audio state and enters the new one.
 */
using System;
using UnityEngine;
using HutongGames.PlayMaker;
using JALMELIO.Foundation.Observer.Audio;

public abstract class PlaymakerFSMAudioEmitter<TObjectType, TStateTypeEnum, TStateEventConfig, TConfig> :
	StateMachineAudioEmitter<TObjectType, TStateTypeEnum, TStateEventConfig, TConfig>, IPlaymakerFSMStateChangedHandler
	where TStateTypeEnum : struct, IConvertible
	where TStateEventConfig : AnimatorStateAudioEventConfig<TStateTypeEnum>
	where TConfig : ScriptableObject
{
	#region Public methods

	protected override void Awake()
	{
		base.Awake();

		PlayMakerFSMStateNotifier playMakerFSMStateNotifier = this.GetComponent<PlayMakerFSMStateNotifier>();
		// With no notifier on the same GameObject, no FSM changes ever reach OnFsmStateChanged.
		if (playMakerFSMStateNotifier != null)
		{
			playMakerFSMStateNotifier.StateChanged += OnFsmStateChanged;
		}
	}

	protected override void OnDestroy()
	{
		// make sure to unsubscribe to prevent memory leak
		PlayMakerFSMStateNotifier playMakerFSMStateNotifier = this.GetComponent<PlayMakerFSMStateNotifier>();
		if (playMakerFSMStateNotifier != null)
		{
			playMakerFSMStateNotifier.StateChanged -= OnFsmStateChanged;
		}

		base.OnDestroy();
	}
	#endregion

	#region IPlaymakerFSMStateChangedHandler

	protected abstract TStateTypeEnum GetAudioStateFromFSMState(FsmState state);
	public virtual void OnFsmStateChanged(GameObject owner, Fsm fsm, FsmState newState)
	{
		// Entering a new state
		// Will exit parent FSM if it is active already
		var newStateType = GetAudioStateFromFSMState(newState);

		// Exit and enter run only when the audio state changes. Moving between two FSM states that
		// map to the same enum value triggers nothing new.
		if (!currentStateType.HasValue ||
			!newStateType.Equals(currentStateType.Value))
		{
			if (currentStateType.HasValue)
			{
				OnStateExit(currentStateType.Value);
			}

			currentStateType = newStateType;
			OnStateEnter(newStateType);
		}
	}

	#endregion
}
