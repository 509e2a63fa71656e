/*
 * Tracks a hero tier-up timer from a HeroTierTimer model, requesting a hero icon when the hero
 * type or target tier changes. The icon is requested at the hero's current rank from HeroStore,
 * not at the target tier value. Speedup text takes the tier name from the tech tree's heroTiers
 * table by hero type and target tier. Help can be requested for this timer.
 */
using System.Collections.Generic;
using UnityEngine;

public class HeroTierTimerTracker : AbstractTimerTracker
{
    #region members

    protected HeroTierTimer model;

    #endregion

    public HeroTierTimerTracker(int id, HeroTierTimer model)
        : base(id, TimerType.HERO_TIER)
    {
        this.UpdateModel(model);
    }

    public HeroTierTimer Model
    {
        get { return this.model; }
    }

    public override bool UpdateModel(object model)
    {
        HeroTierTimer htModel = (HeroTierTimer)model;
        if (htModel != null)
        {
            if (this.model == null || htModel.heroType != this.model.heroType 
                || htModel.expectedValue != this.model.expectedValue)
            {
                // A hero absent from userHeroes leaves userHero null, so the icon request falls
                // back to rank 1.
                UserHero userHero = null;
                HeroStore.Instance.userHeroes.TryGetValue(htModel.heroType, out userHero);

                AssetStore.Instance.ClearQueriedAssets(this);
                AssetStore.Instance.GetHeroListAssetAsync(this, htModel.heroType, (userHero != null ? userHero.heroRank : 1), OnIconUpdate);
            }
        }

        // The model is stored only after the comparison above, because that comparison reads the
        // previous model.
        this.model = htModel;
        return base.UpdateModel(model);
    }

    public override object[] GetSpeedupFormatParameters()
    {
        if (this.model != null)
        {
            HeroTier tier = null;
            
            var tiers = TechTreeStore.Instance.techTree.heroTiers;
            Dictionary<int, HeroTier> rankTiers;
            if (tiers.TryGetValue(this.model.heroType, out rankTiers))
            {
                rankTiers.TryGetValue(this.model.expectedValue, out tier);
            }
          
            string heroName = tier != null ? tier.name : (string)new LocalizedString("Unknown"); 
            return new object[] { heroName, this.model.expectedValue };
        }

        // With no model, the text falls back to the localized Unknown and the string "1".
        return new object[] { new LocalizedString("Unknown"), "1" };
    }

    public override int GetDuration()
    {
        return this.model != null ? this.model.completionDate - this.model.startDate : 1;
    }

    public override bool IsStarted()
    {
        return this.model != null;
    }

    public override bool CanBeHelped()
    {
        // Help is offered only if none has been requested yet and TimerService allows it.
        return !this.model.helpRequested && TimerService.CanRequestHelp();
    }

    public override int FreeStateTime()
    {
        int freePeriodSeconds = (int)AttributeStore.Instance.Query(AttributeType.FREE_SPEEDUP_PERIOD);
        return this.model.completionDate - freePeriodSeconds;
    }

    public override int FinishTime()
    {
        return this.model.completionDate;
    }
}
