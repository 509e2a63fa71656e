/*
 * Forwards play, stop, parameter and cue requests, each taking one string, to an IAudioEmitter
 * component on a linked GameObject. The emitter is looked up once in Awake, so emitterGameObject
 * must be assigned before this object wakes, and every forwarding method relies on that lookup
 * having found a component.
 */
using JALMELIO.Utility;
using UnityEngine;

namespace JALMELIO.Audio
{
    public class AudioEmitterProxy : MonoBehaviour
    {
        public GameObject emitterGameObject;
        /// <summary>
        /// Resolved in Awake from emitterGameObject and reused by every forwarding call.
        /// </summary>
        IAudioEmitter emitter;

        void Awake()
        {
            if (emitterGameObject == null)
            {
               Logging.LogError("No game object was linked in AudioEmitterProxy: " + gameObject.name);
            }

            emitter = emitterGameObject.GetComponent<IAudioEmitter>();

            if (emitter == null)
            {
                Logging.LogError("IAudioEmitter not found on object: " + emitterGameObject.name);
            }
        }

        public void PlayEvent(string eventName)
        {
            emitter.PlayEvent(eventName);
        }

        public void StopEvent(string eventName)
        {
            emitter.StopEvent(eventName);
        }

        /// <summary>
        /// The single string is handed to the emitter unchanged; any splitting of it into parts
        /// happens there.
        /// </summary>
        public void SetParameter(string eventNameCommaParameterNameCommaParameterValue)
        {
            emitter.SetParameter(eventNameCommaParameterNameCommaParameterValue);
        }

        public void TriggerCue(string eventName)
        {
            emitter.TriggerCue(eventName);
        }
    }
}
