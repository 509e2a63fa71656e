/*
 * Binds the animator audio state behaviour to the dragon animator state type.
 */
using UnityEngine;

public class CityDragonAudioStateBehaviour : AnimatorAudioStateBehaviour<CityDragonAnimatorStateType>
{
}
