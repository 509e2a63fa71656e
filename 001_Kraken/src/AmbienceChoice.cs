/*
 * Serializable enum of three ambience choices whose values 1, 2 and 4 are distinct single bits.
 */
using System;

[Serializable]
public enum AmbienceChoice
{
    CITY = 1,
    REALM = 2,
    STORE = 4,
}
