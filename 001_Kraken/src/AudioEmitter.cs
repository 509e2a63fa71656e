/*
 * Adds nothing to BaseAudioEmitter; all behaviour is inherited.
 */
using UnityEngine;

using JALMELIO.Audio;

public class AudioEmitter : BaseAudioEmitter
{
    #region ==================================== UNITY LIFECYCLE ==================================== 


    #endregion
}
