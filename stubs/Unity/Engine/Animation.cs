// Stand-in for the Unity engine: Animator, Animation, AnimationClip, AnimationCurve, Keyframe and the animation data types; the
// animator keeps its parameters and the state it was told to play (clips are missing art: a state lasts one second), and plays
// the placeholder clips its controller starts on a parameter, calling their events' methods on its object as the engine does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        internal string m_Name = string.Empty;

        public string name
        {
            get { return m_Name; }
        }

        public AnimatorControllerParameterType type { get; set; }

        public float defaultFloat { get; set; }

        public int defaultInt { get; set; }

        public bool defaultBool { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        internal readonly List<ClipState> m_Clips = new List<ClipState>();

        internal sealed class ClipState
        {
            public string Parameter;
            public object Value;
            public AnimationClip Clip;
        }

        /// <summary>Stand-in only (a controller's state machine is art, not here): the clip plays each time the trigger is set.</summary>
        public void AddClip(string trigger, AnimationClip clip)
        {
            Add(trigger, AnimatorControllerParameterType.Trigger, true, clip);
        }

        /// <summary>Stand-in only: the clip plays when the bool parameter turns to the value.</summary>
        public void AddClip(string parameter, bool value, AnimationClip clip)
        {
            Add(parameter, AnimatorControllerParameterType.Bool, value, clip);
        }

        private void Add(string parameter, AnimatorControllerParameterType type, object value, AnimationClip clip)
        {
            if (!m_Parameters.Exists(p => p.name == parameter))
            {
                m_Parameters.Add(new AnimatorControllerParameter { m_Name = parameter, type = type });
            }
            m_Clips.Add(new ClipState { Parameter = parameter, Value = value, Clip = clip });
        }
    }

    /// <summary>A clip: here a placeholder for the missing art, its length and its events.</summary>
    public sealed class AnimationClip : Object
    {
        private readonly List<AnimationEvent> m_Events = new List<AnimationEvent>();

        /// <summary>In seconds (a placeholder's is set; a clip's own comes from its curves).</summary>
        public float length { get; set; }

        public AnimationEvent[] events
        {
            get { return m_Events.ToArray(); }
            set
            {
                m_Events.Clear();
                foreach (AnimationEvent animationEvent in value ?? new AnimationEvent[0])
                {
                    AddEvent(animationEvent);
                }
            }
        }

        public void AddEvent(AnimationEvent evt)
        {
            int index = m_Events.FindLastIndex(e => e.time <= evt.time) + 1;
            m_Events.Insert(index, evt);
        }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal int m_Name;
        internal int m_Tag;
        internal float m_NormalizedTime;
        internal float m_Length;
        internal float m_Speed;

        public bool IsTag(string tag)
        {
            // Nothing in this stub sets m_Tag, so no state carries a tag; in Unity IsTag tests the
            // tag the controller gives the current state.
            return Animator.StringToHash(tag) == m_Tag;
        }

        public float normalizedTime
        {
            get { return m_NormalizedTime; }
        }

        public float speed
        {
            get { return m_Speed; }
        }
    }

    public class Animator : Behaviour
    {
        private const float StateLength = 1f;

        private readonly Dictionary<string, AnimatorControllerParameter> m_Parameters = new Dictionary<string, AnimatorControllerParameter>();
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        private readonly Dictionary<int, State> m_States = new Dictionary<int, State>();
        private float m_Speed = 1f;
        [NonSerialized] private AnimationClip m_Clip;
        [NonSerialized] private float m_ClipTime;
        [NonSerialized] private int m_ClipEventsFired;
        private static readonly List<Animator> s_Playing = new List<Animator>();

        private sealed class State
        {
            public string Name;
            public float EnteredAt;
            public float StartTime;
        }

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261u;
                foreach (char c in name ?? string.Empty)
                {
                    hash = (hash ^ c) * 16777619u;
                }
                return (int)hash;
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public float speed
        {
            get { return m_Speed; }
            set { m_Speed = value; }
        }

        /// <summary>The controller's parameters and those set on this animator.</summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                List<AnimatorControllerParameter> result = new List<AnimatorControllerParameter>();
                if (runtimeAnimatorController != null)
                {
                    result.AddRange(runtimeAnimatorController.m_Parameters);
                }
                foreach (AnimatorControllerParameter parameter in m_Parameters.Values)
                {
                    if (!result.Exists(p => p.name == parameter.name))
                    {
                        result.Add(parameter);
                    }
                }
                return result.ToArray();
            }
        }

        private void Set(string name, AnimatorControllerParameterType type, object value)
        {
            if (name == null)
            {
                return;
            }
            if (!m_Parameters.ContainsKey(name))
            {
                m_Parameters[name] = new AnimatorControllerParameter { m_Name = name, type = type };
            }
            object before;
            bool wasSet = m_Values.TryGetValue(name, out before);
            m_Values[name] = value;
            // The controller's clip on this parameter plays: a trigger's each time it is set, a bool's when it turns to its value.
            RuntimeAnimatorController controller = runtimeAnimatorController;
            if (controller == null || (type == AnimatorControllerParameterType.Bool && value.Equals(wasSet ? before : false)))
            {
                return;
            }
            RuntimeAnimatorController.ClipState state = controller.m_Clips.Find(c => c.Parameter == name && c.Value.Equals(value));
            if (state != null)
            {
                m_Clip = state.Clip;
                m_ClipTime = 0f;
                m_ClipEventsFired = 0;
                if (!s_Playing.Contains(this))
                {
                    s_Playing.Add(this);
                }
            }
        }

        /// <summary>
        /// The frame's animation update: each playing clip moves on by the frame's time, and each of its events reached calls
        /// its method on the animator's object (with the event as its argument, to a method that takes one).
        /// </summary>
        internal static void Advance(float deltaTime)
        {
            foreach (Animator animator in s_Playing.ToArray())
            {
                AnimationClip clip = animator.m_Clip;
                if (animator.m_Destroyed || clip == null)
                {
                    s_Playing.Remove(animator);
                    continue;
                }
                if (!animator.isActiveAndEnabled)
                {
                    continue;
                }
                animator.m_ClipTime += deltaTime * animator.m_Speed;
                AnimationEvent[] events = clip.events;
                while (animator.m_Clip == clip && animator.m_ClipEventsFired < events.Length && events[animator.m_ClipEventsFired].time <= animator.m_ClipTime
                    && !animator.m_Destroyed && animator.isActiveAndEnabled)
                {
                    AnimationEvent fired = events[animator.m_ClipEventsFired++];
                    if (!StandIn.Messages.SendToObject(animator.gameObject, fired.functionName, fired))
                    {
                        Debug.LogError("'" + animator.gameObject.name + "' AnimationEvent '" + fired.functionName + "' on animation '" + clip.name + "' has no receiver!");
                    }
                }
                if (animator.m_Clip == clip && animator.m_ClipEventsFired == events.Length && animator.m_ClipTime >= clip.length)
                {
                    animator.m_Clip = null;
                    s_Playing.Remove(animator);
                }
            }
        }

        /// <summary>As the engine does when an animator is disabled: its clip stops and its controller's parameters go back to their defaults.</summary>
        internal void Rewind()
        {
            m_Clip = null;
            if (runtimeAnimatorController != null)
            {
                foreach (AnimatorControllerParameter parameter in runtimeAnimatorController.m_Parameters)
                {
                    m_Values.Remove(parameter.name);
                }
            }
        }

        private T Get<T>(string name, T fallback)
        {
            object value;
            return name != null && m_Values.TryGetValue(name, out value) && value is T ? (T)value : fallback;
        }

        /// <summary>
        /// An unknown parameter is added silently here, and GetBool returns false for it without a
        /// word, where Unity logs that the parameter does not exist.
        /// </summary>
        public void SetBool(string name, bool value) { Set(name, AnimatorControllerParameterType.Bool, value); }
        public bool GetBool(string name) { return Get(name, false); }
        public void SetFloat(string name, float value) { Set(name, AnimatorControllerParameterType.Float, value); }
        public void SetInteger(string name, int value) { Set(name, AnimatorControllerParameterType.Int, value); }
        /// <summary>
        /// A trigger set here stays true until ResetTrigger is called, since nothing consumes it;
        /// in Unity the transition that uses a trigger resets it.
        /// </summary>
        public void SetTrigger(string name) { Set(name, AnimatorControllerParameterType.Trigger, true); }
        public void ResetTrigger(string name) { Set(name, AnimatorControllerParameterType.Trigger, false); }

        /// <summary>
        /// Play only records the state name, entry time and start time here, and plays no motion. A
        /// negative layer becomes layer 0, where Unity's -1 plays the first state of that name in
        /// any layer.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            int index = layer < 0 ? 0 : layer;
            m_States[index] = new State
            {
                Name = stateName,
                EnteredAt = Time.time,
                StartTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime
            };
        }

        /// <summary>States change at once here (no cross-fades), so a layer is never between two states.</summary>
        public bool IsInTransition(int layerIndex)
        {
            return false;
        }

        /// <summary>
        /// A layer never played gives zero name and time here, and every state is one second long,
        /// where Unity reports the layer's default state and its real length.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            State state;
            AnimatorStateInfo info = new AnimatorStateInfo { m_Length = StateLength, m_Speed = m_Speed };
            if (m_States.TryGetValue(layerIndex, out state))
            {
                info.m_Name = StringToHash(state.Name);
                info.m_FullPath = StringToHash("Base Layer." + state.Name);
                info.m_NormalizedTime = state.StartTime + (Time.time - state.EnteredAt) * m_Speed / StateLength;
            }
            return info;
        }
    }

    /// <summary>
    /// The Animator in this stub never calls these methods; in Unity the engine calls them as
    /// states and state machines are entered and left.
    /// </summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateMachineEnter(Animator animator, int stateMachinePathHash)
        {
        }

        public virtual void OnStateMachineExit(Animator animator, int stateMachinePathHash)
        {
        }
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; }

        /// <summary>In seconds from the clip's start.</summary>
        public float time { get; set; }

        public string stringParameter { get; set; }

        public int intParameter { get; set; }

        public float floatParameter { get; set; }

        public Object objectReferenceParameter { get; set; }
    }

    public sealed class Animation : Behaviour
    {
        private bool m_Playing;

        public bool isPlaying
        {
            get { return m_Playing; }
        }

        /// <summary>
        /// Play here only raises a flag and returns true even with no clip, and isPlaying stays
        /// true until Stop. Unity returns false when there is no clip to play and clears isPlaying
        /// when the clip ends.
        /// </summary>
        public bool Play()
        {
            m_Playing = true;
            return true;
        }

        public void Stop()
        {
            m_Playing = false;
        }
    }

    [Serializable]
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time { get { return m_Time; } set { m_Time = value; } }
        public float value { get { return m_Value; } set { m_Value = value; } }
        public float inTangent { get { return m_InTangent; } set { m_InTangent = value; } }
        public float outTangent { get { return m_OutTangent; } set { m_OutTangent = value; } }
    }

    /// <summary>A curve through its keys, evaluated with the keys' Hermite tangents (linear curves stay linear).</summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Keys;

        public AnimationCurve()
        {
            m_Keys = new Keyframe[0];
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0];
            Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0)
            {
                return 0f;
            }
            if (time <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }
            Keyframe last = m_Keys[m_Keys.Length - 1];
            if (time >= last.time)
            {
                return last.value;
            }
            for (int i = 0; i < m_Keys.Length - 1; i++)
            {
                Keyframe a = m_Keys[i];
                Keyframe b = m_Keys[i + 1];
                if (time < b.time)
                {
                    float dt = b.time - a.time;
                    if (dt <= 0f)
                    {
                        return b.value;
                    }
                    if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
                    {
                        return a.value;
                    }
                    float t = (time - a.time) / dt;
                    float t2 = t * t;
                    float t3 = t2 * t;
                    float h00 = 2f * t3 - 3f * t2 + 1f;
                    float h10 = t3 - 2f * t2 + t;
                    float h01 = -2f * t3 + 3f * t2;
                    float h11 = t3 - t2;
                    return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
                }
            }
            return last.value;
        }
    }
}
