/*
 * A table cell with one row item per reward tier. Each item is made from a prefab, handed the
 * shared reward pool and told whether the user has collected that level. Rewards and user data are
 * cached so OnEnable can rebuild the cell. GetHeight returns the tallest tier so every tier fits.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Tacticsoft;

    
public class CompetitionDetailTierRewardsRowController : TableViewCell
{
    public CompetitionDetailTierRewardRowItemController rowControllerPrefab;

    /// <summary>
    /// Enumerated again by OnEnable, so a lazy sequence is re-evaluated on each rebuild.
    /// </summary>
    IEnumerable<CompetitionReward> rewards;
    UserCompetition userCompetition;

    ObjectPool rewardObjectPool;

    public void Setup(ObjectPool rewardObjectPool)
    {
        this.rewardObjectPool = rewardObjectPool;
    }

    void OnDestroy()
    {
        rewardObjectPool = null;
    }

    public override void StoreForReuse()
    {
        base.StoreForReuse();

        // Nulling both fields stops OnEnable from rebuilding a cell that is stored for reuse.
        rewards = null;
        userCompetition = null;
        Clean();
    }

    public override void Clean()
    {
        base.Clean();

        // Clean current items in the table.
        foreach (Transform rowObject in transform)
        {
            GameObject o = rowObject.gameObject;
            var rowController = o.GetComponent<CompetitionDetailTierRewardRowItemController>();
            if (rowController != null)
            {
                // Lets the row item release its pooled rewards before Destroy takes the row and
                // its children down.
                rowController.Clean();
            }

            Destroy(o);
        }
    }

    void OnEnable()
    {
        if (rewards != null && userCompetition != null)
        {
            UpdateWithRewards(rewards, userCompetition);
        }
    }

    public void UpdateWithRewards(IEnumerable<CompetitionReward> rewards, UserCompetition userCompetition)
    {
        // The cell's Clean leaves these fields untouched, so they survive the Clean call just
        // below.
        this.rewards = rewards;
        this.userCompetition = userCompetition;

        Clean();

        // Create rows.
        foreach (var reward in rewards)
        {
            var newRewardTier = Instantiate(rowControllerPrefab, transform, false);
            newRewardTier.Setup(rewardObjectPool);

            // check if the user has collected the reward in the level
            bool collected = userCompetition != null && userCompetition.levelsCollected.Contains(reward.level);
            newRewardTier.UpdateFromInfo(reward, collected);
        }
    }

    public static float GetHeight(IEnumerable<CompetitionReward> rewards)
    {
        float maxHeight = 0f;
        foreach (var reward in rewards)
        {
            // For tiers with 1 and 3 rewards, the heights are 220 and 404, so the cell uses 404.
            float height = CompetitionDetailTierRewardRowItemController.GetHeight(reward);
            if (height > maxHeight)
            {
                maxHeight = height;
            }
        }
        // An empty sequence gives 0.
        return maxHeight;
    }
}
