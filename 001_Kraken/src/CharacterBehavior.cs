/*
 * Character behaviors: IDLE is the 0 default, then MOVE and WORK.
 */
using UnityEngine;

public enum CharacterBehavior
{
    IDLE = 0,
    MOVE = 1,
    WORK = 2,
}
