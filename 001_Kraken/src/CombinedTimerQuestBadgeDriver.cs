/*
 * Merges city and clan quest badge counts. The clan count is added only when the player is in a
 * group or has an ongoing clan quest. Quest info and group info changes both trigger a recount,
 * and each recount also sets the controller's display mode.
 */
using UnityEngine;
using JALMELIO.Observation;

public class CombinedTimerQuestBadgeDriver : AbstractBadgeDriver
{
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
        int count;
        int cityBadgeCount = Singleton<DurationQuestStore>.Instance.CityQuestBadgeCount;
        int clanBadgeCount = Singleton<DurationQuestStore>.Instance.ClanQuestBadgeCount;
        bool isInGroup = Singleton<GroupStore>.Instance.isInGroup;
        bool hasClanQuest = Singleton<DurationQuestStore>.Instance.QuestInfo.OngoingClanQuestCount > 0;
        
        // Applies when this is the controller's only driver, there is no group, no ongoing clan
        // quest and no city count, a clan count is pending, and GROUP is unfolded. For example,
        // with city 0 and clan 2, the badge shows a single flag mark.
        if (!isInGroup && !hasClanQuest && cityBadgeCount == 0 && clanBadgeCount != 0 && controller.DriversCount == 1 && UnfoldingService.IsUnfolded(UnfoldingStep.GROUP, 1))
        {
            count = 1;
            controller.DisplayAsNumber = false;
        }
        else
        {
            // For example, with city 3 and clan 2, the count is 3 outside a group and 5 inside
            // one.
            if (!isInGroup && !hasClanQuest)
            {
                count = cityBadgeCount;
            }
            else
            {
                count = cityBadgeCount + clanBadgeCount;
            }
            controller.DisplayAsNumber = true;
        }

        Show(count, null);
    }
}
