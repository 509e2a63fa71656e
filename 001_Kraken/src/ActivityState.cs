/*
 * Serializable enum of two activity states, numbered from one, so the default zero names neither.
 */
using System;

[Serializable]
public enum ActivityState
{
    ALLOW_JOIN = 1,
    ACTIVITY_OBJECT_ENDED
}
