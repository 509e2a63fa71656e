/*
 * Wraps the group wall endpoints. Each static method fills a string-keyed argument dictionary and
 * forwards it, with the endpoint path, callbacks and retry flag, to
 * KrakenApplication.Instance.remoteClient.PerformRemoteCall. The reply reaches the caller only
 * through a callback. Every success callback here, the JObject-typed ones included, passes through
 * BaseManager.Wrap first.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

public class GroupWallManager : BaseManager {
    /// <summary>
    /// retry defaults to false for posting, unlike every other method in this class, so it is
    /// passed as true only when a caller asks for it explicitly.
    /// </summary>
    public static void PostGroupComment(int groupId, string comment, RemoteSuccessCallback<GroupCommentUpdate> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "comment", comment }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group_wall/post_comment/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// Each paging argument is nullable and is added only when it has a value, so an omitted one is
    /// absent rather than sent as null, while response_package is always true. Example:
    /// lastModifyTime null, limit 20 and offset 40 send group_id, response_package, limit 20 and
    /// offset 40. A value of 0 is not null, so it is sent.
    /// </summary>
    public static void GetOtherGroupComments(int groupId, int? lastModifyTime, int? limit, int? offset, RemoteSuccessCallback<ResponsePacket<List<GroupComment>>> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "response_package", true }
        };

        if (lastModifyTime != null) {
            args["last_modify_time"] = lastModifyTime.Value;
        }

        if (limit != null) {
            args["limit"] = limit.Value;
        }

        if (offset != null) {
            args["offset"] = offset.Value;
        }

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group_wall/get_comments/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    public static void DeleteGroupComment(int groupId, int commentId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "comment_id", commentId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group_wall/delete_comment/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// Unlike the other wall calls, this one carries no group_id: the request is keyed by user_id
    /// and from_user_id. The blocked flag is sent as given, so one method serves both values.
    /// </summary>
    public static void SetBlockedUser(int userId, int fromUserId, bool blocked, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "user_id", userId },
            { "from_user_id", fromUserId },
            { "blocked", blocked }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group_wall/set_blocked_user/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    public static void IsBlockedUser(int userId, int groupId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "user_id", userId },
            { "group_id", groupId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group_wall/is_blocked_user/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    public static void GetBlockedUsers(int groupId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group_wall/get_blocked_users/", args,
            BaseManager.Wrap(success), failure, retry);
    }
}
