/*
 * Builds a RawStatDatum through chained setters. Start creates the builder together with its
 * single datum. Each Set method writes one property and returns the builder, and Build hands back
 * that same datum as IStatDatum. Build makes no copy, so setter calls made after Build still
 * change a datum that was already returned. Any property that is never set keeps the RawStatDatum
 * default.
 */
using UnityEngine;

public class RawStatDatumBuilder
{
    private RawStatDatum currentDatum;

    /// <summary>
    /// The constructor is private, so builders come only from Start, and each builder owns exactly
    /// one fresh datum.
    /// </summary>
    private RawStatDatumBuilder()
    {
        currentDatum = new RawStatDatum();
    }

    public static RawStatDatumBuilder Start()
    {
        return new RawStatDatumBuilder();
    }

    public RawStatDatumBuilder SetReuseId(string value)
    {
        currentDatum.ReuseId = value;
        return this;
    }

    public RawStatDatumBuilder SetCategory(string value)
    {
        currentDatum.Category = value;
        return this;
    }

    public RawStatDatumBuilder SetCategorySortOrder(int value)
    {
        currentDatum.CategorySortOrder = value;
        return this;
    }

    public RawStatDatumBuilder SetSortOrder(int value)
    {
        currentDatum.SortOrder = value;
        return this;
    }

    public RawStatDatumBuilder SetShouldDisplay(bool value)
    {
        currentDatum.ShouldDisplay = value;
        return this;
    }

    public RawStatDatumBuilder SetDisplayName(string value)
    {
        currentDatum.DisplayName = value;
        return this;
    }

    /// <summary>
    /// Writes the same string to both DisplayValue and HistoricValue. The order of calls matters: a
    /// later SetDisplayValue or SetHistoricValue overrides just one of the two, while calling
    /// SetValues after them overwrites both.
    /// </summary>
    public RawStatDatumBuilder SetValues(string value)
    {
        currentDatum.DisplayValue = value;
        currentDatum.HistoricValue = value;
        return this;
    }

    public RawStatDatumBuilder SetDisplayValue(string value)
    {
        currentDatum.DisplayValue = value;
        return this;
    }

    public RawStatDatumBuilder SetHistoricValue(string value)
    {
        currentDatum.HistoricValue = value;
        return this;
    }

    public RawStatDatumBuilder SetHistoricComparison(int value)
    {
        currentDatum.HistoricComparison = value;
        return this;
    }

    public RawStatDatumBuilder SetDisplayIcon(Sprite value)
    {
        currentDatum.DisplayIcon = value;
        return this;
    }

    public IStatDatum Build()
    {
        return currentDatum;
    }
}
