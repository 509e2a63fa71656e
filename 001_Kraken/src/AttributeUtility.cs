using UnityEngine;

/// <summary>
/// The arithmetic of attribute modifiers. Bonus and boost values are percentages in units of
/// DATA_PERCENTAGE_BASE (25 is +25%).
/// </summary>
public static class AttributeUtility
{
    public const int DATA_PERCENTAGE_BASE = 100;

    /// <summary>
    /// (value + addition) raised by bonusPercent, then affix added: ApplyBonus(100, 20, 50) is 180.
    /// With clampAtZero a negative bonus below -100% leaves zero instead of turning the value
    /// negative.
    /// </summary>
    public static float ApplyBonus(float value, float addition, float bonusPercent, float affix = 0f, bool clampAtZero = true)
    {
        float multiplier = 1f + bonusPercent / DATA_PERCENTAGE_BASE;
        if (clampAtZero)
        {
            multiplier = Mathf.Max(multiplier, 0f);
        }
        return (value + addition) * multiplier + affix;
    }

    /// <summary>
    /// A boost speeds a rate up, so it divides what it applies to (a duration): a 100% boost halves
    /// it.
    /// </summary>
    public static float ApplyBoost(float value, float boostPercent)
    {
        float divisor = 1f + boostPercent / DATA_PERCENTAGE_BASE;
        if (divisor <= 0f)
        {
            return value;
        }
        return value / divisor;
    }
}
