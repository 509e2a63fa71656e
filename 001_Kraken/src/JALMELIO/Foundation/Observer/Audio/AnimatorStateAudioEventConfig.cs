/*
 * Extends an audio emitter's event settings to tie one event to a value of a caller-chosen state
 * enum, with flags for behaviour on leaving that state.
 */
namespace JALMELIO.Foundation.Observer.Audio
{
	using UnityEngine;
	using JALMELIO.Audio;
	
	public abstract class AnimatorStateAudioEventConfig<TStateTypeEnum> : BaseAudioEmitter.AudioEventConfig
	{
		[Tooltip("The state during which this audio event should be played"), Space]
		public TStateTypeEnum state;
		[Tooltip("Select to trigger a cue when leaving this state (note, does not stop or release the event)")]
		public bool cueOnExit;
		/// <summary>
		/// Starts true, so an event stops on exit unless cleared.
		/// </summary>
		[Tooltip("Select to stop and release the event after existing the event state (note this is applied after triggering a cue if selected)")] 
		public bool stopOnExit = true;
	}
}
