/*
 * An Animator state behaviour that plays configured events on the animated object's
 * BaseAudioEmitter when the state is entered, and stops other events when it is exited. The
 * emitter is looked up on the first enter and cached, so an exit before any enter that found one
 * does nothing. Events go through the emitter's public PlayEvent, SetParameter and StopEvent, so
 * they share its one-instance-per-name dictionary with every other caller.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALMELIO.Audio
{
    // BaseAudioStateBehavior
    // This script can be attached to an Animator controller state to allow for Audio events to be triggered
    // according to Enter and Exit of the state.
    // You can determine which audio event should be stared or stopped using a state enter or exit event.

    // This script will conflict with other script that rely on state enter or exit events without checking the
    // state hash code.

    public class BaseAudioStateBehaviour : StateMachineBehaviour
    {
        [System.Serializable]
        public class ParameterConfig
        {
            public string parameterName;
            public float parameterValue;
        }

        [System.Serializable]
        public class StateEnterStartAudioEvent
        {
            public string eventName;
            public List<ParameterConfig> parameters;
        }

        /// <summary>
        /// On enter each event is played without initial parameters, and its listed parameters are
        /// then set on the instance that is already running, so the values arrive just after Start
        /// rather than before it.
        /// </summary>
        public StateEnterStartAudioEvent[] stateEnterStartAudioEvents;

        [System.Serializable]
        public class StateExitStopAudioEvent
        {
            public string eventName;
        }

        /// <summary>
        /// Each event is stopped through StopEvent(name), which also releases the instance and
        /// removes it from the emitter.
        /// </summary>
        public StateExitStopAudioEvent[] stateExitStopAudioEvents;

        private BaseAudioEmitter emitter;

        // When animation state machine enters this state
        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // Look for the audio emitter
            if (emitter == null)
            {
                // GetComponent also finds subclasses such as BaseParticleSystemAudioEmitter, and
                // the lookup repeats on each enter until one is found.
                emitter = animator.gameObject.GetComponent<BaseAudioEmitter>();
            }

            if (emitter != null)
            {
                // Start the audio events requested
                for (int i = 0; i < stateEnterStartAudioEvents.Length; ++i)
                {
                    StateEnterStartAudioEvent stateEnterStartAudioEvent = stateEnterStartAudioEvents[i];
                    // Replaying an event that is already live on the emitter resets its recorded
                    // parameters before the values below are set.
                    emitter.PlayEvent(stateEnterStartAudioEvent.eventName);
                    foreach (var parameter in stateEnterStartAudioEvent.parameters)
                        emitter.SetParameter(stateEnterStartAudioEvent.eventName, parameter.parameterName, parameter.parameterValue);
                }
            }
        }

        // When animation state machine exits this state
        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // Uses the emitter cached by OnStateEnter, with no lookup of its own.
            if (emitter != null)
            {
                // Stop the audio events requested
                for (int i = 0; i < stateExitStopAudioEvents.Length; ++i)
                {
                    StateExitStopAudioEvent stateExitStopAudioEvent = stateExitStopAudioEvents[i];
                    emitter.StopEvent(stateExitStopAudioEvent.eventName);
                }
            }
        }
    }
}
