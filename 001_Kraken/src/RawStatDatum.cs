/*
 * Holds one stat row behind the IStatDatum properties. Each property reads and writes its own
 * backing field, with no validation. Name, value and historic value start as localized placeholder
 * text, ReuseId starts as a fixed key and ShouldDisplay starts true, so an untouched datum still
 * has defined values. Clean releases any assets queried through AssetStore with this instance as
 * the owner.
 */
using UnityEngine;

public class RawStatDatum : IStatDatum
{
    private string _reuseId = "attribute";
    private string _category;
    private int _categorySortOrder;
    private int _sortOrder;
    private bool _shouldDisplay = true;

    /// <summary>
    /// A LocalizedString is assigned to a string field here, so it is converted implicitly to
    /// string when the datum is constructed.
    /// </summary>
    private string _displayName = new LocalizedString("Unknown");
    private string _displayValue = new LocalizedString("Unknown");
    private string _historicValue = new LocalizedString("Unknown");
    /// <summary>
    /// _historicComparison and _displayIcon are public fields as well as being wrapped by
    /// properties, so code can write them without going through HistoricComparison or DisplayIcon.
    /// </summary>
    public int _historicComparison;
    public Sprite _displayIcon;

    public RawStatDatum()
    {
    }

    /// <summary>
    /// Uses this datum as the owner key, so it releases only assets that were queried on its
    /// behalf.
    /// </summary>
    public void Clean()
    {
        AssetStore.Instance.ClearQueriedAssets(this);
    }

    #region IStatDatum

    public string ReuseId
    {
        get { return _reuseId; }
        set { _reuseId = value; }
    }

    public string Category
    {
        get { return _category; }
        set { _category = value; }
    }

    public int CategorySortOrder
    {
        get { return _categorySortOrder; }
        set { _categorySortOrder = value; }
    }

    public int SortOrder
    {
        get { return _sortOrder; }
        set { _sortOrder = value; }
    }

    public bool ShouldDisplay
    {
        get { return _shouldDisplay; }
        set { _shouldDisplay = value; }
    }

    public string DisplayName
    {
        get { return _displayName; }
        set { _displayName = value; }
    }

    public string DisplayValue
    {
        get { return _displayValue; }
        set { _displayValue = value; }
    }

    public string HistoricValue
    {
        get { return _historicValue; }
        set { _historicValue = value; }
    }

    public int HistoricComparison
    {
        get { return _historicComparison; }
        set { _historicComparison = value; }
    }

    public Sprite DisplayIcon
    {
        get { return _displayIcon; }
        set { _displayIcon = value; }
    }
    #endregion IStatDatum
}
