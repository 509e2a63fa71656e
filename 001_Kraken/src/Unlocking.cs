/*
 * Unlock timer for a reward container.
 */
using JALMELIO.Extension;

public class Unlocking {
    public int rewardContainerInstanceId;
    public int startDate;
    public int completionDate;

    /// <summary>
    /// Looked up by instance id in the chest store's locked chests on every read.
    /// </summary>
    public UserRewardContainer Chest {
        get {
            return Singleton<ChestStore>.Instance.lockedChests.GetValueOrDefault(rewardContainerInstanceId);
        }
    }
}
