/*
 * A table cell that shows one competition reward tier. It fills a grid with reward items borrowed
 * from a shared object pool, styles its background and icon from a tier asset that loads
 * asynchronously, and sizes itself from the reward count. Setup must hand over the pool before
 * UpdateWithInfo runs, because every grid item comes from it. Clean returns the borrowed items and
 * drops queried assets. StoreForReuse clears the cached reward, so OnEnable will not rebuild a
 * recycled cell.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Tacticsoft;

public class CompetitionDetailLeaderboardsRewardsRowController : TableViewCell
{
    // Dimension constants.
    public const float MIN_HEIGHT = 160;        // Height with 1 element in it.
    public const float BASE_HEIGHT = 50;        // Height of the top bar + space above & below the grid
    public const float REWARD_ITEM_HEIGHT = 95; // Source of this number is the height of the scroll info item prefab.
    public const float REWARD_ITEMS_PER_ROW = 3; // Grid dimensions
    /// <summary>
    /// The negative value makes consecutive rows overlap by 3 units, and GetHeight subtracts it
    /// once per gap between rows.
    /// </summary>
    public const float REWARD_ITEM_SPACING = -3;// Spacing to use between objects.

    // References to Scene Objects
    public Image background;
    public ColorGradient backgroundGradient;
    public Image iconBackground;
    public Image icon;

    public GridLayoutGroup rewardGrid;
    public Image rankRangeBackground;
    public Text rankRange;

    // References to Prefab Elements
    public ItemCountController competitionRewardPrefab;

    // Tree data
    CompetitionReward competitionReward;

    ObjectPool rewardObjectPool;
    /// <summary>
    /// Records exactly the pooled items this cell borrowed, so that Clean can release those and no
    /// others.
    /// </summary>
    List<RewardItemController> rewardObjectsUsed = new List<RewardItemController>();

    public void Setup(ObjectPool rewardObjectPool)
    {
        this.rewardObjectPool = rewardObjectPool;
    }

    void OnDestroy()
    {
        rewardObjectPool = null;
    }

    public override void Clean()
    {
        foreach (var controller in rewardObjectsUsed)
        {
            // Each item is released through its poolableObject handle, and the list is then
            // cleared, so a second Clean releases nothing twice.
            controller.poolableObject.Destroy();
        }
        rewardObjectsUsed.Clear();

        icon.sprite = null;
        iconBackground.sprite = null;

        AssetStore.Instance.ClearQueriedAssets(this);

        base.Clean();
    }

    void OnEnable()
    {
        // Re-renders from the cached reward when the cell is re-enabled; after StoreForReuse the
        // reward is null and the cell stays empty.
        if (competitionReward != null)
        {
            UpdateWithInfo(competitionReward);
        }
    }

    public override void StoreForReuse()
    {
        base.StoreForReuse();

        competitionReward = null;
        Clean();
    }

    public void UpdateWithInfo(CompetitionReward reward)
    {
        // Releasing the previous items first keeps repeated calls from stacking grids of reward
        // items.
        Clean();

        competitionReward = reward;

        foreach (Reward qReward in reward.rewards)
        {
            RewardItemController controller = rewardObjectPool.GetObject<RewardItemController>();
            controller.SetSize(REWARD_ITEM_HEIGHT);
            controller.Setup(qReward, new RewardItemController.RewardDisplayStyle(owned: false, 
                                                                                  showAmount: false));
            controller.transform.SetParent(rewardGrid.transform,false);
            
            rewardObjectsUsed.Add(controller);
        }

        // The rank range stays hidden unless the tier config arrives and has displayRankRangeText
        // set, so a null config leaves it hidden.
        rankRangeBackground.gameObject.SetActive(false);
        AssetBundleService.GetQuestRewardTierDialogAssetAsync(this, reward.properties.assetName, (QuestRewardTierDialogAsset tierConfig) =>
        {
            if (tierConfig != null)
            {
                background.sprite = tierConfig.backgroundBevelOverlay;
                backgroundGradient.SetGradient(tierConfig.backgroundGradientTop, tierConfig.backgroundGradientBottom);
                icon.sprite = tierConfig.rewardPanelDisplayIcon;
                iconBackground.sprite = tierConfig.background;

                if (tierConfig.displayRankRangeText)
                {
                    rankRangeBackground.gameObject.SetActive(true);
                    // With min 1 and max 10 the text is "1-10"; when max is null or equals min, as
                    // with 5 and 5, only "5" is shown.
                    if (reward.thresholdMax != null && (reward.thresholdMax != reward.thresholdMin))
                    {
                        rankRange.text = string.Format(new LocalizedString("{0}-{1}"), reward.thresholdMin, reward.thresholdMax);
                    }
                    else
                    {
                        rankRange.text = reward.thresholdMin.ToString();
                    }
                }
            }
        });

        var layout = GetComponent<LayoutElement>();
        // The height comes from the static GetHeight, which the table can also call before any
        // cell is built.
        layout.minHeight = GetHeight(reward);
        layout.preferredHeight = layout.minHeight;
    }

    public static float GetHeight(CompetitionReward reward)
    {
        // Count divided by the float constant gives float division. With 4 rewards there are
        // ceil(4/3)=2 rows, so 50+2*95+1*(-3)=237. With 1 reward the result is 50+95+0=145, which
        // is raised to 160. With 0 rewards it is 50+0+(-1)(-3)=53, which is also raised to 160.
        return Mathf.Max(BASE_HEIGHT + Mathf.Ceil(reward.rewards.Count / REWARD_ITEMS_PER_ROW) * REWARD_ITEM_HEIGHT + (Mathf.Ceil(reward.rewards.Count / REWARD_ITEMS_PER_ROW) - 1) * REWARD_ITEM_SPACING, MIN_HEIGHT);
    }
}
