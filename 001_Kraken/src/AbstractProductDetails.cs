/*
 * Base data for a store product: text, layout assets, colours, an optional value badge and the
 * rewards it grants. Subclasses may override both reward accessors, and products sort by category,
 * then by index.
 */
using System;
using System.Linq;
using System.Collections.Generic;

public abstract class AbstractProductDetails : IComparable
{
    public string productId;
    public string productName;
    public string productDescription;
    public string productTagline;
    public string contentTitle;

    public StoreProductType productType;
	public int sortingCategory;
    public int sortingIndex;

    public string backgroundAsset;
    public string titleAsset;
    public string iconAsset;
    public string revealAsset;
    public int titleTopColor;
    public int titleBottomColor;
    public bool titleInBackground;

    public float? valueBadge;

    public List<RewardDescription> rewardDescriptions;

    /// <summary>
    /// Converts each RewardDescription to Reward with its explicit cast, giving a new list in the
    /// same order.
    /// </summary>
    public virtual List<Reward> AsRewardList()
    {
        return rewardDescriptions.Select((rd) => (Reward) rd).ToList();
    }

    public virtual List<RewardDescription> AsRewardDescriptionList()
    {
        return rewardDescriptions;
    }

    /// <summary>
    /// A null or non-product argument compares as equal (0). Otherwise category decides first.
    /// Example: category 1 index 5 against category 1 index 2 returns a positive value, so it sorts
    /// later.
    /// </summary>
    int IComparable.CompareTo(object other)
    {
        if (other == null || !(other is AbstractProductDetails))
        {
            return 0;
        }

        AbstractProductDetails pd = (AbstractProductDetails) other;
        
        int result = this.sortingCategory.CompareTo(pd.sortingCategory);
        if (result != 0)
        {
            return result;
        }

        return this.sortingIndex.CompareTo(pd.sortingIndex);
    }
}
