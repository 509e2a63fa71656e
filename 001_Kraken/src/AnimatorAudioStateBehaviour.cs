using UnityEngine;
using System;

/// <summary>
/// Put on an animator state or sub-state machine to report its audio state to the emitter on the
/// same GameObject.
/// </summary>
public abstract class AnimatorAudioStateBehaviour<TStateTypeEnum> : StateMachineBehaviour
	where TStateTypeEnum : struct, IConvertible
{
	#region Members

	public TStateTypeEnum stateType = default(TStateTypeEnum);
	public bool isSubStateMachine = false;

	protected IAnimatorAudioEmitter<TStateTypeEnum> emitter;

	protected bool isInSubStateMachine = false;
	protected bool hasEntered = false;

	protected AnimatorStateInfo subStateMachineStateInfo;
	protected int subStateMachineLayerIndex;

	#endregion

	#region MonoBehaviour

	// OnStateEnter is called before OnStateEnter is called on any state inside this state machine
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Entered state
		if (!isSubStateMachine || isInSubStateMachine)
		{
			// hasEntered stops nested state entries from reporting the same state twice before it
			// exits.
			if (!hasEntered)
			{
				if (emitter == null)
				{
					// The emitter is looked up once and cached; it is looked up again while it
					// stays null.
					emitter = animator.gameObject.GetComponent<IAnimatorAudioEmitter<TStateTypeEnum>>();
				}

				if (emitter != null)
				{
					emitter.OnAnimationStateEnter(animator, stateInfo, layerIndex, stateType);
				}
				hasEntered = true;
			}
		}

		base.OnStateEnter(animator, stateInfo, layerIndex);
	}

	// Escaped state
	// OnStateExit is called when a transition ends and the state machine finishes evaluating
	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// A sub-state machine reports its exit only from OnStateMachineExit, so inner state exits
		// just save the context.
		if (!isSubStateMachine)
		{
			if (emitter != null && hasEntered)
			{
				emitter.OnAnimationStateExit(animator, stateInfo, layerIndex, stateType);
				hasEntered = false;
			}
		}
		else
		{
			subStateMachineStateInfo = stateInfo;
			subStateMachineLayerIndex = layerIndex;
		}

		base.OnStateExit(animator, stateInfo, layerIndex);
	}

	// This is only useful when the Animator Controller is also a State Machine in another Controller
	public override void OnStateMachineEnter(Animator animator, int stateMachinePathHash)
	{
		isInSubStateMachine = true;

		base.OnStateMachineEnter(animator, stateMachinePathHash);
	}

	public override void OnStateMachineExit(Animator animator, int stateMachinePathHash)
	{
		isInSubStateMachine = false;

		// Sends the exit with the last inner state's info, since OnStateMachineExit supplies no
		// AnimatorStateInfo.
		if (isSubStateMachine && emitter != null && hasEntered)
		{
			emitter.OnAnimationStateExit(animator, subStateMachineStateInfo, subStateMachineLayerIndex, stateType);
			hasEntered = false;
		}

		base.OnStateMachineExit(animator, stateMachinePathHash);
	}
	#endregion
}
