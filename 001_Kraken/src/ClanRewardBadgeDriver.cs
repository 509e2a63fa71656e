/*
 * Shows the clan reward badge count, but only after the CHEST unfolding step has been reached.
 * Until then, UpdateBadge leaves the shown value alone and observes that unfolding key instead.
 * OnUnfoldingUpdate removes the key observer once the step is reached and shows the count. Later
 * changes arrive through the chests observation.
 */
using UnityEngine;
using JALMELIO.Observation;

public class ClanRewardBadgeDriver : AbstractBadgeDriver
{
    public override void StartObserving()
    {
        base.StartObserving();
        Singleton<ClanRewardStore>.Instance.chests.Observe(UpdateBadge);
        UpdateBadge();
    }

    public override void StopObserving()
    {
        base.StopObserving();
        Singleton<ClanRewardStore>.Instance.chests.RemoveObservation(UpdateBadge);
    }

    public override void UpdateBadge()
    {
        if (!UnfoldingService.IsUnfolded(UnfoldingStep.CHEST, 1))
        {
            Singleton<UnfoldingStore>.Instance.userUnfoldings.ObserveKey(UnfoldingStep.CHEST, OnUnfoldingUpdate);
        }
        else
        {
            Show(Singleton<ClanRewardStore>.Instance.ClanRewardBadgeCount, null);
        }
    }

    public void OnUnfoldingUpdate(int oldValue, int newValue)
    {
        if (UnfoldingService.IsUnfolded(UnfoldingStep.CHEST, 1))
        {
            // Unregisters before showing, so the key observer stops firing once the step is
            // reached.
            Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.CHEST, OnUnfoldingUpdate);

            Show(Singleton<ClanRewardStore>.Instance.ClanRewardBadgeCount, null);
        }
    }
}
