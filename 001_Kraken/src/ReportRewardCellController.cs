/*
 * Shows one reward in a pooled report cell at a fixed size of 100, marked as owned and, when
 * inventoryFull is passed, as full.
 */
using UnityEngine;

public class ReportRewardCellController : PoolableObject
{
    private static float REWARD_ITEM_SIZE = 100f;

    [Header("Components")]
    public RewardItemController rewardItemController;

    public void Setup(Reward reward, bool inventoryFull = false)
    {
        rewardItemController.SetSize(REWARD_ITEM_SIZE);
        rewardItemController.Setup(reward, new RewardItemController.RewardDisplayStyle(false, true, inventoryFull));
    }
}
