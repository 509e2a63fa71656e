/*
 * Plays, stops and moves audio event instances for one Unity object, keeping at most one live
 * instance per event name in a dictionary. The looping events set in the inspector start on the
 * first Update after each enable. Disabling stops and releases every instance and clears the
 * dictionary. While the object is not stationary, each frame in which its transform has moved
 * pushes the position plus the configured offset to all live instances. Other code drives it
 * through PlayEvent, StopEvent, SetParameter, TriggerCue, or PerformAction, which sends a
 * serialized action to one of those; new instances come from
 * BaseAudioController.Instance.CreateInstance.
 */
using JALMELIO.Extension;
using System.Collections.Generic;
using UnityEngine;

namespace JALMELIO.Audio
{
    // BaseAudioEmitter
    // This class represents any object that emits sound from within your environment.
    // Example: Match models, menu elements, and gameplay environment elements are BaseAudioEmitters.

    // This script handles the logic of when and how to call functions within the BaseAudioController.

    public class BaseAudioEmitter : MonoBehaviour, IAudioEmitter
    {
        /// <summary>
        /// The offset is added to the object's world position for every instance this emitter
        /// places, and it does not turn with the object's rotation.
        /// </summary>
        [Header("Emitter location offset")]
        public float offsetX;
        public float offsetY;
        public float offsetZ;
        /// <summary>
        /// A scratch vector refilled from the three offset fields whenever Update repositions
        /// instances, so one vector is reused for all of them.
        /// </summary>
        Vector3 offsetVector = Vector3.zero;

        /// <summary>
        /// Each entry is played once per enable through PlayEvent(AudioEventConfig); two entries
        /// with the same eventName share one instance, so the later entry resets and restarts it.
        /// </summary>
        [Header("Persistent events that are always playing")]
        [Tooltip("Looping audio events are persistent audio events that last the life of the object.")]
        public AudioEventConfig[] loopingAudioEvents;     // Sounds which are always playing.

        /// <summary>
        /// When set, Update never repositions instances, so their location stays the one given when
        /// PlayEvent started them.
        /// </summary>
        [Header("Optimization")]
        [Tooltip("Stationary objects won't update their sound's location after the initial play.")]
        public bool isStationary;

        [Header("Misc. configuration")]
        [Tooltip("Whether or not to allow events to fadeout when stopped.")]
        public bool allowFadeout = true;      // Whether or not to allow events to fadeout when stopped.

        [Header("Gizmo Configuration")]
        public Color gizmoMinRangeColor = new Color(0f, 1f, 0f, 0.75f);
        public Color gizmoMaxRangeColor = new Color(1f, 0.92f, .016f, .50f);
        [Range(0f, 10f)]
        public float gizmoWireRadius = 1f;


        /// <summary>
        /// Live instances keyed by event name. An entry is added in PlayEvent and removed only by
        /// StopEvent with release or by StopAllInstances.
        /// </summary>
        private Dictionary<string, BaseAudioEventInstance> instances = new Dictionary<string, BaseAudioEventInstance>();

        /// <summary>
        /// OnDisable sets this again, so the looping events restart after the object is re-enabled.
        /// </summary>
        private bool firstUpdate = true;
        /// <summary>
        /// The position seen on the previous Update; starting at zero means an object at the origin
        /// gets no push on its first frame, which the SetLocation inside PlayEvent already covers.
        /// </summary>
        private Vector3 lastLocation = Vector3.zero;

        [System.Serializable]
        public class AudioEventParameterConfig
        {
            [Tooltip("Name shown in editor just for convenience")]
            public string editorName;

            [Space]
            [Tooltip("Parameter name as specified in FMOD Studio")]
            public string parameterName;

            [Tooltip("Parameter value within the range setup in FMOD Studio")]
            public float parameterValue;
        }

        [System.Serializable]
        public class AudioEventConfig
        {
            [Tooltip("Name shown in editor just for convenience")]
            public string editorName;

            [Space]
            [Tooltip("Left side of JSON")]
            public string eventName;

            [Tooltip("Parameters to be set upon starting the audio")]
            public List<AudioEventParameterConfig> parameters;

            /// <summary>
            /// Builds a name-to-value map from the list; a repeated parameterName keeps the last
            /// value, e.g. [(Speed,1),(Speed,3)] gives {Speed:3}, and an empty list gives an empty
            /// map.
            /// </summary>
            public Dictionary<string, float> GetParametersDictionary()
            {
                Dictionary<string, float> parametersDictionary = new Dictionary<string, float>();
                for (int i = 0; i < parameters.Count; i++)
                {
                    AudioEventParameterConfig parameter = parameters[i];
                    parametersDictionary[parameter.parameterName] = parameter.parameterValue;
                }
                return parametersDictionary;
            }
        }

        /// <summary>
        /// Chooses which emitter method PerformAction calls; Unity stores enum fields as their
        /// numbers, so reordering members changes what saved configurations do.
        /// </summary>
        public enum AudioActionType
        {
            PLAY_EVENT,
            STOP_EVENT,
            SET_PARAMETERS,
            TRIGGER_CUE
        }

        [System.Serializable]
        public class AudioActionConfig
        {
            [Tooltip("Name shown in editor just for convenience")]
            public string editorName;

            [Space]
            [Tooltip("The action to perform")]
            public AudioActionType action;

            [Tooltip("Left side of JSON")]
            public string eventName;

            [Tooltip("Parameters to be set upon starting the audio")]
            public List<AudioEventParameterConfig> parameters;

            /// <summary>
            /// The same conversion as in AudioEventConfig, used when a PLAY_EVENT action starts its
            /// event.
            /// </summary>
            public Dictionary<string, float> GetParametersDictionary()
            {
                Dictionary<string, float> parametersDictionary = new Dictionary<string, float>();
                for (int i = 0; i < parameters.Count; i++)
                {
                    AudioEventParameterConfig parameter = parameters[i];
                    parametersDictionary[parameter.parameterName] = parameter.parameterValue;
                }
                return parametersDictionary;
            }
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
            // Runs before firstUpdate is reset, so instances stop with whatever fadeout setting is
            // in effect at disable time.
            StopAllInstances();
            firstUpdate = true;
        }

        protected virtual void Update()
        {
            // Wait until first update to start looping events to allow any other configuration
            // set up before calling start to run (e.g. disabling allowFadeout between instantiation
            // and the first Update can keep the looping event from playing the fadeout sample on
            // disable of the object)
            if (firstUpdate)
            {
                StartLoopingInstances();
                firstUpdate = false;
            }

            if (!isStationary)
            {
                Vector3 worldPosition = transform.position;

                // Instances are repositioned only when the object has moved since the last frame;
                // a change to the offset fields alone takes effect at the next movement or play,
                // and rotation alone never triggers a push.
                if (lastLocation != worldPosition)
                {
                    offsetVector.x = offsetX;
                    offsetVector.y = offsetY;
                    offsetVector.z = offsetZ;
                    foreach (BaseAudioEventInstance instance in instances.Values)
                    {
                        instance.SetLocation(this.gameObject, offsetVector);
                    }
                }
                lastLocation = worldPosition;
            }
        }
        private void StartLoopingInstances()
        {
            // Each looping entry goes through the same PlayEvent path as any other play, so an
            // entry whose event cannot be created is skipped silently.
            for (int i = 0; i < loopingAudioEvents.Length; ++i)
            {
                AudioEventConfig audioEventConfig = loopingAudioEvents[i];
                PlayEvent(audioEventConfig);
            }
        }

        private void StopAllInstances()
        {
            foreach (BaseAudioEventInstance instance in instances.Values)
            {
                // allowFadeout is read at the moment of the call to pick a fading or immediate
                // stop, and each instance is released right after stopping.
                instance.Stop(allowFadeout ? BaseAudioEventInstance.StopMode.ALLOW_FADEOUT : BaseAudioEventInstance.StopMode.IMMEDIATE);
                instance.Release();
            }
            // Clearing after the loop, not removing inside it, keeps the dictionary unchanged
            // while it is being enumerated.
            instances.Clear();
        }

        private void MuteAllInstances()
        {
            foreach (BaseAudioEventInstance instance in instances.Values)
            {
                instance.SetVolume(0f);
            }
        }

        private void UnmuteAllInstances()
        {
            foreach (BaseAudioEventInstance instance in instances.Values)
            {
                instance.SetVolume(1f);
            }
        }

        /// <summary>
        /// STOP_EVENT goes through StopEvent(name) and so also releases the instance.
        /// SET_PARAMETERS and TRIGGER_CUE reach only an event that is already live and are ignored
        /// otherwise.
        /// </summary>
        protected void PerformAction(AudioActionConfig action)
        {
            if (action.action == AudioActionType.PLAY_EVENT)
            {
                PlayEvent(action.eventName, action.GetParametersDictionary());
            }
            else if (action.action == AudioActionType.STOP_EVENT)
            {
                StopEvent(action.eventName);
            }
            else if (action.action == AudioActionType.SET_PARAMETERS)
            {
                // Parameters are applied one at a time on the live instance, so when a name is
                // repeated the later value wins.
                for (int i = 0; i < action.parameters.Count; i++)
                {
                    AudioEventParameterConfig parameter = action.parameters[i];
                    SetParameter(action.eventName, parameter.parameterName, parameter.parameterValue);
                }
            }
            else if (action.action == AudioActionType.TRIGGER_CUE)
            {
                TriggerCue(action.eventName);
            }
        }

        public void PlayEvent(string eventName)
        {
            // Plays with no initial parameters; an instance that already exists still has its
            // previously set parameters reset first.
            PlayEvent(eventName, null);
        }

        public void PlayEvent(AudioEventConfig eventConfig)
        {
            PlayEvent(eventConfig.eventName, eventConfig.GetParametersDictionary());
        }

        public void PlayEvent(AudioEventConfig eventConfig, Dictionary<string, float> additionalParameters)
        {
            Dictionary<string, float> initialParameters;
            // There are three cases. With no extra values, only the config's list is used. If the
            // config's list is empty, the caller's dictionary object is passed on as it is.
            // Otherwise a fresh map is built from the config and Merge is called on it with the
            // extra values.
            if (additionalParameters == null || additionalParameters.Count == 0)
            {
                initialParameters = eventConfig.GetParametersDictionary();
            }
            else if (eventConfig.parameters.Count == 0)
            {
                initialParameters = additionalParameters;
            }
            else
            {
                initialParameters = eventConfig.GetParametersDictionary();
                initialParameters.Merge(additionalParameters);
            }
            PlayEvent(eventConfig.eventName, initialParameters);
        }

        public void PlayEvent(string eventName, Dictionary<string, float> initialParameters)
        {
            // Get or create the instance
            BaseAudioEventInstance instance;
            // Replaying a name reuses its instance, and the parameters recorded on it are reset
            // before the new ones are applied, so values from an earlier play do not carry over.
            if (instances.TryGetValue(eventName, out instance))
            {
                instance.ResetParameters();
            }
            else
            {
                instance = BaseAudioController.Instance.CreateInstance(eventName);
                // A null result means the controller could not create the event; then nothing is
                // stored or played and the call returns without notice.
                if (instance == null)
                {
                    return;
                }
                instances.Add(eventName, instance);
            }

            // Set initial parameters
            if (initialParameters != null)
            {
                // Parameters and location are both applied before Start, so the event begins with
                // them already in place.
                foreach (var kvPair in initialParameters)
                {
                    instance.SetParameter(kvPair.Key, kvPair.Value);
                }
            }

            // Set the instance based on our ID
            instance.SetLocation(this.gameObject, new Vector3(offsetX, offsetY, offsetZ));

            // Start the Event Instance
            instance.Start();
        }

        public void StopEvent(string eventName)
        {
            // This overload always releases, so the name leaves the dictionary and a later
            // PlayEvent creates a new instance.
            StopEvent(eventName, true);
        }

        public void StopEvent(string eventName, bool release)
        {
            BaseAudioEventInstance instance;
            // An unknown name leaves instance null, and the call does nothing.
            instances.TryGetValue(eventName, out instance);
            if (instance != null)
            {
                // Stop the Event
                instance.Stop(allowFadeout ? BaseAudioEventInstance.StopMode.ALLOW_FADEOUT : BaseAudioEventInstance.StopMode.IMMEDIATE);
                // Without release the stopped instance stays in the dictionary, so SetParameter
                // and TriggerCue still reach it and a later PlayEvent restarts it instead of
                // creating another.
                if (release)
                {
                    // Release the instance so it doesn't hang around
                    instance.Release();
                    instances.Remove(eventName);
                }
            }
        }

        /// <summary>
        /// Parses one comma-separated string of event, parameter and value, e.g. "Door,Open,0.5"
        /// sets Open to 0.5 on the live Door event.
        /// </summary>
        public void SetParameter(string eventNameCommaParameterNameCommaParameterValue)
        {
            // Split the string
            string[] splitString = eventNameCommaParameterNameCommaParameterValue.Split(new char[] { ',' });
            // Convert the value string into a float
            float parameterValue;
            // A value that fails to parse becomes 0, and parsing follows the current culture's
            // number format.
            float.TryParse(splitString[2], out parameterValue);
            // Set the requested parameter/value pair on the requested event
            SetParameter(splitString[0], splitString[1], parameterValue);
        }

        /// <summary>
        /// This affects only an instance that is already live, and the emitter does not keep the
        /// value, so a later PlayEvent of the same name resets it.
        /// </summary>
        public void SetParameter(string eventName, string parameterName, float parameterValue)
        {
            BaseAudioEventInstance instance;
            instances.TryGetValue(eventName, out instance);
            if (instance != null)
            {
                // Update the parameter value
                instance.SetParameter(parameterName, parameterValue);
            }
        }

        /// <summary>
        /// Does nothing when the event has no live instance.
        /// </summary>
        public void TriggerCue(string eventName)
        {
            BaseAudioEventInstance instance;
            instances.TryGetValue(eventName, out instance);
            if (instance != null)
            {
                // Trigger the cue
                instance.TriggerCue();
            }
        }
    }
}
