// Stand-in for Frankfort's Loom multithreading framework: work on real worker threads, results handed to the
// main thread through the engine's main-thread queue (run at the start of the next frame).
using System;
using System.Threading;
using Frankfort.Threading;
using Frankfort.Threading.Internal;
using Frankfort.Threading.Utility;
using UnityEngine;
using UnityEngine.StandIn;

public static class Loom
{
    /// <summary>
    /// Runs the call on the main thread: at once when already there (so a remote call's response
    /// hooks, dispatched from the main thread, run before its success callback), otherwise at the
    /// start of the next frame.
    /// </summary>
    public static void DispatchToMainThread(ThreadDispatchDelegate dispatchCall)
    {
        if (dispatchCall == null)
        {
            return;
        }
        if (Engine.OnMainThread)
        {
            dispatchCall();
            return;
        }
        // A worker's result for a run that has ended (Engine.Reset) reaches nobody, as a network answer does not.
        if (s_IsWorker)
        {
            Engine.Post(() => dispatchCall(), s_WorkerRun);
        }
        else
        {
            Engine.Post(() => dispatchCall());
        }
    }

    [ThreadStatic] private static bool s_IsWorker;
    /// <summary>On a worker thread of Loom's, the run (Engine.Run) that started it.</summary>
    [ThreadStatic] private static int s_WorkerRun;

    /// <summary>A worker thread's body that knows the run starting it.</summary>
    internal static ThreadStart InThisRun(Action body)
    {
        int run = Engine.Run;
        return () =>
        {
            s_IsWorker = true;
            s_WorkerRun = run;
            body();
        };
    }

    /// <summary>Starts a worker thread running targetMethod(argument); in safe mode its exceptions are logged.</summary>
    public static Thread StartSingleThread(ParameterizedThreadStart targetMethod, object argument, System.Threading.ThreadPriority priority = System.Threading.ThreadPriority.Normal, bool safeMode = true)
    {
        Thread thread = new Thread(InThisRun(() =>
        {
            if (!safeMode)
            {
                targetMethod(argument);
                return;
            }
            try
            {
                targetMethod(argument);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }));
        thread.IsBackground = true;
        thread.Priority = priority;
        thread.Start();
        return thread;
    }

    /// <summary>Makes the calling worker thread wait.</summary>
    public static void WaitForSeconds(float seconds)
    {
        if (seconds > 0)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        }
    }

    public static ThreadPoolScheduler StartMultithreadedWorkloadExecution<T>(ThreadWorkloadExecutor<T> workloadExecutor, T[] workLoad, MultithreadedWorkloadComplete<T> onComplete, MultithreadedWorkloadPackageComplete<T> onPackageComplete)
    {
        return ThreadPoolScheduler.Start(workLoad, (item, index) => workloadExecutor(item), onComplete, onPackageComplete);
    }

    public static ThreadPoolScheduler StartMultithreadedWorkloadExecution<T>(ThreadWorkloadExecutorIndexed<T> workloadExecutor, T[] workLoad, MultithreadedWorkloadComplete<T> onComplete, MultithreadedWorkloadPackageComplete<T> onPackageComplete)
    {
        return ThreadPoolScheduler.Start(workLoad, (item, index) => workloadExecutor(item, index), onComplete, onPackageComplete);
    }
}

namespace Frankfort.Threading
{
    public delegate void ThreadDispatchDelegate();

    /// <summary>Work an object does on a worker thread, and how it stops when aborted.</summary>
    public interface IThreadWorkerObject
    {
        void ExecuteThreadedWork();

        void AbortThreadedWork();
    }
}

namespace Frankfort.Threading.Utility
{
    public delegate void ThreadWorkloadExecutor<T>(T workloadItem);

    public delegate void ThreadWorkloadExecutorIndexed<T>(T workloadItem, int index);
}

namespace Frankfort.Threading.Internal
{
    public delegate void MultithreadedWorkloadComplete<T>(T[] workLoad);

    public delegate void MultithreadedWorkloadPackageComplete<T>(T[] workLoad, int firstIndex, int lastIndex);

    /// <summary>
    /// Runs a workload on worker threads, one package of items a thread. Progress (0 to 1) counts the items
    /// done, so a thread may wait on it; the completion callbacks run on the main thread.
    /// </summary>
    public class ThreadPoolScheduler
    {
        private int done;
        private int total;

        public float Progress
        {
            get { return total == 0 ? 1f : (float)Volatile.Read(ref done) / total; }
        }

        internal static ThreadPoolScheduler Start<T>(T[] workLoad, Action<T, int> execute, MultithreadedWorkloadComplete<T> onComplete, MultithreadedWorkloadPackageComplete<T> onPackageComplete)
        {
            ThreadPoolScheduler scheduler = new ThreadPoolScheduler { total = workLoad.Length };
            if (workLoad.Length == 0)
            {
                DispatchComplete(workLoad, onComplete);
                return scheduler;
            }
            int threads = Math.Max(1, Math.Min(Environment.ProcessorCount, workLoad.Length));
            int packageSize = (workLoad.Length + threads - 1) / threads;
            int remainingPackages = (workLoad.Length + packageSize - 1) / packageSize;
            for (int first = 0; first < workLoad.Length; first += packageSize)
            {
                int firstIndex = first;
                int lastIndex = Math.Min(first + packageSize, workLoad.Length) - 1;
                Thread thread = new Thread(Loom.InThisRun(() =>
                {
                    for (int i = firstIndex; i <= lastIndex; i++)
                    {
                        try
                        {
                            execute(workLoad[i], i);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        Interlocked.Increment(ref scheduler.done);
                    }
                    if (onPackageComplete != null)
                    {
                        Loom.DispatchToMainThread(() => onPackageComplete(workLoad, firstIndex, lastIndex));
                    }
                    if (Interlocked.Decrement(ref remainingPackages) == 0)
                    {
                        DispatchComplete(workLoad, onComplete);
                    }
                }));
                thread.IsBackground = true;
                thread.Start();
            }
            return scheduler;
        }

        private static void DispatchComplete<T>(T[] workLoad, MultithreadedWorkloadComplete<T> onComplete)
        {
            if (onComplete != null)
            {
                Loom.DispatchToMainThread(() => onComplete(workLoad));
            }
        }
    }
}
