/*
 * Keeps the client-side state about the player's allies: the current Ally, the unlootable resource
 * amounts by resource type, and the ally stats held in the base class's allyStatsInfo. Server data
 * arrives three ways: through two response hooks registered in the constructor, through
 * OnGameStateUpdate, and through ally notices passed to HandleNotices. HandleNotices only acts
 * after OnScreenStarted has seen a KrakenScreenController. Changes are grouped in transactions on
 * the observable fields, so observers hear about a batch once. Each notice is applied at most
 * once, because the store tracks the newest timestamp it has handled.
 */
using JALMELIO.Observation;
using JALMELIO.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

public class AllyStore : BaseAllyStore
{
    public readonly ObservableObject<Ally> ally = new ObservableObject<Ally>();
    /// <summary>
    /// Keyed by ResourceType cast from the integer keys the server sends, and rebuilt wholesale on
    /// each update.
    /// </summary>
    public readonly ObservableDictionary<ResourceType, long> unlootableResources = new ObservableDictionary<ResourceType, long>();
    public bool keepUpdatedAllies = false;
    /// <summary>
    /// Only filled by UpdateAlly while keepUpdatedAllies is true. It is keyed by userId, so a later
    /// Ally for the same user replaces the earlier one.
    /// </summary>
    public readonly Dictionary<int, Ally> updatedAllies = new Dictionary<int, Ally>();
    /// <summary>
    /// Newest notice timestamp already applied by HandleNotices. Notices at or below it are
    /// skipped, so each is applied once per store instance.
    /// </summary>
    private int lastNoticeTimestamp = 0;
    /// <summary>
    /// Set once a KrakenScreenController starts; until then HandleNotices ignores every notice.
    /// </summary>
    protected bool gameLoaded = false;

    public AllyStore()
    {
        // Registering both observables with storeTrx ties them into the base store's transaction
        // handling.
        this.storeTrx.Add(this.ally);
        this.storeTrx.Add(this.unlootableResources);
        this.ally.val = new Ally();
        // Starts true, so stats count as stale until the first non-null AllyStatsInfo arrives.
        this.statsNeedsUpdate = true;
        this.keepUpdatedAllies = false;
        this.updatedAllies = new Dictionary<int, Ally>();
        // These hooks route server responses carrying these keys to the same update methods that
        // OnGameStateUpdate uses.
        KrakenApplication.Instance.remoteClient.AddResponseHook<AllyStatsInfo>("ally_stats_info", this, new ResponseHookCallback<AllyStatsInfo>(this.OnAllyStatsInfoUpdate), null, null);
        KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, long>>("unlootable_resources", this, new ResponseHookCallback<Dictionary<int, long>>(this.OnUnlootableResourcesUpdate), null, null);
    }

    public static AllyStore Instance
    {
        get
        {
            // Null when the registered BaseAllyStore singleton is some other subclass, since as
            // yields null on a failed cast.
            return Singleton<BaseAllyStore>._instance as AllyStore;
        }
    }

    public bool statsNeedsUpdate { get; private set; }

    public int LastViewedNoticeTimestamp
    {
        get
        {
            return PreferenceStore.Instance.lastReadAllyNoticeTime;
        }
        set
        {
            // The value only moves forward: with 100 stored, setting 90 does nothing, while
            // setting 120 stores it and tells notice observers.
            if (value <= PreferenceStore.Instance.lastReadAllyNoticeTime)
                return;
            PreferenceStore.Instance.lastReadAllyNoticeTime = value;
            Singleton<NoticeStore>.Instance.NotifyNoticeViewedObservers();
        }
    }

    public int MaxCount
    {
        get
        {
            // The attribute value is a float and the cast truncates it, so 5.9 gives 5.
            return (int) Singleton<AttributeStore>.Instance.GetValueForAttributeKey(AttributeKey.ALLY_SLOTS_ADDITION, true);
        }
    }

    public float ResourceBonusCap
    {
        get
        {
            return Singleton<AttributeStore>.Instance.GetValueForAttributeKey(AttributeKey.ALLY_RESOURCE_BONUS_CAP_ADDITION, true);
        }
    }

    public AllyStatsInfo Stats
    {
        get
        {
            return (AllyStatsInfo) this.allyStatsInfo.val;
        }
    }

    public override void OnScreenStarted(BaseScreenController screen)
    {
        base.OnScreenStarted(screen);
        if (!(screen is KrakenScreenController))
            return;
        this.gameLoaded = true;
    }

    public void OnGameStateUpdate(GameState gameState)
    {
        this.OnAllyStatsInfoUpdate(gameState.allyStatsInfo);
        this.OnUnlootableResourcesUpdate(gameState.unlootableResources);
    }

    public void OnAllyStatsInfoUpdate(AllyStatsInfo info)
    {
        if (info == null)
            return;
        // A null info leaves both the stale flag and the stored stats untouched.
        this.statsNeedsUpdate = false;
        this.allyStatsInfo.val = info;
    }

    public void OnAllyStatusPacketUpdate(AllyStatusPacket packet)
    {
        this.ally.val = packet.ally;
    }

    public void OnUnlootableResourcesUpdate(Dictionary<int, long> resources)
    {
        // BeginTransaction reports whether this call opened the transaction. The commit below only
        // runs in that case, so an outer transaction stays in charge.
        bool transactionStarted = this.unlootableResources.BeginTransaction();
        // Cleared first so that resource types missing from the new data drop out; a null
        // dictionary leaves it empty.
        this.unlootableResources.Clear();
        if (resources != null)
        {
            foreach (KeyValuePair<int, long> keyValuePair in resources)
                this.unlootableResources[(ResourceType) keyValuePair.Key] = keyValuePair.Value;
        }
        if (!transactionStarted)
            return;
        this.unlootableResources.CommitTransaction(false);
    }

    public void HandleNotices(List<Notice> notices)
    {
        bool allyTransactionStarted = this.ally.BeginTransaction();
        bool statsTransactionStarted = this.allyStatsInfo.BeginTransaction();
        bool costChanged = false;
        if (this.gameLoaded)
        {
            foreach (Notice notice in notices)
            {
                // Notices are taken in list order, so an ally notice older than one already seen
                // in the same list is skipped.
                if (notice.isAllyNotice && notice.timestamp > this.lastNoticeTimestamp)
                {
                    this.lastNoticeTimestamp = notice.timestamp;
                    if (notice.data.ContainsKey("cost"))
                    {
                        this.ally.val.cost = Convert.ToInt64(notice.data["cost"]);
                        costChanged = true;
                    }
                    if (notice.data.ContainsKey("unlootable"))
                        this.unlootableResources[ResourceType.GOLD] = Convert.ToInt64(notice.data["unlootable"]);
                    if (notice.type == NoticeType.ALLY_SOLD)
                    {
                        // Unlike cost and unlootable, count and total_cost are read without a
                        // ContainsKey check.
                        this.allyStatsInfo.val.count = Convert.ToInt32(notice.data["count"]);
                        this.allyStatsInfo.val.totalCost = Convert.ToInt64(notice.data["total_cost"]);
                        // Marks the stats stale and makes the commit below send an extra
                        // notification to stats observers.
                        this.statsNeedsUpdate = true;
                    }
                }
            }
        }
        // After each commit, observers get an extra notification when a cost changed or while
        // statsNeedsUpdate is true. The stale flag may already be true from before this call.
        if (allyTransactionStarted)
        {
            this.ally.CommitTransaction(false);
            if (costChanged)
                this.ally.NotifyObservers();
        }
        if (!statsTransactionStarted)
            return;
        this.allyStatsInfo.CommitTransaction(false);
        if (!this.statsNeedsUpdate)
            return;
        this.allyStatsInfo.NotifyObservers();
    }

    public void UpdateAlly(Ally ally)
    {
        // Ignored unless tracking was switched on through keepUpdatedAllies.
        if (!this.keepUpdatedAllies)
            return;
        this.updatedAllies[ally.userId] = ally;
    }

    public void ClearUpdatedAllies()
    {
        this.updatedAllies.Clear();
    }
}
