// Stand-in for FMOD's Unity integration (FMODUnity): the runtime manager, its exceptions and the 3D helpers.
using System;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public class EventNotFoundException : Exception
    {
        public EventNotFoundException(string path)
            : base("FMOD Studio event not found '" + path + "'")
        {
        }
    }

    public class BusNotFoundException : Exception
    {
        public BusNotFoundException(string path)
            : base("FMOD Studio bus not found '" + path + "'")
        {
        }
    }

    public class SystemNotInitializedException : Exception
    {
    }

    public static class RuntimeManager
    {
        private const int MaxListeners = 8;

        private static FMOD.Studio.System studioSystem;

        public static bool[] HasListener = new bool[MaxListeners];

        private static readonly ATTRIBUTES_3D[] listenerAttributes = new ATTRIBUTES_3D[MaxListeners];

        public static bool IsInitialized
        {
            get { return studioSystem != null; }
        }

        /// <summary>The Studio system, started on first use.</summary>
        public static FMOD.Studio.System StudioSystem
        {
            get
            {
                if (studioSystem == null)
                {
                    studioSystem = new FMOD.Studio.System();
                }
                return studioSystem;
            }
        }

        public static EventInstance CreateInstance(string path)
        {
            return GetEventDescription(path).CreateInstance();
        }

        /// <summary>Events are named by Studio paths, "event:/..." (or "snapshot:/..."); anything else is not found.</summary>
        public static EventDescription GetEventDescription(string path)
        {
            // Any path that starts with "event:/" or "snapshot:/" is found here and gets a new
            // description, unlike FMODUnity, which throws EventNotFoundException for an event that
            // is not in a loaded bank.
            if (string.IsNullOrEmpty(path) || !(path.StartsWith("event:/", StringComparison.Ordinal) || path.StartsWith("snapshot:/", StringComparison.Ordinal)))
            {
                throw new EventNotFoundException(path);
            }
            return StudioSystem.GetEvent(path);
        }

        public static Bus GetBus(string path)
        {
            // Any path that starts with "bus:/" is found here, unlike FMODUnity, which throws
            // BusNotFoundException for a bus that is not in a loaded bank.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("bus:/", StringComparison.Ordinal))
            {
                throw new BusNotFoundException(path);
            }
            return StudioSystem.GetBus(path);
        }

        public static void SetListenerLocation(int listenerIndex, GameObject gameObject, Rigidbody rigidBody = null)
        {
            // The rigidbody is ignored, so the listener gets no velocity, unlike FMODUnity, which
            // takes the velocity from it; the attributes are only stored in this array and reach
            // no Studio system.
            listenerAttributes[listenerIndex] = RuntimeUtils.To3DAttributes(gameObject);
        }

        public static void SetListenerLocation(int listenerIndex, GameObject gameObject, Rigidbody2D rigidBody2D)
        {
            listenerAttributes[listenerIndex] = RuntimeUtils.To3DAttributes(gameObject);
        }

        public static void SetListenerLocation(int listenerIndex, Transform transform)
        {
            listenerAttributes[listenerIndex] = RuntimeUtils.To3DAttributes(transform.gameObject);
        }
    }

    public static class RuntimeUtils
    {
        /// <summary>
        /// On a device this loads FMOD's native libraries in the order they depend on each other; this
        /// stand-in has no native libraries, so there is nothing to load.
        /// </summary>
        public static void EnforceLibraryOrder()
        {
        }

        public static ATTRIBUTES_3D To3DAttributes(GameObject go)
        {
            Transform transform = go.transform;
            ATTRIBUTES_3D attributes = new ATTRIBUTES_3D();
            attributes.position = ToFMODVector(transform.position);
            attributes.forward = ToFMODVector(transform.rotation * Vector3.forward);
            attributes.up = ToFMODVector(transform.rotation * Vector3.up);
            return attributes;
        }

        private static VECTOR ToFMODVector(Vector3 vector)
        {
            return new VECTOR { x = vector.x, y = vector.y, z = vector.z };
        }
    }
}
