/*
 * Binds the generic animator audio state behaviour to realm character states.
 */
using JALMELIO.Utility;
using UnityEngine;

public class RealmCharacterAudioStateBehaviour : AnimatorAudioStateBehaviour<RealmCharacterAnimatorStateType> {}
