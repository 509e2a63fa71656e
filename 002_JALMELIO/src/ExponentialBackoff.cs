using UnityEngine;

/// <summary>
/// Retry delays: Current starts at the initial delay and each MoveNext (one more failure)
/// multiplies it by the factor, up to the maximum. Reset goes back to the initial delay.
/// </summary>
public class ExponentialBackoff
{
	private readonly float initial;
	private readonly float factor;
	private readonly float max;

	public float Current { get; private set; }

	public ExponentialBackoff(float initial, float factor, float max)
	{
		this.initial = initial;
		this.factor = factor;
		this.max = max;
		Current = Mathf.Min(initial, max);
	}

	/// <summary>
	/// Always true: the delays go on (at the maximum) for as long as the caller retries.
	/// </summary>
	public bool MoveNext()
	{
		Current = Mathf.Min(Current * factor, max);
		return true;
	}

	public void Reset()
	{
		Current = Mathf.Min(initial, max);
	}
}
