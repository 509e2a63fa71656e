/*
 * Adds nothing to JALMELIO.Audio.BaseAudioStateBehaviour, so all of its behaviour comes from that
 * base.
 */
using UnityEngine;

public class AudioStateBehaviour : JALMELIO.Audio.BaseAudioStateBehaviour
{

}
