/*
 * Logs, at error level, each entry to and exit from the animator state it is attached to, tagged
 * with stateName.
 */
using UnityEngine;

public class TestAnimationStateBehaviour : StateMachineBehaviour {

	public string stateName;

	public override void OnStateEnter (Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		base.OnStateEnter (animator, stateInfo, layerIndex);

		Debug.LogError ("Entering state: " + stateName);
	}

	public override void OnStateExit (Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		base.OnStateExit (animator, stateInfo, layerIndex);

		Debug.LogError ("Leaving state: " + stateName);
	}
}
