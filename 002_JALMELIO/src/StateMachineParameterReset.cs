/*
 * On entering an animator state, resets animator parameters to their controller defaults. It
 * resets all parameters when parameterNames is empty, and otherwise only the listed names.
 */
using System.Collections.Generic;
using UnityEngine;

public class StateMachineParameterReset : StateMachineBehaviour 
{
    [Tooltip("A set of specific parameters to reset")]
    public List<string> parameterNames;
    
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter( animator, stateInfo, layerIndex );

        for( int p = 0; p < animator.parameters.Length; p++ )
        {
            AnimatorControllerParameter parameter = animator.parameters[p];
            // An empty list disables the filter. The list itself must be non-null, since Count is
            // read on every state entry.
            if( parameterNames.Count > 0 && !parameterNames.Contains( parameter.name ) )
                continue;
            
            switch( parameter.type )
            {
                case AnimatorControllerParameterType.Bool:
                case AnimatorControllerParameterType.Trigger:
                    // Trigger parameters go through SetBool as well, taking their defaultBool.
                    animator.SetBool( parameter.name, parameter.defaultBool );
                    break;
                    
                case AnimatorControllerParameterType.Float:
                    animator.SetFloat( parameter.name, parameter.defaultFloat );
                    break;
                    
                case AnimatorControllerParameterType.Int:
                    animator.SetInteger( parameter.name, parameter.defaultInt );
                    break;
            }
        }
    }
}
