/*
 * Pops the transform's uniform scale up by scaleIncrease when Pulse is called, then eases it
 * linearly back to 1 over 200 ms of UTC wall-clock time.
 */
using System;
using UnityEngine;

public class PulseController : MonoBehaviour
{
	const float pulseMilliseconds = 200;

	public float scaleIncrease;

	DateTime startTime;
	bool pulse;

	public void Pulse()
	{
		pulse = true;
		startTime = DateTime.UtcNow;
	}

	private void Update()
	{
		if(pulse)
		{
			float time = (float)(DateTime.UtcNow - startTime).TotalMilliseconds;
			// Example: scaleIncrease 0.2 at 100 ms gives ratio 0.5 and scale 1.1; the Min cap
			// makes the last frame land exactly on 1 and end the pulse.
			float ratio = Mathf.Min(time / pulseMilliseconds, 1f);
			float scale = 1f + scaleIncrease * (1f - ratio);
			transform.localScale = new Vector3(scale, scale, scale);

			if(ratio == 1f)
			{
				pulse = false;
			}
		}
	}
}
