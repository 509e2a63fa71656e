/*
 * Serializable enum of ten display rules, numbered implicitly from zero, so DisplayInt is the
 * default value.
 */
using System;

[Serializable]
public enum AttributeDisplayRule
{
    DisplayInt,
    DisplayPercent,
    DisplayDecimal,
    DisplayNothing,
    DisplayTime,
    DisplayRate,
    DisplayRateMinutes,
    DisplayRateHours,
    DisplayUnscaledDecimal,
    DisplayUnlock
}
