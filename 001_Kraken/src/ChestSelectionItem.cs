/*
 * Grid cell for one chest container: its art, a count or buy label, and a badge filtered by
 * instance id. A null container is drawn as an unknown chest.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChestSelectionItem : PoolableObject
{
	[Header("Components")]
	public Image displayImage;

	public Text countText;

	public ChestBadgeDriver badgeDriver;

	[Space]
	public Color normalColor;

	public Color zeroColor;

	public string buyText;

	protected AssetStore assetStore
	{
		get
		{
			return AssetStore.Instance;
		}
	}

	public void Setup(UserRewardContainer userRewardContainer)
	{
		// Null shows the default chest and the Unknown label, and clears the badge with -1.
		if (userRewardContainer == null)
		{
			AssetStore.Instance.GetDefaultChestSprite(this, delegate(Sprite chestSprite)
			{
				displayImage.sprite = chestSprite;
			});
			countText.text = new LocalizedString("Unknown");
			countText.color = zeroColor;
			badgeDriver.FilterId = -1;
		}
		else
		{
			AssetStore.Instance.GetChestSpriteAsync(this, userRewardContainer.RewardContainer.displayedAsset, delegate(Sprite chestSprite)
			{
				displayImage.sprite = chestSprite;
			});
			// Example: count 2 shows 2; count 0 with a cost shows the buy text; count 0 without a
			// cost shows 0 in the zero colour.
			if (userRewardContainer.count > 0)
			{
				countText.text = $"{userRewardContainer.count}";
				countText.color = normalColor;
			}
			else if (userRewardContainer.RewardContainer.costPoints > 0)
			{
				countText.text = buyText;
				countText.color = normalColor;
			}
			else
			{
				countText.text = $"{userRewardContainer.count}";
				countText.color = zeroColor;
			}
			badgeDriver.FilterId = userRewardContainer.instanceId;
		}
	}

	public override bool Destroy()
	{
		// Drops the asset queries made for this cell before it returns to the pool.
		assetStore.ClearQueriedAssets(this);
		displayImage.sprite = null;
		return base.Destroy();
	}
}
