/*
 * Audio emitter contract: play events by name or by config, optionally with float parameters keyed
 * by name, stop them with an optional release, set parameters and trigger cues.
 */
using System.Collections.Generic;

namespace JALMELIO.Audio
{
	public interface IAudioEmitter
	{
		void PlayEvent(string eventName);

		void PlayEvent(BaseAudioEmitter.AudioEventConfig eventConfig);

		void PlayEvent(BaseAudioEmitter.AudioEventConfig eventConfig, Dictionary<string, float> additionalParameters);

		void PlayEvent(string eventName, Dictionary<string, float> initialParameters);

		void StopEvent(string eventName);

		void StopEvent(string eventName, bool release);

		void SetParameter(string eventNameCommaParameterNameCommaParameterValue);

		void SetParameter(string eventName, string parameterName, float parameterValue);

		void TriggerCue(string eventName);
	}
}
