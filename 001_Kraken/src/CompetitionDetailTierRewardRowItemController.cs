/*
 * Renders one reward tier as a vertical list. It shows a points title colored by collection state,
 * pooled reward items marked as owned when collected, and a tier icon loaded asynchronously. The
 * parent row calls Setup with the shared pool before UpdateFromInfo. GetHeight lets the parent
 * size the row from the reward count alone.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

public class CompetitionDetailTierRewardRowItemController : MonoBehaviour
{
    // Dimension constants.
    public const float BASE_HEIGHT = 125f;              // Height of the score tint & space above & below the grid.
    public const float REWARD_ITEM_HEIGHT = 95;         // Source of this number is the height of the scroll info item prefab.
    /// <summary>
    /// The negative spacing overlaps neighbouring items by 3 units, and GetHeight subtracts it once
    /// per gap.
    /// </summary>
    public const float REWARD_ITEM_SPACING = -3;        // Base spacing to use between objects.

    // References to Scene Objects
    public Image icon;
    public TMP_Text title;
    public VerticalLayoutGroup rewardList;
    
    // References to Prefab Elements
    public ItemCountController competitionRewardPrefab;

    public Color collectedColor;
    public Color uncollectedColor;
    ObjectPool rewardObjectPool;

    public void Setup(ObjectPool rewardObjectPool)
    {
        this.rewardObjectPool = rewardObjectPool;
    }

    void OnDestroy()
    {
        rewardObjectPool = null;
    }

    public void Clean()
    {
        foreach (Transform o in rewardList.transform)
        {
            // Clean finds the items by walking rewardList's children, so every child there must
            // carry a RewardItemController.
            var poolable = o.gameObject.GetComponent<RewardItemController>();
            poolable.poolableObject.Destroy();
        }
        icon.sprite = null;

        AssetStore.Instance.ClearQueriedAssets(this);
    }

    public void UpdateFromInfo(CompetitionReward reward, bool collected)
    {
        // Releasing the old items first keeps a repeat call from stacking item lists.
        Clean();

        title.text = string.Format(new LocalizedString("{0} PTS"), KrakenUtility.FormatDecimal(reward.thresholdMin));
        title.color = collected ? collectedColor : uncollectedColor;
        foreach (Reward qReward in reward.rewards)
        {
            RewardItemController controller = rewardObjectPool.GetObject<RewardItemController>();
            controller.SetSize(REWARD_ITEM_HEIGHT);
            // Items show as owned exactly when the whole tier is collected.
            controller.Setup(qReward, new RewardItemController.RewardDisplayStyle(owned: collected, 
                                                                                  showAmount: false));
            controller.transform.SetParent(rewardList.transform, false);
        }

        var layout = GetComponent<LayoutElement>();
        // The height is the same static value the parent uses in its GetHeight, so the layout and
        // the table agree.
        layout.minHeight = GetHeight(reward);
        layout.preferredHeight = layout.minHeight;

        // First load the asset for the tier level
        AssetStore.Instance.GetAssetAsync<QuestRewardTierDialogAsset>(this, AssetStore.GetAssetName(AssetChannel.QuestRewardTier, "Dialog", reward.properties.assetName),
            (QuestRewardTierDialogAsset tierConfig) =>
        {
            // A null config leaves the icon unset, because Clean has already cleared it.
            if (tierConfig != null)
            {
                icon.sprite = tierConfig.rewardPanelDisplayIcon;
            }
        });
    }

    public static float GetHeight(CompetitionReward reward)
    {
        // Three rewards give 125+285-6=404, and one reward gives 220. Zero rewards give
        // 125+0+3=128.
        return BASE_HEIGHT + (reward.rewards.Count * REWARD_ITEM_HEIGHT) + ((reward.rewards.Count - 1) * REWARD_ITEM_SPACING);
    }
}
