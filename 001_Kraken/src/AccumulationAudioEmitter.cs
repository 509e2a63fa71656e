using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sounds of resources accumulating into a building or counter: one event for the active
/// accumulation (the player collecting) and one for the passive trickle, each played with the
/// number of items in its "count" parameter.
/// </summary>
public class AccumulationAudioEmitter : AudioEmitter
{
    [Header("Accumulation audio settings")]
    [Tooltip("Played when the player collects.")]
    public AudioEventConfig activeAccumulationEvent;
    [Tooltip("Played while resources gather on their own.")]
    public AudioEventConfig passiveAccumulationEvent;

    public const string COUNT_PARAMETER = "count";

    public void Accumulate(int count, bool active)
    {
        AudioEventConfig config = active ? activeAccumulationEvent : passiveAccumulationEvent;
        if (config == null || string.IsNullOrEmpty(config.eventName) || count <= 0)
        {
            return;
        }
        PlayEvent(config, new Dictionary<string, float> { { COUNT_PARAMETER, count } });
    }
}
