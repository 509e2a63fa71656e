/*
 * Tracks a hero rank-up timer from a HeroRankTimer model and keeps the tracker's hero icon request
 * in step with that model. UpdateModel compares the incoming hero type and target rank with the
 * current model to decide whether a new icon is needed, and only then stores the model. Speedup
 * text names the rank from the tech tree's heroRanks table, looked up first by hero type and then
 * by target rank.
 */
using System.Collections.Generic;
using UnityEngine;

public class HeroRankTimerTracker : AbstractTimerTracker
{
    #region members

    protected HeroRankTimer model;

    #endregion

    public HeroRankTimerTracker(int id, HeroRankTimer model)
        : base(id, TimerType.HERO_RANK)
    {
        this.UpdateModel(model);
    }

    public HeroRankTimer Model
    {
        get { return this.model; }
    }

    public override bool UpdateModel(object model)
    {
        HeroRankTimer hrModel = (HeroRankTimer)model;
        if (hrModel != null)
        {
            // This comparison must run before the model is replaced. A first model, or a change of
            // hero or target rank, clears this tracker's earlier asset queries and requests the
            // matching hero list asset, with OnIconUpdate as the callback.
            if (this.model == null || hrModel.heroType != this.model.heroType 
                || hrModel.expectedValue != this.model.expectedValue)
            {
                AssetStore.Instance.ClearQueriedAssets(this);
                AssetStore.Instance.GetHeroListAssetAsync(this, hrModel.heroType, hrModel.expectedValue, OnIconUpdate);
            }
        }

        this.model = hrModel; 
        return base.UpdateModel(model);
    }

    public override object[] GetSpeedupFormatParameters()
    {
        if (this.model != null)
        {
            HeroRank rank = null;
            
            var ranks = TechTreeStore.Instance.techTree.heroRanks;
            Dictionary<int,HeroRank> phaseRanks;
            if (ranks.TryGetValue(this.model.heroType, out phaseRanks))
            {
                phaseRanks.TryGetValue(this.model.expectedValue, out rank);
            }
          
            // A missing hero type or rank entry falls back to the localized "Unknown" text.
            string heroName = rank != null ? rank.name : (string)new LocalizedString("Unknown");
            return new object[] { heroName, this.model.expectedValue };
        }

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
        return false;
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
