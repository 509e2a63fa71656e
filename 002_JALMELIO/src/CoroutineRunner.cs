using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs coroutines for objects that cannot run their own (stores, plain classes) or that want one
/// per owner: StartCoroutine(function, owner) keeps at most one run of the function per owner (asked
/// again while it runs, the running one goes on), and ends it when the owner is destroyed.
/// </summary>
public class CoroutineRunner : SingletonBehaviour<CoroutineRunner>
{
	/// <summary>
	/// One run of a function for an owner; done once the routine has ended.
	/// </summary>
	private class Run
	{
		public Coroutine coroutine;
		public bool done;
	}

	private readonly Dictionary<JALMELIO.Tuple<CoroutineFunction, object>, Run> running = new Dictionary<JALMELIO.Tuple<CoroutineFunction, object>, Run>();

	/// <summary>
	/// Made on first use when no scene holds one, and kept across scene loads.
	/// </summary>
	public new static CoroutineRunner Instance
	{
		get
		{
			if (SingletonBehaviour<CoroutineRunner>.Instance == null)
			{
				GameObject runnerObject = new GameObject("CoroutineRunner");
				DontDestroyOnLoad(runnerObject);
				_instance = runnerObject.AddComponent<CoroutineRunner>();
			}
			return _instance;
		}
	}

	public Coroutine StartCoroutine(CoroutineFunction function, object owner = null)
	{
		JALMELIO.Tuple<CoroutineFunction, object> key = new JALMELIO.Tuple<CoroutineFunction, object>(function, owner);
		Run run;
		if (running.TryGetValue(key, out run) && !run.done)
		{
			return run.coroutine;
		}
		run = new Run();
		run.coroutine = StartCoroutine(RunRoutine(run, function(), owner));
		// A routine that ended on its first step is not kept.
		if (!run.done)
		{
			running[key] = run;
		}
		return run.coroutine;
	}

	public void StopCoroutine(CoroutineFunction function, object owner = null)
	{
		JALMELIO.Tuple<CoroutineFunction, object> key = new JALMELIO.Tuple<CoroutineFunction, object>(function, owner);
		Run run;
		if (running.TryGetValue(key, out run))
		{
			running.Remove(key);
			run.done = true;
			if (run.coroutine != null)
			{
				StopCoroutine(run.coroutine);
			}
		}
	}

	/// <summary>
	/// Steps the routine until it ends, it is stopped, or its owner (a Unity object) is destroyed.
	/// </summary>
	private IEnumerator RunRoutine(Run run, IEnumerator routine, object owner)
	{
		Object unityOwner = owner as Object;
		bool ownedByUnityObject = !object.ReferenceEquals(unityOwner, null);
		while (!run.done && routine != null && !(ownedByUnityObject && unityOwner == null) && routine.MoveNext())
		{
			yield return routine.Current;
		}
		run.done = true;
		foreach (KeyValuePair<JALMELIO.Tuple<CoroutineFunction, object>, Run> pair in running)
		{
			if (pair.Value == run)
			{
				running.Remove(pair.Key);
				break;
			}
		}
	}
}
