// Stand-in for the Unity engine: the coroutine scheduler and the Invoke timers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_Active = new List<Coroutine>();
        private static bool s_InEndOfFrame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            s_Active.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            if (coroutine.m_Done)
            {
                return;
            }
            coroutine.m_Wait = Wait.None;
            coroutine.m_WaitFor = null;
            coroutine.m_Stepping = true;
            try
            {
                StepOnce(coroutine);
            }
            finally
            {
                coroutine.m_Stepping = false;
            }
        }

        private static void StepOnce(Coroutine coroutine)
        {
            bool moved;
            try
            {
                moved = coroutine.m_Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Finish(coroutine);
                return;
            }
            if (coroutine.m_Done)
            {
                return;
            }
            if (!moved)
            {
                Finish(coroutine);
                return;
            }
            object yielded = coroutine.m_Routine.Current;
            if (yielded == null)
            {
                coroutine.m_Wait = Wait.Frame;
                coroutine.m_ResumeFrame = Time.frameCount + 1;
            }
            else if (yielded is WaitForSeconds)
            {
                coroutine.m_Wait = Wait.Seconds;
                coroutine.m_ResumeTime = Time.time + ((WaitForSeconds)yielded).m_Seconds;
                coroutine.m_ResumeFrame = Time.frameCount + 1;
            }
            else if (yielded is WaitForEndOfFrame)
            {
                coroutine.m_Wait = Wait.EndOfFrame;
                coroutine.m_ResumeFrame = s_InEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
            }
            else if (yielded is Coroutine)
            {
                coroutine.m_Wait = Wait.Other;
                coroutine.m_WaitFor = yielded;
            }
            else if (yielded is AsyncOperation)
            {
                coroutine.m_Wait = Wait.Other;
                coroutine.m_WaitFor = yielded;
            }
            else if (yielded is IEnumerator)
            {
                Coroutine nested = new Coroutine(coroutine.m_Owner, (IEnumerator)yielded);
                nested.m_Implicit = true;
                coroutine.m_Wait = Wait.Other;
                coroutine.m_WaitFor = nested;
                s_Active.Add(nested);
                Step(nested);
            }
            else
            {
                coroutine.m_Wait = Wait.Frame;
                coroutine.m_ResumeFrame = Time.frameCount + 1;
            }
        }

        private static void Finish(Coroutine coroutine)
        {
            coroutine.m_Done = true;
            coroutine.m_Wait = Wait.None;
            foreach (Coroutine waiter in s_Active.ToArray())
            {
                if (!waiter.m_Done && !waiter.m_Stepping && ReferenceEquals(waiter.m_WaitFor, coroutine) && CanRun(waiter))
                {
                    Step(waiter);
                }
            }
        }

        private static bool CanRun(Coroutine coroutine)
        {
            MonoBehaviour owner = coroutine.m_Owner;
            return !owner.m_Destroyed && owner.m_GameObject != null && owner.m_GameObject.activeInHierarchy;
        }

        private static bool Ready(Coroutine coroutine, bool endOfFrame)
        {
            switch (coroutine.m_Wait)
            {
                case Wait.Frame:
                    return !endOfFrame && Time.frameCount >= coroutine.m_ResumeFrame;
                case Wait.Seconds:
                    return !endOfFrame && Time.frameCount >= coroutine.m_ResumeFrame && Time.time >= coroutine.m_ResumeTime;
                case Wait.EndOfFrame:
                    return endOfFrame && Time.frameCount >= coroutine.m_ResumeFrame;
                case Wait.Other:
                    if (endOfFrame)
                    {
                        return false;
                    }
                    Coroutine other = coroutine.m_WaitFor as Coroutine;
                    if (other != null)
                    {
                        return other.m_Done;
                    }
                    AsyncOperation operation = coroutine.m_WaitFor as AsyncOperation;
                    return operation != null && operation.isDone;
                default:
                    return false;
            }
        }

        /// <summary>Resumes the coroutines whose wait is over: after Update, or at the end of the frame.</summary>
        internal static void Run(bool endOfFrame)
        {
            s_InEndOfFrame = endOfFrame;
            try
            {
                foreach (Coroutine coroutine in s_Active.ToArray())
                {
                    if (coroutine.m_Done)
                    {
                        continue;
                    }
                    // A coroutine whose GameObject is inactive is only skipped here and goes on
                    // from where it was once the object is active again, unlike Unity, which stops
                    // a GameObject's coroutines for good when it is deactivated.
                    if (!CanRun(coroutine))
                    {
                        if (coroutine.m_Owner.m_Destroyed)
                        {
                            coroutine.m_Done = true;
                        }
                        continue;
                    }
                    // A nested routine that ends at once lets its parent go on in the same frame.
                    for (int guard = 0; guard < 10000 && !coroutine.m_Done && CanRun(coroutine) && Ready(coroutine, endOfFrame); guard++)
                    {
                        Step(coroutine);
                    }
                }
            }
            finally
            {
                s_InEndOfFrame = false;
            }
            s_Active.RemoveAll(c => c.m_Done);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine coroutine in s_Active)
            {
                if (ReferenceEquals(coroutine.m_Owner, owner) && ReferenceEquals(coroutine.m_Routine, routine))
                {
                    StopOne(coroutine);
                }
            }
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (ReferenceEquals(routine.m_Owner, owner))
            {
                StopOne(routine);
            }
        }

        private static void StopOne(Coroutine coroutine)
        {
            coroutine.m_Done = true;
            Coroutine nested = coroutine.m_WaitFor as Coroutine;
            if (nested != null && nested.m_Implicit)
            {
                StopOne(nested);
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in s_Active)
            {
                if (ReferenceEquals(coroutine.m_Owner, owner))
                {
                    coroutine.m_Done = true;
                }
            }
        }

        internal static void Clear()
        {
            foreach (Coroutine coroutine in s_Active)
            {
                coroutine.m_Done = true;
            }
            s_Active.Clear();
        }

        internal enum Wait
        {
            None,
            Frame,
            Seconds,
            EndOfFrame,
            Other
        }
    }

    /// <summary>The timers of MonoBehaviour.Invoke and InvokeRepeating.</summary>
    internal static class Invokes
    {
        private sealed class Entry
        {
            public MonoBehaviour Owner;
            public string MethodName;
            public float Due;
            public float Repeat;
            public bool Cancelled;
        }

        private static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string methodName, float delay, float repeat)
        {
            s_Entries.Add(new Entry { Owner = owner, MethodName = methodName, Due = Time.time + Mathf.Max(0f, delay), Repeat = repeat });
        }

        internal static void Cancel(MonoBehaviour owner, string methodName)
        {
            foreach (Entry entry in s_Entries)
            {
                if (ReferenceEquals(entry.Owner, owner) && (methodName == null || entry.MethodName == methodName))
                {
                    entry.Cancelled = true;
                }
            }
            s_Entries.RemoveAll(e => e.Cancelled);
        }

        internal static void Run()
        {
            foreach (Entry entry in s_Entries.ToArray())
            {
                if (entry.Cancelled)
                {
                    continue;
                }
                if (entry.Owner.m_Destroyed)
                {
                    entry.Cancelled = true;
                    continue;
                }
                if (Time.time < entry.Due)
                {
                    continue;
                }
                if (entry.Repeat > 0f)
                {
                    entry.Due += entry.Repeat;
                }
                else
                {
                    entry.Cancelled = true;
                }
                MethodInfo method = Messages.FindMethod(entry.Owner.GetType(), entry.MethodName);
                if (method == null || method.GetParameters().Length != 0)
                {
                    Debug.LogError("Trying to Invoke method: " + entry.Owner.GetType().Name + "." + entry.MethodName + " couldn't be called.");
                    entry.Cancelled = true;
                    continue;
                }
                try
                {
                    method.Invoke(entry.Owner, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
            s_Entries.RemoveAll(e => e.Cancelled);
        }

        internal static void Clear()
        {
            s_Entries.Clear();
        }
    }
}
