/*
 * Holds serialized per-attribute display settings and offers ordering, visibility and formatting
 * helpers. ApplyDisplayRule first divides by the attribute's scale, then hands the result to the
 * display rule.
 */
using System;
using UnityEngine;

[Serializable]
public struct AttributeRenderOptions 
{
	public LocalizedString name;
	public AttributeKey attribute;
	public LocalizedString category;
	public int sortOrder;
  public Sprite icon;
  public AttributeDisplayRule displayRule;

  /// <summary>
  /// The name defaults to the enum value's text, with no category or icon and integer display.
  /// </summary>
  public AttributeRenderOptions(AttributeKey attribute)
  {
    this.attribute = attribute;
    this.name = attribute.ToString();
    this.category = string.Empty;
    this.sortOrder = 0;
    this.icon = null;
    this.displayRule = AttributeDisplayRule.DisplayInt;
  }
}

public static class AttributeRenderOptionsExtensions
{
  public static int CompareTo(this AttributeRenderOptions self, AttributeRenderOptions other)
  {
    // Orders by category text, then by sortOrder; a null self category returns 1 and a null other
    // category returns -1.
    if (self.category != null)
    {
      if (other.category == null)
        return -1; // the other's null category counts as greater
      int comparison = self.category.ToString().CompareTo(other.category.ToString());
      return (comparison != 0 ? comparison : self.sortOrder.CompareTo(other.sortOrder));
    }
    return 1; // nothing to compare
  }

  public static bool ShouldDisplay(this AttributeRenderOptions self)
  {
    return (self.displayRule != AttributeDisplayRule.DisplayNothing);
  }
  
  public static string ApplyDisplayRule(this AttributeRenderOptions self, float value)
  {
    // With a scale of 10, a stored 250 becomes 25 before the rule applies.
    value /= AttributeKeyExtension.GetScale(self.attribute);
    return self.displayRule.ApplyRule(value);
  }
}
