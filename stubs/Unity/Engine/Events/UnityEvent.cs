// Stand-in for the Unity engine: UnityEngine.Events (UnityAction, UnityEvent with 0-3 arguments); runtime listeners only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized]
        private List<Delegate> m_Listeners;

        internal void AddDelegate(Delegate call)
        {
            if (call == null)
            {
                return;
            }
            if (m_Listeners == null)
            {
                m_Listeners = new List<Delegate>();
            }
            m_Listeners.Add(call);
        }

        internal void RemoveDelegate(Delegate call)
        {
            if (call == null || m_Listeners == null)
            {
                return;
            }
            for (int i = m_Listeners.Count - 1; i >= 0; i--)
            {
                if (m_Listeners[i].Equals(call))
                {
                    m_Listeners.RemoveAt(i);
                }
            }
        }

        internal Delegate[] Listeners()
        {
            return m_Listeners == null ? new Delegate[0] : m_Listeners.ToArray();
        }

        public void RemoveAllListeners()
        {
            if (m_Listeners != null)
            {
                m_Listeners.Clear();
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction call)
        {
            RemoveDelegate(call);
        }

        public void Invoke()
        {
            foreach (Delegate call in Listeners())
            {
                ((UnityAction)call)();
            }
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            RemoveDelegate(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in Listeners())
            {
                ((UnityAction<T0>)call)(arg0);
            }
        }
    }

    /// <summary>
    /// Unlike Unity, this two-argument event has no RemoveListener, so a listener added to it can
    /// only be dropped with RemoveAllListeners.
    /// </summary>
    [Serializable]
    public abstract class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call)
        {
            AddDelegate(call);
        }

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate call in Listeners())
            {
                ((UnityAction<T0, T1>)call)(arg0, arg1);
            }
        }
    }

    /// <summary>
    /// Unlike Unity, this three-argument event has no AddListener or RemoveListener, so only code
    /// in this assembly can attach listeners through AddDelegate.
    /// </summary>
    [Serializable]
    public abstract class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (Delegate call in Listeners())
            {
                ((UnityAction<T0, T1, T2>)call)(arg0, arg1, arg2);
            }
        }
    }
}
