/*
 * Extends BaseAudioEmitter so that the play, pause, stop and emit events of a particle system
 * wrapper run configured audio actions through PerformAction. Handlers are attached on enable and
 * detached on disable, after the base class has stopped every instance. Play actions can be
 * delayed by a coroutine. While the system plays, LateUpdate turns its time into a 0 to 1 loop
 * progress and fires each loop action whose percentage was crossed since the previous frame,
 * including across a wrap back to the start.
 */
using UnityEngine;

namespace JALMELIO.Audio
{
    // BaseParticleSystemAudioEmitter.cs

    // This script is expected to be attached to a ParticleSystemWrapper object.
    // It acts as a daughter class of BaseAudioEmitter, which has custom information for handling audio with a Particle System.

    [RequireComponent(typeof(ParticleSystemWrapper))]
    public class BaseParticleSystemAudioEmitter : BaseAudioEmitter
    {
        [System.Serializable]
        public class DelayAudioActionConfig : AudioActionConfig
        {
            /// <summary>
            /// Zero or a negative value runs the action at once in the play handler; a positive
            /// delay is counted with WaitForSeconds in scaled game time.
            /// </summary>
            [Tooltip("In seconds")]
            public float delay;
        }

        [System.Serializable]
        public class AnimationPercentageAudioActionConfig : AudioActionConfig
        {
            /// <summary>
            /// The point in one cycle, as a fraction of the duration, at which LateUpdate fires the
            /// action.
            /// </summary>
            [Range(0f,1f)]
            public float animationPercentage;
        }

        private ParticleSystemWrapper wrapper;

        [Header("Particle System Audio Events")]
        public DelayAudioActionConfig[] playActions;
        public AnimationPercentageAudioActionConfig[] playLoopActions;
        public AudioActionConfig[] pauseActions;
        public AudioActionConfig[] stopActions;
        public AudioActionConfig[] emitActions;
        /// <summary>
        /// Computed once in Awake, so loop actions added later are ignored.
        /// </summary>
        private bool hasLoopActions;

        private bool isPlaying;
        /// <summary>
        /// The progress reached on the previous LateUpdate. It is zero after Played, so the next
        /// frame fires every action at or below the current progress.
        /// </summary>
        private float lastLoopProgress;

        private void Awake()
        {
            // Awake runs before OnEnable, so the wrapper is set before the handlers are attached
            // to it.
            wrapper = GetComponent<ParticleSystemWrapper>();
            hasLoopActions = playLoopActions.Length > 0;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            wrapper.Played += ParticleSystemPlayedHandler;
            wrapper.Paused += ParticleSystemPausedHandler;
            wrapper.Stopped += ParticleSystemStoppedHandler;
            wrapper.Emitted += ParticleSystemEmittedHandler;
        }

        protected override void OnDisable()
        {
            // Base OnDisable stops and releases all instances first; detaching the handlers
            // afterwards means no further actions run while disabled.
            base.OnDisable();
            wrapper.Played -= ParticleSystemPlayedHandler;
            wrapper.Paused -= ParticleSystemPausedHandler;
            wrapper.Stopped -= ParticleSystemStoppedHandler;
            wrapper.Emitted -= ParticleSystemEmittedHandler;
        }

        void LateUpdate()
        {
            if (isPlaying && hasLoopActions)
            {
                float currentTime = wrapper.particleSystem.time;
                // A non-looping system is tracked only until its time passes the duration.
                if (wrapper.particleSystem.loop || currentTime <= wrapper.particleSystem.duration)
                {
                    // Example: duration 2 and time 2.6 give 2.6 % 2 = 0.6, and 0.6 / 2 = 0.3.
                    float loopProgress = currentTime % wrapper.particleSystem.duration / wrapper.particleSystem.duration;
                    for (int i = 0; i < playLoopActions.Length; i++)
                    {
                        AnimationPercentageAudioActionConfig action = playLoopActions[i];
                        // A percentage counts as crossed in three cases. On the first frame after
                        // play, every action at or below the progress fires. On a forward step,
                        // actions in (last, current] fire. On a wrap, actions above last or at or
                        // below current fire, e.g. going from 0.9 to 0.1 fires 0.95 and 0.05 but
                        // not 0.5.
                        if ((lastLoopProgress == 0f && action.animationPercentage <= loopProgress)
                            || (loopProgress >= lastLoopProgress && action.animationPercentage > lastLoopProgress && action.animationPercentage <= loopProgress)
                            || (loopProgress < lastLoopProgress && (action.animationPercentage > lastLoopProgress || action.animationPercentage <= loopProgress)))
                        {
                            PerformAction(action);
                        }
                    }
                    lastLoopProgress = loopProgress;
                }
            }
        }
        
        System.Collections.IEnumerator WaitForSecondsThenPerformAction(float seconds, AudioActionConfig action)
        {
            yield return new WaitForSeconds(seconds); 
            PerformAction(action);
        }

        void ParticleSystemPlayedHandler(object sender, ParticleSystemWrapper.PlayedEventArgs args)
        {
            for (int i = 0; i < playActions.Length; i++)
            {
                DelayAudioActionConfig action = playActions[i];
                if (action.delay > 0f)
                {
                    // Each delayed action gets its own coroutine, so it runs after every undelayed
                    // action from the same play.
                    StartCoroutine(WaitForSecondsThenPerformAction(action.delay, action));
                }
                else
                {
                    PerformAction(action);
                }
            }
            // Loop tracking starts only after the play actions have been run.
            isPlaying = true;
            lastLoopProgress = 0f;
        }
        void ParticleSystemPausedHandler(object sender, ParticleSystemWrapper.PausedEventArgs args)
        {
            for (int i = 0; i < pauseActions.Length; i++)
            {
                AudioActionConfig action = pauseActions[i];
                PerformAction(action);
            }
            // Pausing or stopping halts loop tracking, and the next Played resets progress to
            // zero.
            isPlaying = false;
        }
        void ParticleSystemStoppedHandler(object sender, ParticleSystemWrapper.StoppedEventArgs args)
        {
            for (int i = 0; i < stopActions.Length; i++)
            {
                AudioActionConfig action = stopActions[i];
                PerformAction(action);
            }
            isPlaying = false;
        }
        void ParticleSystemEmittedHandler(object sender, ParticleSystemWrapper.EmittedEventArgs args)
        {
            // Runs on every emit event the wrapper raises.
            for (int i = 0; i < emitActions.Length; i++)
            {
                AudioActionConfig action = emitActions[i];
                PerformAction(action);
            }
        }
    }
}
