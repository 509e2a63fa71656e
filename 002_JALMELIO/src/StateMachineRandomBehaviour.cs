/*
 * On entering an animator state, sets each listed float parameter to its curve evaluated at a
 * random value between 0 and 1. The default straight-line curve passes that value through
 * unchanged, so reshaping the curve changes the output range and distribution.
 */
using System;
using UnityEngine;

public class StateMachineRandomBehaviour : StateMachineBehaviour
{
	[Serializable]
	public class RandomRange
	{
		public string parameterName;
		public AnimationCurve valueCurve = AnimationCurve.Linear( 0.0f, 0.0f, 1.0f, 1.0f );
	}

	public RandomRange[] randomParameters;

	public override void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		for( int param = 0; param < randomParameters.Length; param++ )
			animator.SetFloat( randomParameters[ param ].parameterName, randomParameters[ param ].valueCurve.Evaluate( UnityEngine.Random.value ) );
	}
}
