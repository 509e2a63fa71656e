/*
 * Builds requests for the server's poll endpoints. Each static method packs its cursor arguments
 * into a dictionary and hands the path, arguments and callbacks to the application's remote
 * client, then returns at once; results arrive through the callbacks. Chat, notices, mail and
 * quests send the caller's last-seen ids or times. Research, troop training and troop healing take
 * no arguments and route a typed success callback through the inherited Wrap. The argument-free
 * PollCompetitions overload reads its cursor from the shared CompetitionStore, so it polls from
 * whatever state the store holds at that moment.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALMELIO;

public class PollManager : BaseManager
{
    // 轮询聊天频道
    public static void PollChat(int globalMessagesLastId, int groupChatLastId, int groupCommentLastModifyTime, RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool isSilentFailure = false, bool autoPromptGroups = false)
    {
        // All three cursors are always sent, zeros included, so a client with no history polls
        // with 0, 0 and 0.
        var _args = new Dictionary<string, object>
        {
            { "global_messages_last_id", globalMessagesLastId },
            { "group_chat_last_id", groupChatLastId },
            { "group_comment_last_modify_time", groupCommentLastModifyTime },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/chat/", _args, success, failure, retry);
    }

    // 轮询更新通知频道
    public static void PollNotices(int noticesLastId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        var _args = new Dictionary<string, object>
        {
            { "notices_last_id", noticesLastId },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/notices/", _args, success, failure, retry);
    }

    // 轮询邮件频道
    public static void PollMail(int lastId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        var _args = new Dictionary<string, object>
        {
            { "last_id", lastId },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/mail/", _args, success, failure, retry);
    }

    // 轮询科技
    // 成功返回: PollResearchPacket
    public static void PollResearch(RemoteSuccessCallback<PollResearchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        // No arguments are sent. The PollResearchPacket success callback goes through the
        // inherited Wrap, while failures still arrive as a JObject callback.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/research/", Wrap(success), failure, retry);
    }

    // 轮询选兵
    // 成功返回: PollTroopTrainingPacket
    public static void PollTroopTraining(RemoteSuccessCallback<PollTroopTrainingPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/troop_training/", Wrap(success), failure, retry);
    }

    // 轮询军队自动治疗状态
    // 成功返回: PollTroopHealingPacket
    public static void PollTroopHealing(RemoteSuccessCallback<PollTroopHealingPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/troop_healing/", Wrap(success), failure, retry);
    }

    // 轮询装备队列
    public static void PollEquipment(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        // Unlike the research, training and healing polls, the raw JObject reply goes to success
        // without Wrap.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/equipment/", success, failure, retry);
    }

    // 轮询突破队列
    public static void PollUnlocking(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/unlocking/", success, failure, retry);
    }

    // 轮询任务
    // 当last_updated未设置时返回所有任务；否则返回任务列表和所有在last_updated之后更新的任务
    public static void PollQuests(int? lastUpdated, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        // A null lastUpdated leaves the argument dictionary null rather than empty.
        Dictionary<string, object> _args = null;
        // Any non-null value is sent, 0 included. For example, PollQuests(null, ...) posts no
        // arguments, while PollQuests(0, ...) posts last_updated=0.
        if (lastUpdated != default(int?))
        {
            _args = new Dictionary<string, object>
            {
                { "last_updated", lastUpdated.Value },
            };
        }
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/quests/", _args, success, failure, retry);
    }

    /// <summary>
    /// Polls for the competitions the store holds, with the store's last update date.
    /// </summary>
    public static void PollCompetitions(RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        // Reads the store at call time: its current instance-id keys become the existing ids, and
        // its lastInstanceUpdatedDate becomes the cursor. Callbacks, retry and autoPromptGroups
        // pass through to the overload below.
        CompetitionStore store = CompetitionStore.Instance;
        PollCompetitions(store.competitionInstances.Keys, store.lastInstanceUpdatedDate, success, failure, retry, autoPromptGroups);
    }

    // 轮询竞赛
    // 当last_updated_date为0时返回所有竞赛；否则返回竞赛列表和所有在last_updated_date之后更新的竞赛
    public static void PollCompetitions(IEnumerable<int> existingCompetitionInstanceIds, int? lastUpdatedDate, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        // Starts empty, so with no known ids and no cursor the request carries no arguments at
        // all.
        var _args = new Dictionary<string, object>();
        // Count() walks the sequence once here. A null or empty sequence leaves
        // existing_competition_instance_ids out.
        if (existingCompetitionInstanceIds != null && existingCompetitionInstanceIds.Count() > 0)
        {
            _args["existing_competition_instance_ids"] = existingCompetitionInstanceIds;
        }
        // Both null and 0 drop last_updated_date. Example: ids {3, 7} with date 0 send only the id
        // list; with date 1500 both keys are sent.
        if (lastUpdatedDate != default(int?) && lastUpdatedDate != 0)
        {
            _args["last_updated_date"] = lastUpdatedDate.Value;
        }
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/poll/competitions/", _args, success, failure, retry);
    }
}
