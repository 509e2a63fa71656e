/*
 * Turns a raw attribute value into display text according to its AttributeDisplayRule. Depending
 * on the rule it scales by the percentage base, converts a per-second rate to minutes or hours, or
 * formats the value as a time span or a lock state.
 */
using System;
using JALMELIO.Utility;

public static class AttributeDisplayRuleExtensions
{
  public static string ApplyRule(this AttributeDisplayRule rule, float value)
  {
    switch (rule)
    {
      case AttributeDisplayRule.DisplayNothing:
        return string.Empty;

      // Percent and scaled decimal both divide by DATA_PERCENTAGE_BASE first, while the unscaled
      // and per-second rate cases pass the value through unchanged.
      case AttributeDisplayRule.DisplayPercent:
        return KrakenUtility.FormatPercentage(value / (float)AttributeUtility.DATA_PERCENTAGE_BASE);

      case AttributeDisplayRule.DisplayDecimal:
        return KrakenUtility.FormatDouble(value / (float)AttributeUtility.DATA_PERCENTAGE_BASE, true, true);
      
      case AttributeDisplayRule.DisplayUnscaledDecimal:
        return KrakenUtility.FormatDouble(value, true, true);

      case AttributeDisplayRule.DisplayTime:
        return KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(value));

      case AttributeDisplayRule.DisplayRate:
        return KrakenUtility.FormatDouble(value, true, true);

      // The value is per second, so 0.5 becomes 30 per minute here and 1800 per hour in the next
      // case.
      case AttributeDisplayRule.DisplayRateMinutes:
        return KrakenUtility.FormatDouble(60f * value, true, true);

      case AttributeDisplayRule.DisplayRateHours:
        return KrakenUtility.FormatDouble(3600f * value, true, true);

      case AttributeDisplayRule.DisplayUnlock:
        return value > 0 ? new LocalizedString("UNLOCKED") : new LocalizedString("LOCKED");

      // Unlisted rules fall through to DisplayInt, where the long cast truncates toward zero, so
      // 2.9 shows as 2.
      default:
      case AttributeDisplayRule.DisplayInt:
        return KrakenUtility.FormatDecimal((long)value, true, true);
    }
  }
}
