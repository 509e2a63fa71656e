/*
 * Counter unit subtype that adds one boolean field, free.
 */
using System;

[Serializable]
public class AvatarCounterUnit : CounterUnit {
    public bool free;
}
