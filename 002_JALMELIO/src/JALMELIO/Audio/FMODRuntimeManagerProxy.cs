/*
 * Wraps FMOD RuntimeManager calls so that each one first checks FMOD initialization and triggers
 * it if needed. When FMOD is unavailable, a wrapped call returns null or does nothing. A failure
 * to initialize is remembered in a static flag, so later calls skip the attempt. The flag is
 * cleared when the application resumes from pause, which allows a fresh attempt. The MonoBehaviour
 * part only keeps a single instance alive across scene loads to receive that pause callback.
 */
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using JALMELIO.Utility;
using System;
using System.Collections.Generic;

namespace JALMELIO.Audio
{
    public class FMODRuntimeManagerProxy : UnregisteredSingletonBehaviour<FMODRuntimeManagerProxy>
    {
        /// <summary>
        /// Records whether we've permanently failed to initialize FMOD.
        /// </summary>
        private static bool isInitializationFailed = false;

        void Awake()
        {
            // A second copy destroys only this component and leaves its GameObject in place; the
            // first copy survives scene loads.
            if (_instance != null)
            {
                UnityEngine.Object.Destroy(this);
            }
            else
            {
                _instance = this;
                UnityEngine.Object.DontDestroyOnLoad(gameObject);
            }
        }

        void OnApplicationPause(bool paused)
        {
            // Only resuming clears the flag, so initialization is tried again after the app comes
            // back; pausing changes nothing.
            if (!paused)
            {
                isInitializationFailed = false;
            }
        }

        private static bool IsInitialized()
        {
            // The results come in order: after a recorded failure it returns false, when FMOD is
            // already initialized it returns true, and otherwise it makes one attempt now.
            if (!isInitializationFailed && !RuntimeManager.IsInitialized)
            {
                try
                {
                    // This getter triggers a call to RuntimeManager.Initialize()
                    var studioSystem = RuntimeManager.StudioSystem;
                    // A null system is logged but does not set the failure flag, so the next call
                    // tries again.
                    if (studioSystem == null)
                    {
                        Logging.LogError("FMODRuntimeProxyManager: Studio System returned null");
                        SharedAnalyticsManager.LogError("FMODProxyNoStudio");
                    }
                    return studioSystem != null;
                }
                catch (SystemNotInitializedException sne)
                {
                    Logging.LogException(sne, "FMODRuntimeProxyManager: FMOD could not be initialized: {0}", sne.InnerException != null ? sne.InnerException.ToString() : "no inner exception");
                    // Either exception records the failure until the next resume, so no call makes
                    // another attempt in the meantime.
                    isInitializationFailed = true;
                    SharedAnalyticsManager.LogError("FMODProxyInitialization", new Dictionary<string, object> { { "exception", sne.InnerException != null ? sne.InnerException.ToString() : "null" } });
                    return false;
                }
                catch (Exception e)
                {
                    Logging.LogException(e, "FMODRuntimeProxyManager: Could not get FMOD exception: {0}", e.ToString());
                    isInitializationFailed = true;
                    SharedAnalyticsManager.LogError("FMODProxyInitializationOther", new Dictionary<string, object> { { "exception", e.ToString() } });
                    return false;
                }
            }
            return !isInitializationFailed;
        }

        public static EventInstance CreateInstance(string path)
        {
            if (!IsInitialized())
            {
                // Callers get null here while FMOD is unavailable and must check for it.
                return null;
            }

            return RuntimeManager.CreateInstance(path);
        }

        public static EventDescription GetEventDescription(string path)
        {
            if (!IsInitialized())
            {
                return null;
            }

            return RuntimeManager.GetEventDescription(path);
        }
        public static void SetListenerLocation(int listenerIndex, GameObject gameObject, Rigidbody rigidBody = null)
        {
            if (!IsInitialized())
            {
                // Returns without telling the caller that nothing was sent.
                return;
            }

            RuntimeManager.SetListenerLocation(listenerIndex, gameObject, rigidBody);
        }
        public static void SetListenerLocation(int listenerIndex, GameObject gameObject, Rigidbody2D rigidBody2D)
        {
            if (!IsInitialized())
            {
                return;
            }

            RuntimeManager.SetListenerLocation(listenerIndex, gameObject, rigidBody2D);
        }
        public static void SetListenerLocation(int listenerIndex, Transform transform)
        {
            if (!IsInitialized())
            {
                return;
            }

            RuntimeManager.SetListenerLocation(listenerIndex, transform);
        }
        public static Bus GetBus(string path)
        {
            if (!IsInitialized())
            {
                return null;
            }

            return RuntimeManager.GetBus(path);
        }
    }
}
