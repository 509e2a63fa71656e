/*
 * Describes an in-app purchase product and flattens what it grants into rewards. Both overrides
 * build one list in the same order: jewels from productPoints, then productItemList entries, then
 * productAppItemList entries, then the inherited rewardDescriptions. Index i in one list therefore
 * matches index i in the other.
 */
using System;
using System.Collections.Generic;

public class AppStoreProductDetails : AbstractPromoProductDetails
{
	public class Item
	{
		public int itemId;
		public long itemCount;
	}

	public class AppItem
	{
		public Reward itemData;
	}

	public int productBalance;
	public int productPoints;
	public List<Item> productItemList;
    public List<AppItem> productAppItemList;

    /// <summary>
    /// Points of zero or below add no jewel entry, and null item lists are skipped;
    /// rewardDescriptions is read without a null check. Example: 50 points and one item give a
    /// jewel reward of 50, then the item reward, then the descriptions.
    /// </summary>
    public override List<Reward> AsRewardList()
    {
        List<Reward> result = new List<Reward>();

        if (productPoints > 0)
        {
            result.Add(new Reward(Reward.Type.JEWEL, 0, productPoints));
        }

        if (productItemList != null)
        {
            for (int i = 0; i < productItemList.Count; i++)
            {
                Item item = productItemList[i];
                // itemCount is a long and is cast to int for Reward.
                result.Add(new Reward(Reward.Type.ITEM, item.itemId, (int)item.itemCount));
            }
        }

        if (productAppItemList != null)
        {
            for (int i = 0; i < productAppItemList.Count; i++)
            {
                AppItem item = productAppItemList[i];
                result.Add(item.itemData);
            }
        }

        foreach (RewardDescription rewardDescription in rewardDescriptions)
        {
            result.Add((Reward)rewardDescription);
        }

        return result;
    }

    public override List<RewardDescription> AsRewardDescriptionList()
    {
        List<RewardDescription> result = new List<RewardDescription>();

        if (productPoints > 0)
        {
            result.Add(new RewardDescription(Reward.Type.JEWEL, 0, null, null, productPoints, productPoints));
        }

        if (productItemList != null)
        {
            for (int i = 0; i < productItemList.Count; i++)
            {
                Item item = productItemList[i];
                result.Add(new RewardDescription(Reward.Type.ITEM, item.itemId, null, null, item.itemCount, item.itemCount));
            }
        }

        if (productAppItemList != null)
        {
            for (int i = 0; i < productAppItemList.Count; i++)
            {
                AppItem item = productAppItemList[i];
                result.Add(item.itemData.AsRewardDescription());
            }
        }

        // Inherited descriptions are appended unchanged after the entries built above.
        result.AddRange(rewardDescriptions);

        return result;
    }
}
