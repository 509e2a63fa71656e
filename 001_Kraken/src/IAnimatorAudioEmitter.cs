/*
 * Callbacks for animator state enter and exit, each tagged with an enum that names the state.
 */
using UnityEngine;

/// <summary>
/// The struct and IConvertible constraint admits enums such as CityDragonAnimatorStateType.
/// </summary>
public interface IAnimatorAudioEmitter<TStateTypeEnum> where TStateTypeEnum : struct, System.IConvertible
{
    void OnAnimationStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex, TStateTypeEnum stateType);
    void OnAnimationStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex, TStateTypeEnum stateType);
}
