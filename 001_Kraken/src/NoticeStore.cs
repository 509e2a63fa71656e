using System;
using System.Collections.Generic;
using JALMELIO.Observation;
using JALMELIO.IAP;
using Newtonsoft.Json.Linq;
using JALMELIO.Extension;
using UnityEngine;

/// <summary>
/// Client-side store for player notices and transient notices. It turns new notices into toasts and
/// tracks viewed, opened and closed ids plus the last viewed combat timestamp.
/// </summary>
public class NoticeStore : KrakenBaseStore<NoticeStore>
{
    #region Data
    public readonly ObservableList<int> noticeIds;
    public readonly ObservableDictionary<int, Notice> notices;
    public readonly ObservableDictionary<int, Notice> transientNotices;

    /// <summary>
    /// Highest notice id seen.
    /// </summary>
    public int lastId;
    public int lastViewedId;
    public int lastOpenedId;
    public int lastClosedId;
    /// <summary>
    /// Notices with a timestamp at or below this count as seen for toasts and the per-type "new"
    /// counts.
    /// </summary>
    public int lastViewedCombatTimestamp;
    #endregion

    private readonly List<NoticeViewedCallback> noticeViewedCallbacks = new List<NoticeViewedCallback>();


    #region Init
    public NoticeStore()
    {
        storeTrx.Add(noticeIds = new ObservableList<int>());
        storeTrx.Add(notices = new ObservableDictionary<int, Notice>());
        storeTrx.Add(transientNotices = new ObservableDictionary<int, Notice>());

        KrakenApplication.Instance.remoteClient.AddResponseHook<List<Notice>>("notices", this, OnNoticesUpdate);
        KrakenApplication.Instance.remoteClient.AddResponseHook<List<TransientNotice>>("transient_notices", this, OnTransientNoticesUpdate);
        KrakenApplication.Instance.remoteClient.AddResponseHook<int>("combat_last_update_time", this, OnCombatTimestampUpdate);
    }

    /// <summary>
    /// Builds a toast only for notice types listed below, and most of them only when the notice is
    /// newer than lastViewedCombatTimestamp. Other types produce nothing.
    /// </summary>
    private void SendToast (Notice notice, bool onLoad = false)
    {
        //If the game hasnt loaded yet dont send toast unless its OnLoad
        if (gameLoaded == false && !onLoad)
            return;

        ToastOverlayController<ToastType>.ToastNotification toast = null;
        March march = null;
        switch (notice.type)
        {
            case NoticeType.COMBAT:
                if (notice.timestamp > lastViewedCombatTimestamp)
                {
                    // On load, the stored combat result decides between a city-attacked toast and
                    // a plain battle toast. If no result is stored, it falls back to
                    // BattleComplete.
                    if (onLoad)
                    {
                        Combat combatResult;
                        Singleton<CombatStore>.Instance.combatResults.TryGetValue(notice.combatInstanceId, out combatResult);
                        if (combatResult != null && combatResult.defenderId == Singleton<UserStore>.Instance.gameUser.userId)
                            toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.CityAttacked, OnToastClick);
                        else
                            toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.BattleComplete, OnToastClick);
                    }
                    else
                    {
                        toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.BattleComplete, OnToastClick);
                    }
                    
                }
                break;
            case NoticeType.SCOUT:
                if (notice.timestamp > lastViewedCombatTimestamp)
                    toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.ScoutingComplete, OnToastClick);
                break;
            case NoticeType.GATHERING:
                if (notice.timestamp > lastViewedCombatTimestamp)
                    toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.GatheringComplete, OnToastClick);
                break;
            case NoticeType.SCOUTED:
                if (notice.timestamp > lastViewedCombatTimestamp)
                    toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.Scouted, OnToastClick);
                break;
            case NoticeType.RESOURCES_RECEIVED:
                if (notice.timestamp > lastViewedCombatTimestamp)
                {
                    toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.GiftReceived, OnToastClick);
                    toast.arguments = new object[] { notice.fromUsername, notice.message };
                }
                break;
            case NoticeType.RESOURCES_RETURNED:
                if (notice.timestamp > lastViewedCombatTimestamp)
                {
                    toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.GiftReturned, OnToastClick);
                    toast.arguments = new object[] { notice.fromUsername, notice.message };
                }
                break;
            case NoticeType.DEFENDED_CITY_UNDER_ATTACK:
                // The player's own marches are checked first, then all marches. If neither has the
                // key, no toast is shown.
                RealmKey cityAttackMarchKey = RealmObject.GetObjectKey(203, Convert.ToInt32(notice.data["march_id"]));
                march = null;
                if (Singleton<RealmStore>.Instance.userMarches.TryGetValue(cityAttackMarchKey, out march))
                {
                    toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.IncomingAttackOnDefendedCity, OnToastClick);
                    toast.arguments = new object[] { Convert.ToInt32(march.size), march.targetName };
                }
                else if (Singleton<RealmStore>.Instance.marches.TryGetValue(cityAttackMarchKey, out march))
                {
                    toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.IncomingAttackOnDefendedCity, OnToastClick);
                    toast.arguments = new object[] { Convert.ToInt32(march.size), march.targetName };
                }
                break;

            // The toast kind depends on where the march was found. Own marches give a return toast
            // with the target name; other marches give a recall toast with the owner's name.
            case NoticeType.DEFENSIVE_REINFORCEMENT_RETURNED:
                RealmKey reinforcementReturnedMarchKey = RealmObject.GetObjectKey(203, Convert.ToInt32(notice.data["march_id"]));
                if (Singleton<RealmStore>.Instance.userMarches.TryGetValue(reinforcementReturnedMarchKey, out march))
                {
                    toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.DefensiveReinforcementReturn, OnToastClick);
                    toast.arguments = new object[] { Convert.ToInt32(march.size), march.targetName };
                }
                else if (Singleton<RealmStore>.Instance.marches.TryGetValue(reinforcementReturnedMarchKey, out march))
                {
                    toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.DefensiveReinforcementRecall, OnToastClick);
                    toast.arguments = new object[] { Convert.ToInt32(march.size), march.ownerUsername };
                }
                break;
            // A failed cast shows a blocking alert instead of a toast. Successful casts produce
            // nothing here.
            case NoticeType.CASTING_RESULT:
                if (!notice.isCastingSuccess)
                {
                    string actionName = (string)new LocalizedString("Casting");
                    if ((long)notice.data["spell_id"] == ItemStore.ITEM_ID_TELEPORT)
                        actionName = (string)new LocalizedString("Teleport");
                    KrakenScreenController.Instance.ShowAlertModal(string.Format((string)new LocalizedString("Cannot Finish {0}"), actionName),
                                    string.Format((string)new LocalizedString("{0}\nItem will be reimbursed when march returns."), notice.castingMessage), null, null, null);
                }
                break;
            case NoticeType.ALLY_SOLD:
                toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.AllySold, OnToastClick);
                toast.arguments = new object[] { notice.profit, notice.allyUsername };
                break;

            case NoticeType.ALLY_HIRE:
                toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.AllyHire, OnToastClick);
                toast.arguments = new object[] { notice.profit, notice.ownerUsername };
                break;
        }

        if (null != toast)
        {
            toast.data = notice;
            EnqueueToast(toast);
        }
    }

    /// <summary>
    /// Opens the screen that matches the toast type. Branches that read notice assume toast.data
    /// holds a Notice; otherwise notice stays null.
    /// </summary>
    public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
    {
        Notice notice = null;
        if (toast.data is Notice)
        {
            notice = (Notice)toast.data;
        }
        
        switch (toast.type)
        {
            case ToastType.BattleComplete:
                // An incomplete or missing combat result falls back to the general combat dialog.
                // Either way the combat timestamp advances, which clears the battle badge.
                Combat combatResult = Singleton<CombatStore>.Instance.combatResults.GetValueOrDefault(notice.combatInstanceId);
                if (null != combatResult && combatResult.completed)
                {
                    KrakenScreenController.Instance.ShowDialog<BattleReportDialogController>(new object[] { combatResult, notice });
                    CombatManager.ViewCombatResult(combatResult.combatInstanceId, null, KrakenUtility.GetDefaultFailureCallback(null, null, null, true), true);
                }
                else
                {
                    KrakenScreenController.Instance.ShowDialog<CombatDialogController>();
                }
                SetLastViewedCombatTimestamp(notice.timestamp);
                break;
            case ToastType.ScoutingComplete:
                ScoutResult scoutResult = Singleton<CombatStore>.Instance.scoutResults.GetValueOrDefault(notice.scoutInstanceId);
                if (null != scoutResult)
                {
                    KrakenScreenController.Instance.ShowDialog<ScoutReportDialogController>(new object[] { scoutResult, notice });
                    CombatManager.ViewScoutResult(scoutResult.scoutInstanceId, null, KrakenUtility.GetDefaultFailureCallback(null, null, null, true), true);
                }
                else
                {
                    KrakenScreenController.Instance.ShowDialog<CombatDialogController>();
                }
                SetLastViewedCombatTimestamp(notice.timestamp);
                break;
            case ToastType.GatheringComplete:
                ResourceGathering gatheringResult = Singleton<CombatStore>.Instance.gatheringResults.GetValueOrDefault(notice.gatheringInstanceId);
                if (null != gatheringResult && gatheringResult.completed)
                {
                    KrakenScreenController.Instance.ShowDialog<GatheringReportDialogController>(new object[] { gatheringResult, notice });
                    CombatManager.ViewGatheringResult(gatheringResult.instanceId, null, KrakenUtility.GetDefaultFailureCallback(null, null, null, true), true);
                }
                else
                {
                    KrakenScreenController.Instance.ShowDialog<CombatDialogController>();
                }
                SetLastViewedCombatTimestamp(notice.timestamp);
                break;
            case ToastType.Scouted:
                KrakenScreenController.Instance.ShowDialog<ScoutedReportDialogController>(new object[] { notice });
                SetLastViewedCombatTimestamp(notice.timestamp);
                break;
            case ToastType.GiftReceived:
                KrakenScreenController.Instance.ShowDialog<ResourceReportDialogController>(new object[] { notice });
                SetLastViewedCombatTimestamp(notice.timestamp);
                break;
            case ToastType.IncomingAttackOnDefendedCity:
                RealmKey cityAttackMarchKey = RealmObject.GetObjectKey(203, Convert.ToInt32(notice.data["march_id"]));
                // The player's own marches are checked first, then all marches, matching how the
                // toast was built.
                March cityAttackMarch;
                if (!Singleton<RealmStore>.Instance.userMarches.TryGetValue(cityAttackMarchKey, out cityAttackMarch))
                    cityAttackMarch = Singleton<RealmStore>.Instance.marches[cityAttackMarchKey];
                Site cityDefendedSite = Singleton<RealmStore>.Instance.GetSiteAt(cityAttackMarch.actionX, cityAttackMarch.actionY);
                KrakenScreenController.Instance.ShowRealmMenuOrCenterAt(cityDefendedSite, cityAttackMarch.actionX, cityAttackMarch.actionY);
                break;
            case ToastType.IncomingAttackOnResourceNode:
            case ToastType.IncomingAttackOnOwnCity:
                KrakenScreenController.Instance.ShowDialog<TroopActivityDialogController>(new object[] { TroopActivityDialogController.Tab.EnemyMarchesTab });
                break;
            case ToastType.IncomingScoutOnRewardNode:
            case ToastType.RewardNodeIntercepted:
            case ToastType.IncomingScout:
                NavigationController.Instance.NavigateToRealm(null, null);
                break;
            case ToastType.ShieldPreventionStarted:
                KrakenScreenController.Instance.ShowModal<BattleFuryDurationsModalController>();
                break;
            case ToastType.ShieldPreventionExpired:
                break;
            case ToastType.ShieldExpiring:
            case ToastType.ShieldExpired:
                ProfileService.ProfileLink(Singleton<UserStore>.Instance.gameUser.userId);
                break;
            case ToastType.DefensiveReinforcementReturn:
            case ToastType.AllyOffensiveReinforcementCancel:
                KrakenScreenController.Instance.ShowDialog<TroopActivityDialogController>(new object[] { TroopActivityDialogController.Tab.MyMarchesTab });
                break;
            case ToastType.IncomingDefensiveReinforcements:
                KrakenScreenController.Instance.ShowDialog<CityDefenceDialogController>(new object[] { CityDefenceDialogController.Tab.ReinforcementsTab });
                break;
            case ToastType.AllyOffensiveReinforcementInitiate:
            case ToastType.IncomingOffensiveReinforcements:
                KrakenScreenController.Instance.ShowDialog<TroopActivityDialogController>(new object[] { TroopActivityDialogController.Tab.ClanRalliesTab });
                break;
            case ToastType.EnemyOffensiveReinforcementInitiateOnOwnCity:
            case ToastType.EnemyOffensiveReinforcementInitiateOnDefendedCity:
            case ToastType.EnemyOffensiveReinforcementInitiateOnResourceNode:
            case ToastType.EnemyOffensiveReinforcementInitiateOnClanMember:
                KrakenScreenController.Instance.ShowDialog<TroopActivityDialogController>(new object[] { TroopActivityDialogController.Tab.EnemyRalliesTab });
                break;

            case ToastType.AllySold:
            case ToastType.AllyHire:
                AllyService.AllyLink();
                break;

            case ToastType.DefensiveReinforcementRecall:
            case ToastType.EnemyOffensiveReinforcementCancel:
            case ToastType.GiftReturned:
                break;
        }
    }

    /// <summary>
    /// Toast title and body come from the server text on the transient notice. A null entry is
    /// skipped.
    /// </summary>
    private void SendTransientNoticeToast(TransientNotice transientNotice, bool onLoad = false)
    {
        //If the game hasnt loaded yet dont send toast unless its OnLoad
        if (gameLoaded == false && !onLoad)
            return;

        if (transientNotice != null)
        {
            ToastOverlayController<ToastType>.ToastNotification toast = new ToastOverlayController<ToastType>.ToastNotification(transientNotice.type, OnTransientNoticeToastClick);
            toast.data = transientNotice;
            toast.titleOverride = transientNotice.title;
            toast.titleOverridePlural = transientNotice.titlePlural;
            toast.bodyOverride = transientNotice.message;
            toast.bodyOverridePlural = transientNotice.messagePlural;
            EnqueueToast(toast);
        }
    }

    public void OnTransientNoticeToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
    {
        TransientNotice transientNotice = toast.data as TransientNotice;
        switch (toast.type)
        {
            case ToastType.ClanTimerHelpReceived:
                KrakenScreenController.Instance.ShowDialog<ClanHelpRequestDialogController>();
                break;
        }
    }
    #endregion

    #region Data loading and event handling
    public void OnNoticesUpdate(List<Notice> notices)
    {
        if (notices.Count != 0)
        {
            ProcessNotices(notices);
            notices.Clear();
        }
    }

    /// <summary>
    /// A null list is ignored here because OnGameStateUpdate passes gameState.notices straight
    /// through.
    /// </summary>
    private void ProcessNotices(List<Notice> newNotices)
    {
        if (null == newNotices)
            return;

        foreach (Notice n in newNotices)
        {
            if (n.id > lastId)
                lastId = n.id;
        }

        // Notices at or below this stored id are no longer treated as transient and go through the
        // normal path.
        int lastTransientId = PlayerPrefs.GetInt("last_shown_transient_notice_id", 0);

        var trx = new AggregatedTransactional(noticeIds, notices, transientNotices);
        var innerTrx = trx.BeginTransaction();

        // The transient bucket holds only the current batch.
        transientNotices.Clear();

        foreach (Notice notice in newNotices)
        {

            //This is a group alert. Refresh group information in case a user requested to join/has a new role.
            if (gameLoaded && notice.type == NoticeType.GROUP_ALERT)
            {
                GroupStore groupStore = Singleton<GroupStore>.Instance;

                if (groupStore.groupInfo.val != null)
                {
                    if (groupStore.groupInfo.val.role == Role.OWNER || groupStore.groupInfo.val.role == Role.VP_OF_CONQUEST)
                    {
                        GroupService.RefreshUserGroupStatus();
                        GroupService.GetJoinRequests(groupStore.groupInfo.val.groupId);
                    }
                }
            }

            //Put in transient notices bucket to avoid overlaps later
            if (notice.id > lastTransientId && (notice.type == NoticeType.SPEEDUP_RECEIVED || notice.type == NoticeType.TROOPS_RECEIVED))
            {
                transientNotices[notice.id] = notice;
                continue;
            }

            // A toast is only sent for ids not stored yet. It must run before the store below, or
            // the check would always find the id.
            if (!notices.ContainsKey(notice.id))
                SendToast(notice);

            // noticeIds keeps ids in arrival order without duplicates, while the dictionary entry
            // is replaced on repeat.
            if (!notices.ContainsKey(notice.id))
                noticeIds.Add(notice.id);
            notices[notice.id] = notice;

            if (notice.type == NoticeType.IAP_COMPLETE)
            {
                if (null != BaseIAPController.Instance)
                    Singleton<StoreStore>.Instance.Refresh();
            }
            
        }

        // The ally store receives the whole batch, transient notices included.
        AllyStore.Instance.HandleNotices(newNotices);

        if (innerTrx)
            trx.CommitTransaction();

        // This runs after processing, so notices in this batch still counted as transient against
        // the old stored id.
        PlayerPrefs.SetInt("last_shown_transient_notice_id", lastId); //As notices are loaded in, start avoiding transient ones

    }

    private void OnTransientNoticesUpdate(List<TransientNotice> transientNotices)
    {
        if (null == transientNotices)
            return;

        foreach (TransientNotice newTransientNotice in transientNotices)
        {
            SendTransientNoticeToast(newTransientNotice);
        }
    }

    public void OnGameStateUpdate(GameState gameState)
    {
        lastViewedId = gameState.noticesLastViewedId;
        // A missing server timestamp becomes 0, which leaves the current value unchanged because
        // the update only raises it.
        OnCombatTimestampUpdate(gameState.combatLastUpdateTime ?? 0);
        ProcessNotices(gameState.notices);
    }

    /// <summary>
    /// The id only moves forward. Observers are notified even when nothing changed, but the server
    /// is told only on an increase.
    /// </summary>
    public void SetLastViewedId(int lastViewedId)
    {
        bool notify = false;
        if (lastViewedId > this.lastViewedId)
        {
            this.lastViewedId = lastViewedId;
            notify = true;
        }
        
        foreach (NoticeViewedCallback callback in noticeViewedCallbacks)
            callback();
        
        if (notify)
            MessageManager.SetNoticesLastViewedId(lastViewedId, null, KrakenUtility.GetDefaultFailureCallback(null, null, null, true), true);
    }

    /// <summary>
    /// Opening also advances the viewed id when it is higher. The failure callback here passes
    /// false, unlike SetLastViewedId.
    /// </summary>
    public void SetLastOpenedId(int lastOpenedId)
    {
        bool notify = false;
        if (lastOpenedId > lastViewedId)
        {
            lastViewedId = lastOpenedId;
            notify = true;
        }
        this.lastOpenedId = lastOpenedId;
        foreach (NoticeViewedCallback callback in noticeViewedCallbacks)
            callback();
        if (notify)
            MessageManager.SetNoticesLastViewedId(lastViewedId, null, KrakenUtility.GetDefaultFailureCallback(null, null, null, false), true);
    }

    public void SetLastClosedId(int lastClosedId)
    {
        this.lastClosedId = lastClosedId;
        foreach (NoticeViewedCallback callback in noticeViewedCallbacks)
            callback();
    }

    /// <summary>
    /// Only a newer timestamp is sent to the server, and the local value is updated at the same
    /// time without waiting for the reply.
    /// </summary>
    public void SetLastViewedCombatTimestamp(int timestamp)
    {
        if (timestamp > lastViewedCombatTimestamp)
        {
            CombatManager.UpdateCombatTimestamp(timestamp, null, KrakenUtility.GetDefaultFailureCallback(null, null, null, true), true);
            OnCombatTimestampUpdate(timestamp);
        }
    }
    #endregion

    #region Notice viewed functions
    public void AddNoticeViewedCallback(NoticeViewedCallback callback)
    {
        if (!noticeViewedCallbacks.Contains(callback))
            noticeViewedCallbacks.Add(callback);
    }

    public void RemoveNoticeViewedCallback(NoticeViewedCallback callback)
    {
        noticeViewedCallbacks.Remove(callback);
    }

    public int GetNewBattleNoticeCount()
    {
        int count = 0;
        foreach (Notice notice in notices.Values)
        {
            if (notice.timestamp > lastViewedCombatTimestamp && notice.type == NoticeType.COMBAT)
                ++count;
        }
        return count;
    }

    public int GetNewScoutNoticeCount()
    {
        int count = 0;
        foreach (Notice notice in notices.Values)
        {
            if (notice.timestamp > lastViewedCombatTimestamp && notice.type == NoticeType.SCOUT)
                ++count;
        }
        return count;
    }

    public int GetNewGatheringNoticeCount()
    {
        int count = 0;
        foreach (Notice notice in notices.Values)
        {
            if (notice.timestamp > lastViewedCombatTimestamp && notice.type == NoticeType.GATHERING)
                ++count;
        }
        return count;
    }

    public int GetNewScoutedNoticeCount()
    {
        int count = 0;
        foreach (Notice notice in notices.Values)
        {
            if (notice.timestamp > lastViewedCombatTimestamp && notice.type == NoticeType.SCOUTED)
                ++count;
        }
        return count;
    }

    public int GetNewOffensiveReinforcementNoticeCount()
    {
        int count = 0;
        foreach (Notice notice in notices.Values)
        {
            if (notice.timestamp > lastViewedCombatTimestamp && notice.type == NoticeType.OFFENSIVE_REINFORCEMENT)
                ++count;
        }
        return count;
    }

    public int GetNewDefensiveReinforcementNoticeCount()
    {
        int count = 0;
        foreach (Notice notice in notices.Values)
        {
            if (notice.timestamp > lastViewedCombatTimestamp && notice.type == NoticeType.DEFENSIVE_REINFORCEMENT)
                ++count;
        }
        return count;
    }
    
    /// <summary>
    /// Uses the ally store's own viewed timestamp, not lastViewedCombatTimestamp. With newOnly
    /// false, every ally notice is counted.
    /// </summary>
    public int GetAllyNoticeCount(bool newOnly = true)
    {
        int count = 0;
        foreach (Notice notice in notices.Values)
        {
            if (newOnly && notice.timestamp <= AllyStore.Instance.LastViewedNoticeTimestamp)
                continue;

            if (notice.isAllyNotice)
                ++count;
        }
        return count;
    }

    /// <summary>
    /// These notices use the id-based viewed mark, unlike the timestamp-based counts above. The
    /// reinforcement types are not excluded here.
    /// </summary>
    public int GetNewOtherNoticeCount()
    {
        int count = 0;
        foreach (Notice notice in notices.Values)
        {
            if (notice.id > lastViewedId && notice.type != NoticeType.COMBAT && notice.type != NoticeType.SCOUT && 
                notice.type != NoticeType.GATHERING && notice.type != NoticeType.SCOUTED && !notice.isAllyNotice)
                ++count;
        }
        return count;
    }

    /// <summary>
    /// Monotonic: older or equal timestamps are ignored and do not notify.
    /// </summary>
    public void OnCombatTimestampUpdate(int lastUpdateTime)
    {
        if (lastUpdateTime > lastViewedCombatTimestamp)
        {
            lastViewedCombatTimestamp = lastUpdateTime;
            NotifyNoticeViewedObservers();
        }
    }

    public void NotifyNoticeViewedObservers()
    {
        foreach (NoticeViewedCallback callback in noticeViewedCallbacks)
            callback();
    }
    #endregion
}
