// Stand-in for the Unity engine: Coroutine and the yield instructions (WaitForSeconds, WaitUntil, AsyncOperation, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal bool m_Done;
        internal bool m_Implicit;
        internal bool m_Stepping;
        internal string m_MethodName;
        internal Coroutines.Wait m_Wait;
        internal int m_ResumeFrame;
        internal float m_ResumeTime;
        internal object m_WaitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_WaitUntil;

        /// <summary>
        /// The deadline is fixed at construction, so changing waitTime later does nothing. Unity
        /// fixes the deadline when the instruction is first polled.
        /// </summary>
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
            m_WaitUntil = Time.realtimeSinceStartup + time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get { return Time.realtimeSinceStartup < m_WaitUntil; }
        }
    }

    /// <summary>
    /// Unity's WaitUntil takes the predicate in a constructor. With no constructor here,
    /// m_Predicate stays null and keepWaiting throws a NullReferenceException.
    /// </summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public override bool keepWaiting
        {
            get { return !m_Predicate(); }
        }
    }

    /// <summary>
    /// As in WaitUntil, no constructor sets m_Predicate, unlike Unity's WaitWhile, so keepWaiting
    /// throws.
    /// </summary>
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public override bool keepWaiting
        {
            get { return m_Predicate(); }
        }
    }

    /// <summary>An operation that completes on a later frame (scene loads, resource loads, bundle loads).</summary>
    public class AsyncOperation : YieldInstruction
    {
        private static readonly List<AsyncOperation> s_Pending = new List<AsyncOperation>();
        private static int s_Ticks;

        private bool m_IsDone;
        private float m_Progress;
        /// <summary>
        /// Unity exposes allowSceneActivation and a completed event publicly. Here both stay
        /// private with no accessor.
        /// </summary>
        private bool m_AllowSceneActivation = true;
        private int m_ReadyFrame;
        private Action m_Complete;
        private Action<AsyncOperation> m_Completed;

        public AsyncOperation()
        {
        }

        public bool isDone
        {
            get { return m_IsDone; }
        }

        public float progress
        {
            get { return m_IsDone ? 1f : m_Progress; }
        }

        /// <summary>Completes on the next frame (after allowSceneActivation turns true), running the work first.</summary>
        internal void CompleteNextFrame(Action work)
        {
            m_Complete = work;
            m_ReadyFrame = s_Ticks + 1;
            m_Progress = 0.9f;
            s_Pending.Add(this);
        }

        internal void CompleteNow()
        {
            if (m_IsDone)
            {
                return;
            }
            s_Pending.Remove(this);
            Action work = m_Complete;
            m_Complete = null;
            if (work != null)
            {
                work();
            }
            m_IsDone = true;
            Action<AsyncOperation> completed = m_Completed;
            m_Completed = null;
            if (completed != null)
            {
                completed(this);
            }
        }

        internal static void CompletePending()
        {
            s_Ticks++;
            foreach (AsyncOperation operation in s_Pending.ToArray())
            {
                if (operation.m_AllowSceneActivation && s_Ticks >= operation.m_ReadyFrame)
                {
                    try
                    {
                        operation.CompleteNow();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        internal static void ClearPending()
        {
            s_Pending.Clear();
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;

        public Object asset
        {
            get { return m_Asset; }
        }
    }
}
