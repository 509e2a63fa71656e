/*
 * Subscribes to and unsubscribes from the server's push channels through the remote client's
 * Subscribe and Unsubscribe, naming each channel by one of the path constants below. Notices and
 * mails take no arguments. Global messages and segments carry a world id, and group chat carries a
 * group id. SetSubscribedSegements differs from the rest: it sends replace=true with a whole list
 * of segment ids, passes callbacks and turns retry off.
 */
using System;
using System.Collections.Generic;
using JALMELIO;

public class SubscriptionManager : BaseManager
{
    /// <summary>
    /// Each channel path serves both Subscribe and Unsubscribe, so a subscription and its removal
    /// use the same constant.
    /// </summary>
    public static readonly string CHANNEL_NOTICES = "/game/subscribe/notices/";
    public static readonly string CHANNEL_GLOBAL_MESSAGE = "/game/subscribe/global_message/";
    public static readonly string CHANNEL_GROUP_CHAT = "/game/subscribe/group_chat/";
    public static readonly string CHANNEL_MAILS = "/game/subscribe/mails/";
    public static readonly string CHANNEL_SEGMENT = "/game/subscribe/segment/";

    // 更新通知频道
    public static void SubscribeNotices()
    {
        KrakenApplication.Instance.remoteClient.Subscribe(CHANNEL_NOTICES);
    }
    public static void UnsubscribeNotices()
    {
        KrakenApplication.Instance.remoteClient.Unsubscribe(CHANNEL_NOTICES);
    }

    // 全球消息频道
    // world_id: 不填则代表客户端世界ID
    public static void SubscribeGlobalMessage(int worldId)
    {
        var _args = new Dictionary<string, object>
        {
            { "world_id", worldId },
        };
        KrakenApplication.Instance.remoteClient.Subscribe(CHANNEL_GLOBAL_MESSAGE, _args);
    }

    // 全球消息频道
    // world_id: 不填则代表客户端世界ID
    public static void UnsubscribeGlobalMessage(int worldId)
    {
        var _args = new Dictionary<string, object>
        {
            { "world_id", worldId },
        };
        KrakenApplication.Instance.remoteClient.Unsubscribe(CHANNEL_GLOBAL_MESSAGE, _args);
    }

    // 联盟消息频道
    // group_id: 不填则代表客户端联盟ID
    public static void SubscribeGroupChat(int groupId)
    {
        var _args = new Dictionary<string, object>
        {
            { "group_id", groupId },
        };
        KrakenApplication.Instance.remoteClient.Subscribe(CHANNEL_GROUP_CHAT, _args);
    }

    // 联盟消息频道
    // group_id: 不填则代表客户端联盟ID
    public static void UnsubscribeGroupChat(int groupId)
    {
        var _args = new Dictionary<string, object>
        {
            { "group_id", groupId },
        };
        KrakenApplication.Instance.remoteClient.Unsubscribe(CHANNEL_GROUP_CHAT, _args);
    }

    // 邮件频道
    public static void SubscribeMails()
    {
        KrakenApplication.Instance.remoteClient.Subscribe(CHANNEL_MAILS);
    }
    public static void UnsubscribeMails()
    {
        KrakenApplication.Instance.remoteClient.Unsubscribe(CHANNEL_MAILS);
    }

    // 订阅区域
    // world_id: 不填则代表客户端世界ID
    public static void SubscribeSegment(int worldId, int segmentId)
    {
        var _args = new Dictionary<string, object>
        {
            { "world_id", worldId },
            { "segment_id", segmentId },
        };
        KrakenApplication.Instance.remoteClient.Subscribe(CHANNEL_SEGMENT, _args);
    }

    // 取消订阅所有区域, 新订阅segmentIds
    // world_id: 不填则代表客户端世界ID
    public static void SetSubscribedSegements(int worldId, IEnumerable<int> segmentIds, RemoteSuccessCallback<SubscriptionResponse> success = null, RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null)
    {
        // replace=true is always sent with the world id. segment_ids is added only when segmentIds
        // is not null, so passing null sends replace with no list.
        var _args = new Dictionary<string, object>
        {
            { "replace", true },
            { "world_id", worldId },
        };
        if (segmentIds != null)
        {
            _args["segment_ids"] = segmentIds;
        }
        // Only this method passes callbacks to Subscribe, with retry set to false.
        KrakenApplication.Instance.remoteClient.Subscribe(CHANNEL_SEGMENT, _args, success, failure, false);
    }

    // 取消订阅区域
    // world_id: 不填则代表客户端世界ID
    public static void UnsubscribeSegment(int worldId, int segmentId)
    {
        var _args = new Dictionary<string, object>
        {
            { "world_id", worldId },
            { "segment_id", segmentId },
        };
        KrakenApplication.Instance.remoteClient.Unsubscribe(CHANNEL_SEGMENT, _args);
    }
}
