using System.Collections;
using UnityEngine;

/// <summary>
/// Yielded from a coroutine: waits the given seconds of game time, counted from its creation.
/// </summary>
public class CustomWaitForSeconds : IEnumerator
{
	private readonly float endTime;

	public CustomWaitForSeconds(float seconds)
	{
		endTime = Time.time + seconds;
	}

	public object Current
	{
		get { return null; }
	}

	public bool MoveNext()
	{
		return Time.time < endTime;
	}

	public void Reset()
	{
	}
}
