/*
 * Defines the engine-neutral audio event handle that BaseAudioEmitter stores per event name. It
 * covers start, stop, placement, parameters, volume, cues, playback state and release.
 * FMODAudioEventInstance implements it by forwarding each call to an FMOD Studio event instance.
 */
using UnityEngine;

namespace JALMELIO.Audio
{
    public abstract class BaseAudioEventInstance
    {
        /// <summary>
        /// The event name the instance was created for, fixed for its lifetime.
        /// </summary>
        public readonly string name;

        public BaseAudioEventInstance(string name)
        {
            this.name = name;
        }

        public abstract void Start();

        /// <summary>
        /// FMODAudioEventInstance casts this enum directly to FMOD's STOP_MODE, so the members must
        /// stay in the order ALLOW_FADEOUT, then IMMEDIATE.
        /// </summary>
        public enum StopMode
        {
            ALLOW_FADEOUT,
            IMMEDIATE
        }
        public abstract void Stop(StopMode stopMode);

        public abstract void SetLocation(GameObject go);

        public abstract void SetLocation(GameObject go, Vector3 offset);

        public abstract void SetParameter(string parameterName, float parameterValue);

        public abstract void SetVolume(float volume);

        public abstract void TriggerCue();

        /// <summary>
        /// BaseAudioEmitter calls this right after Stop and then drops the instance from its
        /// dictionary without using it again.
        /// </summary>
        public abstract void Release();

        /// <summary>
        /// FMODAudioEventInstance casts FMOD's PLAYBACK_STATE directly to this type, so these five
        /// members must keep FMOD's order.
        /// </summary>
        public enum PlaybackState
        {
            /** Currently playing.
            @retval true Event instance is playing.
            @retval false There are no active event instances. */
            PLAYING,
            /** No longer playing as timeline cursor has reached the end of the timeline and is sustaining.
            @retval true Event instance timeline cursor has reached the end of the timeline and is sustaining, there may be active sounds.
            @retval false There are no active event instances, or they have not yet reached the end of the timeline. */
            SUSTAINING,
            /** No longer playing.
            @retval true Event instance is stopped, there are no active event instances.
            @retval false Event instance is not stopped, one or more instances are active. */
            STOPPED,
            /** Preparing for playback.
            @retval true Event instance is preparing for playback.  Some Timeline events will silently fail when starting because they require sample data to be loaded and all loading is disabled.
            @retval false Event instance is ready for playback.  Some Timeline events will silently fail when starting because they require sample data to be loaded and all loading is disabled.  */
            STARTING,
            /** Stopping with AllowFadeout true. */
            STOPPING
        };
        public abstract PlaybackState GetPlaybackState();

        public abstract bool IsOneShot();

        /// <summary>
        /// BaseAudioEmitter calls this before replaying an existing instance, so earlier parameter
        /// values do not leak into the new play.
        /// </summary>
        public abstract void ResetParameters();
    }
}
