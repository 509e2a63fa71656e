/*
 * Holds two long durations, the time since activation and the capture duration, which the
 * constructor sets together.
 */
using System;

[Serializable]
public class CaptureDurations {
	public long timeSinceActivation;
	public long captureDuration;
	
	public CaptureDurations( long timeSinceActivation, long captureDuration ) {
		this.timeSinceActivation = timeSinceActivation;
		this.captureDuration = captureDuration;
	}
}
