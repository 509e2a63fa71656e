/*
 * Shows the clan quest badge count once the GROUP unfolding step is reached, and 0 before that. It
 * switches the controller to number display when the player is in a group or has an ongoing clan
 * quest, and to flag display otherwise. It is re-evaluated on every quest info or group info
 * change.
 */
using UnityEngine;
using JALMELIO.Observation;

public class ClanTimerQuestBadgeDriver : AbstractBadgeDriver
{
    protected override void Awake()
    {
        base.Awake();
    }

    public override void StartObserving()
    {
        base.StartObserving();
        Singleton<DurationQuestStore>.Instance.observableQuestInfo.Observe(UpdateBadge);
        Singleton<GroupStore>.Instance.groupInfo.Observe(UpdateBadge);
        UpdateBadge();
    }

    public override void StopObserving()
    {
        base.StopObserving();
        Singleton<GroupStore>.Instance.groupInfo.RemoveObservation(UpdateBadge);
        Singleton<DurationQuestStore>.Instance.observableQuestInfo.RemoveObservation(UpdateBadge);
    }

    public override void UpdateBadge()
    {
        bool isInGroup = Singleton<GroupStore>.Instance.isInGroup;
        bool hasClanQuest = Singleton<DurationQuestStore>.Instance.QuestInfo.OngoingClanQuestCount > 0;
        bool isClanUnfolded = UnfoldingService.IsUnfolded(UnfoldingStep.GROUP, 1);

        // Set before Show, so the display mode is already in place when the new count is
        // formatted.
        controller.DisplayAsNumber = isInGroup || hasClanQuest;
        Show(isClanUnfolded ? Singleton<DurationQuestStore>.Instance.ClanQuestBadgeCount : 0, null);
    }
}
