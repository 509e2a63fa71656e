/*
 * Row data for a stat list: category and item sort orders, a display flag, texts, a historic value
 * with comparison, an icon and cleanup.
 */
using Newtonsoft.Json;
using UnityEngine;

public interface IStatDatum
{
    string ReuseId { get; }
    string Category { get; }
    int CategorySortOrder { get; }
    int SortOrder { get; }
    bool ShouldDisplay { get; }
    string DisplayName { get; }
    string DisplayValue { get; }
    string HistoricValue { get; }
    int HistoricComparison { get; }
    Sprite DisplayIcon { get; }

    void Clean();
}
