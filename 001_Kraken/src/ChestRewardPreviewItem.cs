/*
 * Pooled row that previews one chest reward: an icon loaded asynchronously plus two text lines.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChestRewardPreviewItem : PoolableObject
{
	public Image rewardSprite;

	public Text majorText;

	public Text minorText;

	protected AssetStore assetStore
	{
		get
		{
			return AssetStore.Instance;
		}
	}

	public void Setup(RewardDescription model)
	{
		assetStore.GetRewardIconAssetAsync(this, model.rewardType, model.rewardAssetId, SizeVarientSprite.Size.SMALL, delegate(Sprite sprite)
		{
			rewardSprite.sprite = sprite;
		}, true);
		majorText.text = model.majorText;
		minorText.text = model.minorText;
	}

	public override bool Destroy()
	{
		// Clears the asset queries made for this row, and its sprite, before the row returns to
		// the pool.
		assetStore.ClearQueriedAssets(this);
		rewardSprite.sprite = null;
		return base.Destroy();
	}
}
