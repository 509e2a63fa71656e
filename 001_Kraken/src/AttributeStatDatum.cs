/*
 * Wraps one attribute's old and new values as an IStatDatum, with the attribute's render options
 * looked up once at construction. The name, category, sort order, icon and both formatted values
 * all come from those options, and Clean releases the strings queried under this instance.
 */
using UnityEngine;
using JALMELIO.Extension;

public class AttributeStatDatum : IStatDatum {
    public AttributeRenderOptions renderOptions;
    public float oldValue;
    public float newValue;

    public AttributeStatDatum(string attribute, float oldValue, float newValue) {
        var strings = AssetStore.Instance.GetAttributeStrings(this);
        renderOptions = strings.GetAttributeRenderOptions(attribute);
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public string ReuseId => "attribute";
    public string Category => renderOptions.category;
    public int CategorySortOrder => 0;
    public int SortOrder => renderOptions.sortOrder;
    public bool ShouldDisplay => renderOptions.ShouldDisplay();
    public string DisplayName => renderOptions.name;
    public string DisplayValue => renderOptions.ApplyDisplayRule(newValue);
    public string HistoricValue => renderOptions.ApplyDisplayRule(oldValue);
    /// <summary>
    /// Positive when the value rose, negative when it fell and zero when it is unchanged, using
    /// float CompareTo.
    /// </summary>
    public int HistoricComparison => newValue.CompareTo(oldValue);
    public Sprite DisplayIcon => renderOptions.icon;

    public void Clean() {
        AssetStore.Instance.ClearQueriedAssets(this);
    }
}
