/*
 * Keeps a client-side copy of the player's timed city and clan quests, fed by the
 * "duration_quests" response hook that the constructor registers. Each non-null update is applied
 * to the single questInfo object, both id-keyed lookup maps are rebuilt from its quest lists, and
 * then observers of observableQuestInfo are notified. The badge and refresh properties read
 * questInfo directly, and FindQuest reads the maps, so both reflect the last update processed.
 */
using UnityEngine;
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Utility;
using JALMELIO.Extension;
using System.Collections.Generic;

public class DurationQuestStore : KrakenBaseStore<DurationQuestStore> {

    private DurationQuestInfo questInfo;
    /// <summary>
    /// Observer for questInfo
    /// </summary>
    public readonly ObservableObject<DurationQuestInfo> observableQuestInfo;

    public DurationQuestInfo QuestInfo {
        get {
            return questInfo;
        }
    }

    public int? lastUpdated {
        get {
            return questInfo.lastUpdated;
        }
    }

    /// <summary>
    /// Returns 0 when there is no city update or it has no nextRefresh value; the clan version
    /// below follows the same rule.
    /// </summary>
    public int NextCityQuestRefresh {
        get {
            int defaultValue = 0;
            if(questInfo.cityQuestUpdate == null) {
                return defaultValue;
            }
            return questInfo.cityQuestUpdate.nextRefresh.GetValueOrDefault(defaultValue);
        }
    }

    public int NextClanQuestRefresh {
        get {
            int defaultValue = 0;
            if(questInfo.clanQuestUpdate == null) {
                return defaultValue;
            }
            return questInfo.clanQuestUpdate.nextRefresh.GetValueOrDefault(defaultValue);
        }
    }

    public int CityQuestBadgeCount {
        get {
            return badgeCount(questInfo.cityQuests, questInfo.CityQuestSlotsRemaining);
        }
    }

    public int ClanQuestBadgeCount {
        get {
            return badgeCount(questInfo.clanQuests, questInfo.ClanQuestSlotsRemaining);
        }
    }

    /// <summary>
    /// Collectable quests take precedence over startable ones. For example, 2 collectable and 3
    /// startable with 1 slot free gives 2. With 0 collectable, 3 startable and 1 slot free it gives
    /// 3. With 0 collectable and slots null or 0 it gives 0.
    /// </summary>
    private int badgeCount(List<DurationQuest> quests, int? slotsRemaining) {
        if(quests == null) {
            return 0;
        }

        var count = quests.Count;

        var done = 0;
        for(var i = 0; i < count; i++) {
            var q = quests[i];
            if(q.Collectable) {
                ++done;
            }
        }

        if(done > 0) {
            return done;
        }

        // Note : Displays the number of startable quests when slots are available
        if(!(slotsRemaining.HasValue && slotsRemaining.Value > 0)) {
            return 0;
        }

        var startable = 0;
        for(var i = 0; i < count; i++) {
            var q = quests[i];
            if(q.Startable) {
                ++startable;
            }
        }

        return startable;
    }

    private int ongoing;

    public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast) {
        KrakenScreenController.Instance.ShowDialog<TimerQuestDialogController>();
    }

    public DurationQuestStore() {

        var remoteClient = KrakenApplication.Instance.remoteClient;

        remoteClient.AddResponseHook<DurationQuestInfo>(
            "duration_quests",
            this,
            OnDurationQuestInfoUpdated);
        questInfo = new DurationQuestInfo();

        storeTrx.Add(observableQuestInfo = new ObservableObject<DurationQuestInfo>());
        // The observable is given the same instance that questInfo holds, so later in-place
        // updates need only a notification, not a new value.
        observableQuestInfo.val = questInfo;
    }

    private void OnDurationQuestInfoUpdated(DurationQuestInfo updatedInfo) {
        // A null update is ignored, which leaves the previous quest data and maps untouched.
        if(updatedInfo == null) {
            return;
        }

        // The update is applied to the existing object, and questInfo is not reassigned, so the
        // observable's value stays current.
        questInfo.Update(updatedInfo);

        BuildQuestMapping(cityQuestMap, questInfo.cityQuests);
        BuildQuestMapping(clanQuestMap, questInfo.clanQuests);

        // Observers are notified only after both maps are rebuilt, so any FindQuest call they make
        // sees the new quests.
        observableQuestInfo.NotifyObservers();
    }

    private Dictionary<int, DurationQuest> cityQuestMap = new Dictionary<int, DurationQuest>();
    private Dictionary<int, DurationQuest> clanQuestMap = new Dictionary<int, DurationQuest>();

    private void BuildQuestMapping(Dictionary<int, DurationQuest> mapping, List<DurationQuest> quests) {
        // Clearing first removes quests that are absent from the latest list; a null list leaves
        // the map empty, and a duplicate id keeps the later quest.
        mapping.Clear();

        if(quests == null) {
            return;
        }
        int n = quests.Count;
        for(int k = 0; k < n; k++) {
            DurationQuest quest = quests[k];
            // id should be same as quest.questInstanceId
            mapping[quest.id] = quest;
        }
    }

    public void OnGameStateUpdate(GameState gameState) {
    }

    /// <summary>
    /// Returns null for an unknown id, and also for a quest type other than city or clan, which is
    /// logged as an error.
    /// </summary>
    public DurationQuest FindQuest(QuestType questType, int questInstanceId) {
        DurationQuest quest = null;

        switch(questType) {
            case QuestType.CITY_TIMER_QUEST: {
                cityQuestMap.TryGetValue(questInstanceId, out quest);
                break;
            }
            case QuestType.CLAN_TIMER_QUEST: {
                clanQuestMap.TryGetValue(questInstanceId, out quest);
                break;
            }
            default:
                Logging.LogError("Invalid duration quest type " + questType);
                break;
        }
        return quest;
    }
}
