/*
 * Serializable enum naming two activity stages, numbered from one, so the default zero names
 * neither.
 */
using System;

[Serializable]
public enum ActivityProgression
{
    SCHEDULED = 1,
    IN_PROGRESS,
}
