/*
 * Maps quest operations to server endpoints. Each method picks an endpoint path from the quest
 * kind and sends the quest instance id with needsUserId set. GetQuestsFor selects by the QuestType
 * enum. Start, cancel and collect select by the exact runtime type of the BaseQuest, so a subclass
 * of a listed quest class matches none of the branches. Only collection has a CityQuest branch,
 * and only collection wraps its callback to yield a RewardCollectingPacket.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALMELIO;

public class QuestManager : BaseManager
{
    // 获取任务列表，包括城市任务、城市定时任务、国家任务、剧情任务
    public static void GetQuests(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/quests/get_quests/", success, failure, retry, needsUserId: true);
    }

    // 获取指定类型的任务列表
    public static void GetQuestsFor(QuestType type, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // Any QuestType not listed below leaves remoteCallName null, and that null is passed to
        // the remote client unchanged.
        string remoteCallName = null;
        if (type == QuestType.CITY_QUEST)
        {
            remoteCallName = "game/quests/get_city_quests/";
        }
        else if (type == QuestType.CITY_TIMER_QUEST)
        {
            remoteCallName = "game/quests/get_city_timer_quests/";
        }
        else if (type == QuestType.CLAN_TIMER_QUEST)
        {
            remoteCallName = "game/quests/get_clan_timer_quests/";
        }
        else if (type == QuestType.REALM_QUEST)
        {
            remoteCallName = "game/quests/get_realm_quests/";
        }
        else if (type == QuestType.STORY_QUEST)
        {
            remoteCallName = "game/quests/get_story_quests/";
        }
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(remoteCallName, success, failure, retry, needsUserId: true);
    }

    // 城市定时任务、联盟定时任务、国家任务、剧情任务开始任务
    public static void StartQuest(BaseQuest quest, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "quest_instance_id", quest.questInstanceId },
        };
        // Stays null for CityQuest or any other type not tested below.
        string remoteCallName = null;
        // The exact-type test means a CityTimerQuest sets the path here, and the chain that
        // follows leaves it untouched because none of those types can also match.
        if (quest.GetType() == typeof(CityTimerQuest))
        {
            remoteCallName = "game/quests/start_city_timer_quest/";
        }
        if (quest.GetType() == typeof(ClanTimerQuest))
        {
            remoteCallName = "game/quests/start_clan_timer_quest/";
        }
        else if (quest.GetType() == typeof(RealmQuest))
        {
            remoteCallName = "game/quests/start_realm_quest/";
        }
        else if (quest.GetType() == typeof(StoryQuest))
        {
            remoteCallName = "game/quests/start_story_quest/";
        }
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(remoteCallName, _args, success, failure, retry, needsUserId: true);
    }

    // 城市定时任务、联盟定时任务、国家任务、剧情任务取消任务
    public static void CancelQuest(BaseQuest quest, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "quest_instance_id", quest.questInstanceId },
        };
        // As in StartQuest, a CityQuest or any other unlisted type leaves the name null.
        string remoteCallName = null;
        if (quest.GetType() == typeof(CityTimerQuest))
        {
            remoteCallName = "game/quests/cancel_city_timer_quest/";
        }
        if (quest.GetType() == typeof(ClanTimerQuest))
        {
            remoteCallName = "game/quests/cancel_clan_timer_quest/";
        }
        else if (quest.GetType() == typeof(RealmQuest))
        {
            remoteCallName = "game/quests/cancel_realm_quest/";
        }
        else if (quest.GetType() == typeof(StoryQuest))
        {
            remoteCallName = "game/quests/cancel_story_quest/";
        }
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(remoteCallName, _args, success, failure, retry, needsUserId: true);
    }

    // 领取任务奖励
    public static void CollectQuestRewards(BaseQuest quest, RemoteSuccessCallback<RewardCollectingPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "quest_instance_id", quest.questInstanceId },
        };
        // Unlike start and cancel, CityQuest has its own collect endpoint here.
        string remoteCallName = null;
        if (quest.GetType() == typeof(CityQuest))
        {
            remoteCallName = "game/quests/collect_city_quest_rewards/";
        }
        else if (quest.GetType() == typeof(CityTimerQuest))
        {
            remoteCallName = "game/quests/collect_city_timer_quest_rewards/";
        }
        else if (quest.GetType() == typeof(ClanTimerQuest))
        {
            remoteCallName = "game/quests/collect_clan_timer_quest_rewards/";
        }
        else if (quest.GetType() == typeof(RealmQuest))
        {
            remoteCallName = "game/quests/collect_realm_quest_rewards/";
        }
        else if (quest.GetType() == typeof(StoryQuest))
        {
            remoteCallName = "game/quests/collect_story_quest_rewards/";
        }
        // The success callback is wrapped so the rewards arrive as a RewardCollectingPacket.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(remoteCallName, _args, Wrap(success), failure, retry, needsUserId: true);
    }
}
