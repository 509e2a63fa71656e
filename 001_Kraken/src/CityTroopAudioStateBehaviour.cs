/*
 * Binds the animator audio state behaviour to the troop animator state type.
 */
using UnityEngine;

public class CityTroopAudioStateBehaviour : AnimatorAudioStateBehaviour<CityTroopAnimatorStateType>
{
}
