/*
 * Counts chests for a badge. It adds up the stored chests, then the locked chests that are
 * collectable, then one more when the filtered chest is locked and unlocking is available. A
 * filter id of 0 counts every chest; any other id counts only chests with that instance id. The
 * count is redone on any change to the three observed chest collections, and when FilterId changes
 * while observing. The result is passed with the current Count through the toast restriction check
 * before it is shown.
 */
using JALMELIO;

public class ChestBadgeDriver : AbstractBadgeDriver
{
    private int _filterId;

    public int FilterId
    {
        get
        {
            return _filterId;
        }
        set
        {
            _filterId = value;
            // When not observing, StartObserving will count with the new filter anyway.
            if (observing)
            {
                UpdateBadge();
            }
        }
    }

    protected override void Awake()
    {
        base.Awake();
    }

    public override void StartObserving()
    {
        base.StartObserving();
        Singleton<ChestStore>.Instance.chests.Observe(UpdateBadge);
        Singleton<ChestStore>.Instance.lockedChests.Observe(UpdateBadge);
        Singleton<ChestStore>.Instance.unlockings.Observe(UpdateBadge);

        UpdateBadge();
    }

    public override void StopObserving()
    {
        base.StopObserving();
        Singleton<ChestStore>.Instance.chests.RemoveObservation(UpdateBadge);
        Singleton<ChestStore>.Instance.lockedChests.RemoveObservation(UpdateBadge);
        Singleton<ChestStore>.Instance.unlockings.RemoveObservation(UpdateBadge);
    }

    public override void UpdateBadge()
    {
        int count = 0;
        foreach (UserRewardContainer container in Singleton<ChestStore>.Instance.chests.Values)
        {
            if (_filterId == 0 || container.instanceId == _filterId)
            {
                count += container.count;
            }
        }
        
        foreach (UserRewardContainer container in Singleton<ChestStore>.Instance.lockedChests.Values)
        {
            // Only collectable locked chests add their count; chests in other states are skipped.
            if (container.state != null && container.state == UserRewardContainer.State.COLLECTABLE)
            {
                if (_filterId == 0 || container.instanceId == _filterId)
                {
                    count += container.count;
                }
            }
        }

        UserRewardContainer lockedChest;
        // Applies only with a filter set. For example, with filter 7, unlocking available, and
        // locked chest 7 in the LOCKED state, the count gains 1.
        if (_filterId != 0 && Singleton<ChestStore>.Instance.UnlockingAvailable() && Singleton<ChestStore>.Instance.lockedChests.TryGetValue(_filterId, out lockedChest) && lockedChest.state != null && lockedChest.state == UserRewardContainer.State.LOCKED)
        {
            count += 1;
        }

        count = ValidateToastRestrictedValue(count, ToastType.UnlockingComplete, Count);
        Show(count, null);
    }
}
