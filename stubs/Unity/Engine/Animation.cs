// Stand-in for the Unity engine: Animator, Animation, AnimationCurve, Keyframe and the animation data types; the animator
// keeps its parameters and the state it was told to play (clips are missing art: a state lasts one second).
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
            m_Values[name] = value;
        }

        private T Get<T>(string name, T fallback)
        {
            object value;
            return name != null && m_Values.TryGetValue(name, out value) && value is T ? (T)value : fallback;
        }

        public void SetBool(string name, bool value) { Set(name, AnimatorControllerParameterType.Bool, value); }
        public bool GetBool(string name) { return Get(name, false); }
        public void SetFloat(string name, float value) { Set(name, AnimatorControllerParameterType.Float, value); }
        public void SetInteger(string name, int value) { Set(name, AnimatorControllerParameterType.Int, value); }
        public void SetTrigger(string name) { Set(name, AnimatorControllerParameterType.Trigger, true); }
        public void ResetTrigger(string name) { Set(name, AnimatorControllerParameterType.Trigger, false); }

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
        public string stringParameter { get; set; }

        public int intParameter { get; set; }
    }

    public sealed class Animation : Behaviour
    {
        private bool m_Playing;

        public bool isPlaying
        {
            get { return m_Playing; }
        }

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
