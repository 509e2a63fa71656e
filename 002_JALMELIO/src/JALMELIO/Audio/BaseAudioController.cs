/*
 * Maps game-side event names to FMOD event paths, and plays, stops, cues and adjusts the FMOD
 * instances it holds for looping events. On Awake the first controller loads that name-to-path
 * map, preferring a JSON asset from the asset store when a bundle map name is given and the store
 * is done, and otherwise reading a JSON file under streaming assets. Looping instances are kept in
 * a dictionary keyed by event name so that later stop, cue, parameter and volume calls can reach
 * them, while one-shots are released right after starting. Each lookup and playback method returns
 * early while the static isAppActive flag is false, and all held instances are stopped and
 * released on quit and on destroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using JALMELIO.Utility;

namespace JALMELIO.Audio
{
    /// <summary>
    /// Base class for the audio controller, handles loading of events map
    /// </summary>
    public class BaseAudioController : SingletonBehaviour<BaseAudioController>
    {
        /// <summary>
        /// Filled in OnAwake and used as the prefix of every log message, so it is null until
        /// OnAwake has run.
        /// </summary>
        protected string logPrefix;

        /// <summary>
        /// Event name to FMOD event path. LoadEventMap replaces the whole dictionary, and an empty
        /// path marks an event that PlayEvent silently skips.
        /// </summary>
        protected Dictionary<string, string> hooks = new Dictionary<string, string>();
        /// <summary>
        /// Only looping instances live here. Entries leave on StopEvent, on a CueEvent without
        /// holdEvent, or when a one-shot play of the same name replaces them.
        /// </summary>
        protected Dictionary<string, FMOD.Studio.EventInstance> events = new Dictionary<string, FMOD.Studio.EventInstance>();

        /// <summary>
        /// Subclasses may override this to read a different file name from the streaming assets
        /// folder.
        /// </summary>
        protected virtual string STREAMING_ASSETS_EVENT_MAP_NAME => "FMOD_hook_list.json";

        /// <summary>
        /// The null default skips the asset bundle route entirely, so only a subclass that returns
        /// a name enables it.
        /// </summary>
        protected virtual string ASSET_BUNDLE_EVENT_MAP_NAME => null;

        /// <summary>
        /// Static, so it is shared by every controller. It is raised at the end of OnAwake and
        /// lowered while the application is paused.
        /// </summary>
        public static bool isAppActive { get; protected set; }

        private void Awake()
        {
            OnAwake();
        }

        /// <summary>
        /// A second controller finds an existing _instance and returns before loading anything,
        /// which leaves the first one in place. The map is loaded before Instance is set and before
        /// isAppActive is raised.
        /// </summary>
        protected void OnAwake()
        {
            if (_instance != null && _instance != this)
                return;
            
            logPrefix = Logging.GetLogPrefix(this);

            LoadEventMap();
            
            Instance = this;

            isAppActive = true;
        }

        /// <summary>
        /// Pausing sets the flag false and resuming sets it true, which blocks playback calls in
        /// between.
        /// </summary>
        void OnApplicationPause(bool isPaused)
        {
            isAppActive = !isPaused;
        }

        void OnApplicationQuit()
        {
            StopAllEvents();
        }

        protected override void OnDestroy()
        {
            StopAllEvents();

            base.OnDestroy();
        }

        /// <summary>
        /// Held looping instances are cut off with IMMEDIATE rather than faded out, then released.
        /// </summary>
        private void StopAllEvents()
        {
            foreach (FMOD.Studio.EventInstance evt in events.Values)
            {
                if (evt != null)
                {
                    evt.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                    evt.release();
                }
            }
        }

        /// <summary>
        /// The default lists no banks. Subclasses may return their own bank names.
        /// </summary>
        protected virtual string[] GetBankNames()
        {
            return new string[] {};
        }

        /// <summary>
        /// Tries the asset bundle map first, then the streaming assets file. A failure on either
        /// route is logged, and the controller keeps running with whatever hooks then holds.
        /// </summary>
        public virtual void LoadEventMap()
        {
            /* load the streaming asset file containing all of the FMOD events we provide,
             * we'll link functions in the game to these events sometime later */
            bool loaded = false;

            //attempt to load event map from asset bundle
            if (ASSET_BUNDLE_EVENT_MAP_NAME != null && BaseAssetStore.Instance != null && BaseAssetStore.Instance.done)
            {
                JsonTextAsset jsonAsset = BaseAssetStore.Instance.GetAsset<JsonTextAsset>( this, ASSET_BUNDLE_EVENT_MAP_NAME );

                if (jsonAsset != null)
                {
                    hooks = jsonAsset.Deserialize<Dictionary<string, string>>();

                    loaded = true;

                    BaseAssetStore.Instance.ClearQueriedAssets( this );

                    Logging.Log("{0}: Loaded audio event map from asset bundle with {1} events", this.logPrefix, this.hooks.Count);
                }
            }

            //if could not load from asset bundles, then try loading from streaming assets
            if (!loaded)
            {
                // For example, the default name yields streamingAssetsPath followed by
                // "/FMOD_hook_list.json".
                var path = Application.streamingAssetsPath + "/" + STREAMING_ASSETS_EVENT_MAP_NAME;

                try
                {
                    // If this call throws an IOException or JsonReaderException, the assignment
                    // never happens, and hooks keeps its earlier value (the initial empty
                    // dictionary on first load). Other exception types propagate to the caller.
                    hooks = StreamingAssetsUtility.GetJsonStreamingAsset<Dictionary<string, string>>(path);

                    if (hooks != null)
                    {
                        loaded = true;
                    
                        Logging.Log("{0}: Loaded audio event map from streaming assets with {1} events", this.logPrefix, this.hooks.Count);
                    }
                    else
                    {
                        // A null result is replaced by an empty dictionary, so the later
                        // ContainsKey calls never dereference null.
                        hooks = new Dictionary<string, string>();
                    }
                }
                catch (IOException e)
                {
                    Logging.LogException(e, "Error loading {0} from streaming assets", STREAMING_ASSETS_EVENT_MAP_NAME);
                }
                catch (JsonReaderException e)
                {
                    Logging.LogException(e, "Error deserializing {0} from streaming assets", STREAMING_ASSETS_EVENT_MAP_NAME);
                }
            }

            //unable to load from anywhere
            if (!loaded)
            {
                // Only logged. Playback calls then warn that no hooks are loaded and return.
                Logging.LogError("{0}: No audio event map was able to be loaded", this.logPrefix);
            }
        }

        /// <summary>
        /// Returns null while inactive, for an unknown name, when the lookup throws (logged), or
        /// when no description comes back. Unlike PlayEvent, an unknown name is not logged here.
        /// </summary>
        public FMOD.Studio.EventDescription GetEventDescription(string name)
        {
            if(!isAppActive)
            {
                Logging.LogWarning("{0}: Attempting to get event description with name \"{1}\" while app is not active.  Returning null.", logPrefix, name);

                return null;
            }

            if (!hooks.ContainsKey(name))
            {
                return null;
            }

            var path = hooks[name];

            FMOD.Studio.EventDescription desc;

            try
            {
                desc = FMODRuntimeManagerProxy.GetEventDescription(path);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "{0}: Could not get event description \"{1}\" at {2}", logPrefix, name, path);

                return null;
            }

            if (desc == null)
            {
                return null;
            }

            return desc;
        }

        /// <summary>
        /// The instance is wrapped in FMODAudioEventInstance and is not added to events.
        /// StopAllEvents therefore never touches it, and stopping and releasing it is up to the
        /// caller.
        /// </summary>
        public BaseAudioEventInstance CreateInstance(string name)
        {
            if (!isAppActive)
            {
                Logging.LogWarning("{0}: Attempting to create event instance with name \"{1}\" while app is not active.  Returning null.", logPrefix, name);

                return null;
            }

            if (!hooks.ContainsKey(name))
            {
                return null;
            }

            var path = hooks[name];

            FMOD.Studio.EventInstance inst = null;

            try
            {
                inst = FMODRuntimeManagerProxy.CreateInstance(path);
            }
            catch (FMODUnity.EventNotFoundException)
            {
                // A missing FMOD event returns null without logging, while any other exception is
                // logged first.
                return null;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "{0}: Could not create event instance of \"{1}\" at {2}", logPrefix, name, path);

                return null;
            }

            if (inst == null)
            {
                return null;
            }

            return new FMODAudioEventInstance(name, inst);
        }

        /// <summary>
        /// Example: with looping true and an instance of that name already held, nothing new is
        /// created and initialParameters are ignored. With looping false, a held instance is
        /// stopped immediately, released and removed, then a fresh instance is started and released
        /// without being stored.
        /// </summary>
        public void PlayEvent(string name, bool looping = true, Dictionary<string, float> initialParameters = null)
        {
            if(!isAppActive)
            {
                Logging.LogWarning("{0}: Attempting to play event with name \"{1}\" while app is not active.  Returning.", logPrefix, name);

                return;
            }

            if (!hooks.ContainsKey(name))
            {
                // Separates "this name is unknown" from "no map was loaded at all", so the warning
                // points at the right cause.
                if(hooks.Count > 0)
				{
                    Logging.LogWarning($"{logPrefix}: Event with name \"{name}\" is not present in the list");
				}
                else
				{
                    Logging.LogWarning($"{logPrefix}: No events hooks have been loaded!");
                }

                return;
            }

            var path = hooks[name];

            if (string.IsNullOrEmpty(path))
            {
                //event is intentionally nil
                return;
            }

            FMOD.Studio.EventInstance inst = null;

            // If the name is not held, inst stays null and a new instance is created below.
            events.TryGetValue(name, out inst);

            //event is already playing and not set to loop - stop it and then play it again
            if (inst != null && !looping)
            {
                inst.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                inst.release();
                events.Remove(name);

                inst = null;
            }

            //create new instances of looping or oneshot event
            if (inst == null)
            {
                try
                {
                    // An EventNotFoundException ends the call silently, while other exceptions are
                    // logged before returning.
                    inst = FMODRuntimeManagerProxy.CreateInstance(path);
                }
                catch (FMODUnity.EventNotFoundException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, "{0}: Could not create event instance of \"{1}\" at {2}", logPrefix, name, path);

                    return;
                }

                if (inst != null)
                {
                    //optionally set initial event parameter values
                    if(initialParameters != null)
                    {
                        foreach(KeyValuePair<string,float> kvp in initialParameters)
                        {
                            // Parameters are applied before start(), so the event begins with
                            // these values.
                            inst.setParameterValue(kvp.Key, kvp.Value);
                        }
                    }

                    inst.start();

                    // A looping instance overwrites any entry of the same name. A one-shot is
                    // released at once, which lets FMOD free it after it finishes playing, so it
                    // never needs a later stop.
                    if (looping)
                    {
                        events[name] = inst;
                    }
                    else
                    {
                        inst.release();
                    }
                }
            }
        }

        /// <summary>
        /// Only held looping instances can be stopped here, and they fade out (ALLOWFADEOUT) rather
        /// than cutting off. A one-shot was never stored, so stopping one just logs a warning.
        /// </summary>
        public void StopEvent(string name)
        {
            if(!isAppActive)
            {
                Logging.LogWarning("{0}: Attempting to stop event with name \"{1}\" while app is not active.  Returning.", logPrefix, name);

                return;
            }

            FMOD.Studio.EventInstance evt = null;

            events.TryGetValue(name, out evt);

            if (evt != null)
            {
                evt.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                evt.release();

                events.Remove(name);
            }
            else
            {
                Logging.LogWarning("{0}: Cannot stop existing event \"{1}\"", logPrefix, name);
            }
        }

        /// <summary>
        /// Cues an event.  Can only cue an event if there's an EventModifier on it.
        /// </summary>
        public void CueEvent(string name, bool holdEvent = false)
        {
            if (!isAppActive)
            {
                Logging.LogWarning("{0}: Attempting to cue event with name \"{1}\" while app is not active.  Returning.", logPrefix, name);

                return;
            }

            FMOD.Studio.EventInstance evt = null;

            events.TryGetValue(name, out evt);

            // Unless holdEvent is true, the instance is released and removed right after the cue,
            // so later stop or parameter calls on that name will warn. With holdEvent it stays
            // reachable.
            if (evt != null)
            {
                evt.triggerCue();

                if(!holdEvent)
                {
                    evt.release();
                    events.Remove(name);
                }
            }
            else
            {
                Logging.LogWarning("{0}: Cannot cue existing event \"{1}\"", logPrefix, name);
            }
        }

        /// <summary>
        /// Works only on held looping instances. One-shots can only take parameter values through
        /// initialParameters at play time.
        /// </summary>
        public void SetParameter(string name, string parameterName, float parameterValue)
        {
            if (!isAppActive)
            {
                Logging.LogWarning("{0}: Attempting to set parameter on event with name \"{1}\" while app is not active.  Returning.", logPrefix, name);

                return;
            }

            FMOD.Studio.EventInstance evt = null;

            events.TryGetValue(name, out evt);

            if (evt != null)
            {
                evt.setParameterValue(parameterName, parameterValue);
            }
            else
            {
                Logging.LogWarning("{0}: Cannot set parameter for event \"{1}\" parameter \"{2}\" value \"{3}\"", logPrefix, name, parameterName, parameterValue);
            }
        }

        /// <summary>
        /// Because looping is false, this also stops and replaces a looping instance held under the
        /// same name.
        /// </summary>
        public void PlayOneshot(string name, Dictionary<string, float> initialParameters = null)
        {
            PlayEvent(name, false, initialParameters);
        }
        
        public void ChangeMasterVolume( float volume )
        {
            if(!isAppActive)
            {
                Logging.LogWarning("{0}: Attempting to change master volume while app is not active.  Returning.", logPrefix);

                return;
            }

            FMOD.Studio.Bus master;

            try
            {
                // "bus:/" is the FMOD Studio path of the master bus.
                master = FMODRuntimeManagerProxy.GetBus("bus:/");
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "{0}: Could not get master bus", logPrefix);

                return;
            }

            // The value is passed through as given, without clamping.
            master.setVolume( volume );
        }

        /// <summary>
        /// Affects only a held looping instance of that name. One-shots are not reachable here.
        /// </summary>
        public void SetVolume(string eventName, float volume)
        {
            if(!isAppActive)
            {
                Logging.LogWarning("{0}: Attempting to set event volume with name \"{1}\" while app is not active.  Returning.", logPrefix, eventName);

                return;
            }

            FMOD.Studio.EventInstance instance = null;

            events.TryGetValue(eventName, out instance);

            if (instance != null)
            {
                instance.setVolume(volume);
            }
            else
            {
                Logging.LogWarning("{0}: Cannot set volume for event \"{1}\" to {2}", logPrefix, eventName, volume);
            }
        }
    }
}
