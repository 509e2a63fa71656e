/*
 * Shows the city quest badge count from the duration quest store, recounting whenever the quest
 * info changes and once as soon as observation starts.
 */
using UnityEngine;
using JALMELIO.Observation;

public class CityTimerQuestBadgeDriver : AbstractBadgeDriver
{
    protected override void Awake()
    {
        base.Awake();
    }

    public override void StartObserving()
    {
        base.StartObserving();
        Singleton<DurationQuestStore>.Instance.observableQuestInfo.Observe(UpdateBadge);
        UpdateBadge();
    }

    public override void StopObserving()
    {
        base.StopObserving();
        Singleton<DurationQuestStore>.Instance.observableQuestInfo.RemoveObservation(UpdateBadge);
    }

    public override void UpdateBadge()
    {
        Show(Singleton<DurationQuestStore>.Instance.CityQuestBadgeCount, null);
    }
}
