/*
 * Sends chat, mail, feedback and blocking requests to the game server's message endpoints, one
 * static method per endpoint. Each method copies its arguments into a fresh dictionary under the
 * server's snake_case keys. It then hands that dictionary, with the callbacks, to the
 * application's shared remote client, and nothing is kept between calls. Calls that post new
 * content (global message, group chat and reports, feedback, mail) default to no retry. Calls that
 * update state or look up block status default to retrying. Some success callbacks are typed
 * packets passed through the base class Wrap, while others pass a JObject callback unchanged.
 */
using JALMELIO;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

public class MessageManager : BaseManager
{
    /// <summary>
    /// Posts one message to the global channel; the reply reaches success as a GlobalMessage via
    /// Wrap.
    /// </summary>
    public static void SendGlobalMessage(
        string message, 
        RemoteSuccessCallback<GlobalMessage> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = false)
    {
        var remoteCallParams = new Dictionary<string, object>();
        remoteCallParams["message"] = message;

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/send_global_message/", 
            remoteCallParams, 
            Wrap<GlobalMessage>(success),
            failure,
            retry);
    }

    public static void SendGroupChat(
        int groupId, 
        string message,
        bool shareCoordinate,
        RemoteSuccessCallback<GroupChat> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = false)
    {
        // All three values go in one request, and the boolean is sent as given under
        // share_coordinate.
        var remoteCallParams = new Dictionary<string, object> { { "group_id", groupId }, 
                                                                { "message", message },
                                                                { "share_coordinate", shareCoordinate } };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/send_group_chat/", 
            remoteCallParams, 
            Wrap<GroupChat>(success),
            failure,
            retry);
    }

    public static void SendGroupScoutReport(
        int groupId, 
        int scoutInstanceId,
        RemoteSuccessCallback<GroupChat> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = false)
    {
        // Only the ids travel, not the scout result itself, and "shallow" is always true here. The
        // reply comes back as a GroupChat, the same type a normal chat line returns.
        var remoteCallParams = new Dictionary<string, object> { { "group_id", groupId }, 
                                                                { "scout_instance_id", scoutInstanceId },
                                                                { "shallow", true } };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/send_group_scout_result/", 
            remoteCallParams, 
            Wrap<GroupChat>(success),
            failure,
            retry);
    }

    public static void SendGroupCombatReport(
        int groupId, 
        int combatInstanceId,
        RemoteSuccessCallback<GroupChat> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = false)
    {
        // Unlike the scout report, no "shallow" flag is added, so the combat is identified by its
        // instance id alone.
        var remoteCallParams = new Dictionary<string, object> { { "group_id", groupId }, 
                                                                { "combat_instance_id", combatInstanceId } };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/send_group_combat_result/", 
            remoteCallParams, 
            Wrap<GroupChat>(success),
            failure,
            retry);
    }

    public static void UpdateGroupTopic(
        int groupId, 
        string topic, 
        RemoteSuccessCallback<GroupTopic> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = true)
    {
        // The reply is a GroupTopic packet rather than a chat entry.
        var remoteCallParams = new Dictionary<string, object> { { "group_id", groupId }, 
                                                                { "topic", topic } };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/update_group_topic/", 
            remoteCallParams, 
            Wrap<GroupTopic>(success),
            failure,
            retry);
    }

    public static void SendFeedback(
        string feedback, 
        RemoteSuccessCallback<JObject> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = false)
    {
        var remoteCallParams = new Dictionary<string, object> { { "feedback", feedback } };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/send_feedback/", 
            remoteCallParams, 
            success,
            failure,
            retry);
    }

    public static void SetNoticesLastViewedId(
        int lastViewedId,
        RemoteSuccessCallback<JObject> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = true)
    {
        // Sends the id of the latest notice viewed as a single integer.
        var remoteCallParams = new Dictionary<string, object> { { "last_viewed_id", lastViewedId } };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/set_notices_last_viewed_id/", 
            remoteCallParams, 
            success,
            failure,
            retry);
    }

    public static void SendMail(
        string recipientUsername,
        string subject,
        string message,
        int parentMailId,
        RemoteSuccessCallback<JObject> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = false)
    {
        var remoteCallParams = new Dictionary<string, object> { { "recipient_username", recipientUsername }, 
                                                                { "subject", subject }, 
                                                                { "message", message } };
        // A negative parentMailId means the mail has no parent, and the key is left out. For
        // example, -1 sends only recipient, subject and message, while 42 adds parent_mail_id =
        // 42. Zero counts as a parent id and is sent.
        if(parentMailId >= 0) 
        { 
            remoteCallParams["parent_mail_id"] = parentMailId;
        }

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/send_mail/", 
            remoteCallParams, 
            success,
            failure,
            retry);
    }

    public static void MarkMailRead(
        int mailId,
        RemoteSuccessCallback<JObject> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = true)
    {
        var remoteCallParams = new Dictionary<string, object> { { "mail_id", mailId } };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/mark_mail_read/", 
            remoteCallParams, 
            success,
            failure,
            retry);
    }

    public static void RemoveMail(
        int mailId,
        RemoteSuccessCallback<JObject> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = true)
    {
        // Uses the same single key as MarkMailRead; only the endpoint differs.
        var remoteCallParams = new Dictionary<string, object> { { "mail_id", mailId } };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/remove_mail/", 
            remoteCallParams, 
            success,
            failure,
            retry);
    }

    public static void SetBlockedUser(
        int fromUserId,
        bool blocked,
        RemoteSuccessCallback<JObject> success, 
        RemoteFailureCallback<JObject> failure = null, 
        bool retry = true)
    {
        // A single endpoint handles both directions: blocked true or false chooses block or
        // unblock for fromUserId.
        var remoteCallParams = new Dictionary<string, object> { { "from_user_id", fromUserId }, 
                                                                { "blocked", blocked } };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/set_blocked_user/",
            remoteCallParams,
            Wrap<JObject>(success),
            failure,
            retry);
    }

    public static void IsBlockedUser(
        int userId,
        int fromUserId,
        RemoteSuccessCallback<JObject> success,
        RemoteFailureCallback<JObject> failure = null,
        bool retry = true)
    {
        // The argument names differ from the keys: userId is sent as receiver_user_id and
        // fromUserId as blocked_user_id. Swapping the two arguments therefore asks the reverse
        // question.
        var remoteCallParams = new Dictionary<string, object> {
            { "receiver_user_id", userId },
            { "blocked_user_id", fromUserId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/is_blocked_user/",
            remoteCallParams,
            Wrap<JObject>(success),
            failure, 
            retry);
    }

    public static void GetBlockedUsers(
        int userId,
        RemoteSuccessCallback<JObject> success,
        RemoteFailureCallback<JObject> failure = null,
        bool retry = true)
    {
        // The list is requested for the given user id, not an implicit current user, and the reply
        // is passed back as a wrapped JObject.
        var remoteCallParams = new Dictionary<string, object>
        {       
            { "user_id", userId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/message/get_blocked_users/",
            remoteCallParams,
            Wrap<JObject>(success),
            failure,
            retry);
    }
}
