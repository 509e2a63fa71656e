/*
 * Shows a training badge only while the player can train: the troop count is below the queried
 * troop cap and at least one owned building of type 4 exists. Changes to trainings, city troops,
 * marching troops, the cap attribute and lands all lead into OnTroopUpdate. It recomputes the
 * result and refreshes the badge only when that result flips. StartObserving subscribes and runs a
 * first pass, and StopObserving removes the same handlers.
 */
using System.Collections.Generic;

public class TrainingBadgeDriver : TimerBadgeDriver
{
    private bool canTrain = false;
    private bool hasBuilding = false;

    public override void UpdateTrackedTypes()
    {
        trackedTypes = new TimerType[] { TimerType.TRAINING };
        badgeCompletedTimers = false;
        badgeOnUnstartedTimers = false;
        badgeAllUnstartedTimers = false;
        badgeOnEmptyTimers = true;
        sumBadgeCounts = false;
    }

    public override void StartObserving()
    {
        base.StartObserving();
        Singleton<TroopStore>.Instance.troopTrainings.Observe(OnTroopUpdate);
        Singleton<TroopStore>.Instance.cityTroops.Observe(OnTroopUpdate);
        Singleton<TroopStore>.Instance.marchTroops.Observe(OnTroopUpdate);
        Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.TROOP_CAP_ADDITION, OnCapUpdate);
        Singleton<LandStore>.Instance.lands.Observe(OnLandsUpdate);

        // first-time setup
        OnTroopUpdate();
        // Runs after OnTroopUpdate, whose first pass still sees hasBuilding as false; this call
        // sets hasBuilding and checks again.
        OnLandsUpdate();
    }

    public override void StopObserving()
    {
        base.StopObserving();
        Singleton<TroopStore>.Instance.troopTrainings.RemoveObservation(OnTroopUpdate);
        Singleton<TroopStore>.Instance.cityTroops.RemoveObservation(OnTroopUpdate);
        Singleton<TroopStore>.Instance.marchTroops.RemoveObservation(OnTroopUpdate);
        Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.TROOP_CAP_ADDITION, OnCapUpdate);
        Singleton<LandStore>.Instance.lands.RemoveObservation(OnLandsUpdate);
    }

    public void OnTroopUpdate()
    {
        ulong max = (ulong)Singleton<AttributeStore>.Instance.Query(AttributeType.TROOP_CAP);
        // For example, a cap of 500 with 480 troops and the building gives true, while 500 troops
        // gives false because the comparison is strict.
        bool canTrain = (max > Singleton<TroopStore>.Instance.GetTroopCount()) && hasBuilding;
        if (canTrain != this.canTrain)
        {
            this.canTrain = canTrain;
            UpdateBadge();
        }
    }

    public void OnCapUpdate(object oldValue, object newValue)
    {
        OnTroopUpdate();
    }

    public void OnLandsUpdate()
    {
        Dictionary<int, int> typeCounts = Singleton<LandStore>.Instance.GetOwnedBuildingTypeCounts();
        hasBuilding = typeCounts.ContainsKey(4) && typeCounts[4] > 0;
        OnTroopUpdate();
    }

    public override void UpdateBadge()
    {
        // The base timer count is used only while training is possible and then passes the toast
        // restriction check; a zero count skips that check.
        int count = canTrain ? GetBadgeCount() : 0;

        if (count > 0)
        {
            count = ValidateToastRestrictedValue(count, ToastType.TroopTrainingComplete);
        }

        Show(count);
    }
}
