/// <summary>
/// Holds a store category's display data and its ordering: higher categoryType comes first, then
/// ascending sortingCategory, and a null other sorts after this one.
/// </summary>
public class StoreSortingCategory : System.IComparable<StoreSortingCategory>
{
    // Derived from server. Changes should be coordinated.
    public enum CategoryType: int
    {
        BASIC = 0,
        LIMITED = 100
    }

    public int sortingCategory;
    public string categoryName;
    public string categoryDescription;
    public int categoryType;
    public string bannerAsset;
    public int titleTopColor;
    public int titleBottomColor;

    public int CompareTo(StoreSortingCategory other)
    {
        if (other == null)
        {
            return -1;
        }
            
        StoreSortingCategory orderOther = other;

        // Currently, LIMITED categories come first
        int result = this.categoryType.CompareTo(orderOther.categoryType);
        if (result != 0)
        {
            // Negating flips the type order, so LIMITED (100) precedes BASIC (0). For this LIMITED
            // against BASIC, CompareTo is positive, and the negated result sorts this first.
            return -result;
        }

        return this.sortingCategory.CompareTo(orderOther.sortingCategory);
    }
}
