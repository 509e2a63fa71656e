/*
 * Request helpers for timed quests of two kinds, city and clan, covering listing, starting and
 * collecting them. Every method except GetQuests picks a city or a clan path from the quest type,
 * then makes a single remote call through KrakenApplication.Instance. Start and collect identify
 * the quest by its instance id. Collection hands a RewardCollectingPacket to the caller through
 * the inherited Wrap.
 */
using System.Collections.Generic;
using JALMELIO;
using Newtonsoft.Json;

public class DurationQuestManager : BaseManager
{
  public static void GetQuests(
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/duration_quests/get_quests/", success, failure: failure, retry: retry);
  }

  public static void GetQuestsByType(QuestType questType,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true, bool autoPromptGroups = false)
  {
    // Only CITY_TIMER_QUEST and CLAN_TIMER_QUEST set a path. Any other type leaves endPoint null,
    // and that null is what gets passed to the remote client.
    string endPoint = null;

    if (questType == QuestType.CITY_TIMER_QUEST)
    {
      endPoint = "game/duration_quests/get_city_quests/";
    }
    else if (questType == QuestType.CLAN_TIMER_QUEST)
    {
      endPoint = "game/duration_quests/get_clan_quests/";
    }

    KrakenApplication.Instance.remoteClient.PerformRemoteCall(endPoint, success, failure: failure, retry: retry);
  }

  public static void StartQuest(DurationQuest quest,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "quest_instance_id", quest.id },
    };

    string endPoint = null;

    // questType is stored as an int, so the enum is cast before comparing. A city quest with id 8
    // posts {quest_instance_id: 8} to start_city_quest.
    if (quest.questType == (int)QuestType.CITY_TIMER_QUEST)
    {
      endPoint = "game/duration_quests/start_city_quest/";
    }
    else if (quest.questType == (int)QuestType.CLAN_TIMER_QUEST)
    {
      endPoint = "game/duration_quests/start_clan_quest/";
    }

    KrakenApplication.Instance.remoteClient.PerformRemoteCall(endPoint, param, success, failure: failure, retry: retry);
  }

  public static void CollectQuest(DurationQuest quest, RemoteSuccessCallback<RewardCollectingPacket> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "quest_instance_id", quest.id },
    };

    string endPoint = null;

    // Same choice of path by type as in StartQuest, ending in the collect paths.
    if (quest.questType == (int)QuestType.CITY_TIMER_QUEST)
    {
      endPoint = "game/duration_quests/collect_city_quest/";
    }
    else if (quest.questType == (int)QuestType.CLAN_TIMER_QUEST)
    {
      endPoint = "game/duration_quests/collect_clan_quest/";
    }

    KrakenApplication.Instance.remoteClient.PerformRemoteCall(endPoint, param, Wrap(success), failure: failure, retry: retry);
  }
}
