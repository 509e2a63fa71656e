/*
 * Counts actionable heroes for a badge, but only after the HERO unfolding step is reached and
 * while no hero progress timer runs. Otherwise the shown count is 0. Before the step, it observes
 * the HERO unfolding key, and OnUnfoldingUpdate removes that observer and recounts once the step
 * is reached. Changes to heroes, tier timers and rank timers all trigger a recount.
 */
using UnityEngine;
using JALMELIO.Observation;

public class DragonBadgeDriver : AbstractBadgeDriver
{
    public override void StartObserving()
    {
        base.StartObserving();
        Singleton<HeroStore>.Instance.userHeroes.Observe(UpdateBadge);
        Singleton<HeroStore>.Instance.heroTierTimers.Observe(UpdateBadge);
        Singleton<HeroStore>.Instance.heroRankTimers.Observe(UpdateBadge);
        UpdateBadge();
    }

    public override void StopObserving()
    {
        base.StopObserving();
        Singleton<HeroStore>.Instance.userHeroes.RemoveObservation(UpdateBadge);
        Singleton<HeroStore>.Instance.heroTierTimers.RemoveObservation(UpdateBadge);
        Singleton<HeroStore>.Instance.heroRankTimers.RemoveObservation(UpdateBadge);
    }

    public override void UpdateBadge()
    {
        int count = 0;
        if (UnfoldingService.IsUnfolded(UnfoldingStep.HERO, 1))
        {
            // A running progress timer suppresses the whole count, not just the hero it belongs
            // to.
            if (!Singleton<HeroStore>.Instance.IsProgressTimerRunning())
            {
                foreach (UserHero userHero in Singleton<HeroStore>.Instance.userHeroes.Values)
                {
                    if (userHero.IsActionable())
                    {
                        count++;
                    }
                }
            }
        }
        else
        {
            Singleton<UnfoldingStore>.Instance.userUnfoldings.ObserveKey(UnfoldingStep.HERO, OnUnfoldingUpdate);
        }

        // Show runs on every path, so the badge reads 0 while the step is not reached or a timer
        // runs.
        Show(count, null);
    }

    public void OnUnfoldingUpdate(int oldValue, int newValue)
    {
        if (UnfoldingService.IsUnfolded(UnfoldingStep.HERO, 1))
        {
            // Removes the observer before recounting; the recount takes the unfolded branch and
            // does not register it again.
            Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.HERO, OnUnfoldingUpdate);
            UpdateBadge();
        }
    }
}
