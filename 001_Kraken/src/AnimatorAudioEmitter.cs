/*
 * Passes Animator state callbacks into the shared state-machine audio emitter. Enter and exit
 * calls are forwarded to the base OnStateEnter and OnStateExit. The animator, state info and layer
 * from the latest enter are kept, so RefreshAnimationStateAudio can replay an exit and then an
 * enter for the stored state.
 */
using System;
using UnityEngine;
using System.Linq.Expressions;
using JALMELIO.Foundation.Observer.Audio;

public abstract class AnimatorAudioEmitter<TObjectType, TStateTypeEnum, TStateEventConfig, TConfig> : StateMachineAudioEmitter<TObjectType, TStateTypeEnum, TStateEventConfig, TConfig>, IAnimatorAudioEmitter<TStateTypeEnum>
	where TStateTypeEnum : struct, IConvertible
	where TStateEventConfig : AnimatorStateAudioEventConfig<TStateTypeEnum>
	where TConfig : ScriptableObject
{
	#region IAnimatorAudioEmitter

	public virtual void OnAnimationStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex, TStateTypeEnum stateType)
	{
		OnStateExit(stateType);
	}

	protected Animator currentAnimator;
	protected AnimatorStateInfo currentStateInfo;
	protected int currentLayerIndex;
	public virtual void OnAnimationStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex, TStateTypeEnum stateType)
	{
		OnStateEnter(stateType);

		// True only on the first enter, since currentStateType is set just below and is never
		// cleared here.
		var changedState = !currentStateType.HasValue;

		currentAnimator = animator;
		currentStateInfo = stateInfo;
		currentLayerIndex = layerIndex;
		currentStateType = stateType;

		if (changedState && !currentObjectTypeValid)
		{
			// A zero-delay Invoke runs the replay later rather than inside this callback. The
			// replayed enter finds a stored state, so it does not schedule another refresh.
			Invoke("RefreshAnimationStateAudio", 0);
		}
	}

	public virtual void RefreshAnimationStateAudio()
	{
		if (currentStateType.HasValue)
		{
			OnAnimationStateExit(currentAnimator, currentStateInfo, currentLayerIndex, currentStateType.Value);
			OnAnimationStateEnter(currentAnimator, currentStateInfo, currentLayerIndex, currentStateType.Value);
		}
	}

	#endregion
}
