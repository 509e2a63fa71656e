/*
 * Implements BaseAudioEventInstance over an FMOD Studio EventInstance, forwarding each call to the
 * matching FMOD method and converting enums by direct casts. It also remembers every parameter
 * name ever set, so ResetParameters can return those parameters to 0 before the emitter replays
 * the event.
 */
using FMOD.Studio;
using FMODUnity;
using System.Collections.Generic;
using UnityEngine;

namespace JALMELIO.Audio
{
    public class FMODAudioEventInstance : BaseAudioEventInstance
    {
        protected EventInstance instance;

        /// <summary>
        /// Grows with each new name passed to SetParameter and is never cleared, so ResetParameters
        /// covers all names used over the instance's life.
        /// </summary>
        protected HashSet<string> parametersSet = new HashSet<string>();

        public FMODAudioEventInstance(string name, EventInstance instance): base(name)
        {
            this.instance = instance;
        }

        public override void Start()
        {
            instance.start();
        }

        public override void Stop(StopMode stopMode = StopMode.ALLOW_FADEOUT)
        {
            // Works only while StopMode keeps the same member order as FMOD's STOP_MODE.
            instance.stop((FMOD.Studio.STOP_MODE)stopMode);
        }

        public override void SetLocation(GameObject go)
        {
            SetLocation(go, Vector3.zero);
        }

        public override void SetLocation(GameObject go, Vector3 offset)
        {
            // Position and orientation come from the GameObject, and the offset is added to the
            // world position without rotation; e.g. an object at (1,0,0) with offset (0,2,0) is
            // heard at (1,2,0).
            var attributes = RuntimeUtils.To3DAttributes(go);
            if (offset != Vector3.zero)
            {
                attributes.position.x += offset.x;
                attributes.position.y += offset.y;
                attributes.position.z += offset.z;
            }
            instance.set3DAttributes(attributes);
        }

        public override void SetParameter(string parameterName, float parameterValue)
        {
            instance.setParameterValue(parameterName, parameterValue);
            parametersSet.Add(parameterName);
        }

        public override void SetVolume(float volume)
        {
            instance.setVolume(volume);
        }

        public override void TriggerCue()
        {
            instance.triggerCue();
        }

        public override void Release()
        {
            instance.release();
        }

        public override PlaybackState GetPlaybackState()
        {
            PLAYBACK_STATE playbackState;
            instance.getPlaybackState(out playbackState);
            // A direct cast, which relies on PlaybackState keeping FMOD's PLAYBACK_STATE order.
            return (PlaybackState)playbackState;
        }

        public override bool IsOneShot()
        {
            EventDescription eventDescription;
            instance.getDescription(out eventDescription);
            bool result;
            eventDescription.isOneshot(out result);
            return result;
        }

        public override void ResetParameters()
        {
            foreach (var parameterName in parametersSet)
            {
                // Sets 0, not the parameter's default from FMOD Studio, so a parameter whose
                // default is nonzero starts from 0 on replay unless a new value is supplied.
                instance.setParameterValue(parameterName, 0);
            }
        }
    }
}
