/*
 * Implements IStatDatum as a category header entry that carries only the category name, always
 * displays, and reports zero for every sort and comparison value.
 */
using UnityEngine;

public class CategoryStatDatum : IStatDatum {
    private string categoryName;

    public CategoryStatDatum(string categoryName) {
        this.categoryName = categoryName;
    }

    public bool ShouldDisplay {
        get { return true; }
    }

    public string DisplayName {
        get { return this.categoryName; }
    }

    /// <summary>
    /// Unlike DisplayName and Category, a null name falls back to an empty string here.
    /// </summary>
    public string DisplayValue {
        get { return this.categoryName ?? string.Empty; }
    }

    public string HistoricValue {
        get { return string.Empty; }
    }

    public int HistoricComparison {
        get { return 0; }
    }

    public Sprite DisplayIcon {
        get { return null; }
    }

    /// <summary>
    /// Every instance returns the same id, whatever its name.
    /// </summary>
    public string ReuseId {
        get { return "category"; }
    }

    public string Category {
        get { return this.categoryName; }
    }

    public int CategorySortOrder {
        get { return 0; }
    }

    public int SortOrder {
        get { return 0; }
    }

    public void Clean() {
        // Do nothing...
    }
}
