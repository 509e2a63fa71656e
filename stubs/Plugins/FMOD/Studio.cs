// Stand-in for the FMOD Studio API (FMOD.Studio.*): event instances that keep their state and parameters and play no sound.
using System.Collections.Generic;

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }

    public enum PLAYBACK_STATE
    {
        PLAYING,
        SUSTAINING,
        STOPPED,
        STARTING,
        STOPPING
    }

    /// <summary>The Studio system: the events, descriptions and buses made so far.</summary>
    public class System
    {
        private readonly Dictionary<string, EventDescription> descriptions = new Dictionary<string, EventDescription>();
        private readonly Dictionary<string, Bus> buses = new Dictionary<string, Bus>();
        private readonly List<EventInstance> instances = new List<EventInstance>();

        internal EventDescription GetEvent(string path)
        {
            EventDescription description;
            if (!descriptions.TryGetValue(path, out description))
            {
                description = new EventDescription(this, path);
                descriptions[path] = description;
            }
            return description;
        }

        internal Bus GetBus(string path)
        {
            Bus bus;
            if (!buses.TryGetValue(path, out bus))
            {
                bus = new Bus(path);
                buses[path] = bus;
            }
            return bus;
        }

        internal void Add(EventInstance instance)
        {
            instances.Add(instance);
        }

        internal void Remove(EventInstance instance)
        {
            instances.Remove(instance);
        }
    }

    public class EventDescription
    {
        private readonly System system;

        internal EventDescription(System system, string path)
        {
            this.system = system;
            Path = path;
        }

        public string Path { get; private set; }

        /// <summary>
        /// An event is one-shot when nothing in it loops or sustains; with no sound banks here, no event
        /// has such content.
        /// </summary>
        public RESULT isOneshot(out bool oneshot)
        {
            oneshot = true;
            return RESULT.OK;
        }

        internal EventInstance CreateInstance()
        {
            EventInstance instance = new EventInstance(system, this);
            system.Add(instance);
            return instance;
        }
    }

    public class EventInstance
    {
        private readonly System system;
        private readonly EventDescription description;
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        private PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;
        private bool released;

        internal EventInstance(System system, EventDescription description)
        {
            this.system = system;
            this.description = description;
            Volume = 1;
        }

        public float Volume { get; private set; }

        public int CuesTriggered { get; private set; }

        public ATTRIBUTES_3D Attributes { get; private set; }

        public RESULT start()
        {
            if (released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state = PLAYBACK_STATE.PLAYING;
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            if (released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // The stop mode is ignored: the instance stops at once, even with ALLOWFADEOUT, where
            // FMOD Studio lets the event fade out through the STOPPING state.
            state = PLAYBACK_STATE.STOPPED;
            return RESULT.OK;
        }

        /// <summary>The instance goes once it has stopped; a playing one is stopped first.</summary>
        public RESULT release()
        {
            if (released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            released = true;
            // A playing instance is stopped at once here, unlike FMOD Studio, where a released
            // instance plays on and is destroyed only once it has stopped.
            state = PLAYBACK_STATE.STOPPED;
            system.Remove(this);
            return RESULT.OK;
        }

        public RESULT setParameterValue(string name, float value)
        {
            if (released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // Any parameter name is accepted and stored, unlike FMOD Studio, which returns an
            // error for a name the event does not define.
            parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            if (released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            Volume = volume;
            return RESULT.OK;
        }

        public RESULT triggerCue()
        {
            if (released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            CuesTriggered++;
            return RESULT.OK;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            if (released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            Attributes = attributes;
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE playbackState)
        {
            playbackState = state;
            return released ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT getDescription(out EventDescription eventDescription)
        {
            eventDescription = description;
            return released ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
    }

    public class Bus
    {
        internal Bus(string path)
        {
            Path = path;
            Volume = 1;
        }

        public string Path { get; private set; }

        public float Volume { get; private set; }

        public RESULT setVolume(float volume)
        {
            Volume = volume;
            return RESULT.OK;
        }
    }
}
