/*
 * Builds the client requests for group features. Each static method packs its inputs into a
 * string-keyed dictionary whose keys are the snake_case names the endpoint reads. It then hands
 * the endpoint path, that dictionary, the callbacks and the retry flag to
 * KrakenApplication.Instance.remoteClient.PerformRemoteCall. No method keeps state or waits for
 * the reply, so results reach the caller only through the success or failure callback. Typed
 * success callbacks go through BaseManager.Wrap first, while DropMember and RejectJoin pass their
 * JObject callbacks straight through.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

/// <summary>
/// Every member is static, so the class is used without an instance, and the inherited Wrap is
/// reached through the BaseManager type name.
/// </summary>
public class GroupManager : BaseManager {
    /// <summary>
    /// Requests one group by its numeric id, and the reply arrives as a Group through the wrapped
    /// callback. failure defaults to null and retry to true, the same defaults every method in this
    /// class uses.
    /// </summary>
    public static void GetGroup(int groupId, RemoteSuccessCallback<Group> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/get_group/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// Takes no identifier, so it uses the PerformRemoteCall form without an argument dictionary,
    /// and which group comes back is decided entirely on the remote side.
    /// </summary>
    public static void GetGroupForUser(RemoteSuccessCallback<Group> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/get_group_for_user/",
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// The success type is GroupInfoPacket rather than Group, as it is for RequestJoin, LeaveGroup
    /// and CreateGroup, so one handler shape can serve all four.
    /// </summary>
    public static void DeleteGroup(int groupId, RemoteSuccessCallback<GroupInfoPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/delete_group/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// Both ids are plain ints sent under group_id and new_owner_id, and nothing here checks that
    /// they differ before the request goes out.
    /// </summary>
    public static void ChangeGroupOwner(int groupId, int newOwnerId, RemoteSuccessCallback<Group> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "new_owner_id", newOwnerId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/change_group_owner/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// The name is stored as given, with no trimming or null check, and a null name still becomes
    /// the value of the name key.
    /// </summary>
    public static void GetGroupByName(string name, RemoteSuccessCallback<Group> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "name", name }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/get_group_by_name/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// role is a bare int with no range check here, so the caller must pass a value the endpoint
    /// accepts. For example, group 12, member 40 and role 2 send group_id 12, member_id 40 and role
    /// 2.
    /// </summary>
    public static void SetMemberRole(int groupId, int memberId, int role, RemoteSuccessCallback<GroupMember> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "member_id", memberId },
            { "role", role }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/set_member_role/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    public static void GetMembers(int groupId, RemoteSuccessCallback<GroupMembersPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/get_members/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// Pending requests come back as a UsersPacket rather than the GroupMembersPacket that
    /// GetMembers yields.
    /// </summary>
    public static void GetJoinRequests(int groupId, RemoteSuccessCallback<UsersPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/get_join_requests/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    public static void RequestJoin(int groupId, RemoteSuccessCallback<GroupInfoPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/request_join/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// AcceptJoin and RejectJoin build identical group_id and member_id dictionaries. They differ
    /// only in endpoint path and success type: a wrapped GroupMember here, and a raw JObject for
    /// RejectJoin.
    /// </summary>
    public static void AcceptJoin(int groupId, int memberId, RemoteSuccessCallback<GroupMember> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "member_id", memberId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/accept_join/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    public static void LeaveGroup(int groupId, RemoteSuccessCallback<GroupInfoPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/leave_group/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// The success callback is already typed on JObject, so it is handed to PerformRemoteCall
    /// directly, with no BaseManager.Wrap step.
    /// </summary>
    public static void DropMember(int groupId, int memberId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "member_id", memberId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/drop_member/", args,
            success, failure, retry);
    }

    public static void RejectJoin(int groupId, int memberId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "member_id", memberId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/reject_join/", args,
            success, failure, retry);
    }

    /// <summary>
    /// SetDescription, SetAllowJoin and SetAutoAcceptJoin each send one setting under its own key
    /// next to group_id, and each answers with a Group.
    /// </summary>
    public static void SetDescription(int groupId, string description, RemoteSuccessCallback<Group> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "description", description }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/set_description/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// allowJoin is boxed as a bool in the object-valued dictionary, so it reaches
    /// PerformRemoteCall as a boolean rather than as a number or string.
    /// </summary>
    public static void SetAllowJoin(int groupId, bool allowJoin, RemoteSuccessCallback<Group> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "allow_join", allowJoin }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/set_allow_join/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    public static void SetAutoAcceptJoin(int groupId, bool autoAcceptJoin, RemoteSuccessCallback<Group> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "group_id", groupId },
            { "auto_accept_join", autoAcceptJoin }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/set_auto_accept_join/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// name, tag and description are all strings, so arguments swapped at a call site still compile
    /// and land under the wrong keys.
    /// </summary>
    public static void CreateGroup(string name, string tag, string description, bool autoAcceptJoin, bool allowJoin, bool usePoints, RemoteSuccessCallback<GroupInfoPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "name", name },
            { "description", description },
            { "tag", tag },
            { "auto_accept_join", autoAcceptJoin },
            { "allow_join", allowJoin },
            { "use_points", usePoints }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/create_group/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// Sends the search text under name, the same key GetGroupByName uses. It calls a different
    /// endpoint and expects a GroupsPacket instead of one Group.
    /// </summary>
    public static void SearchGroups(string name, RemoteSuccessCallback<GroupsPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "name", name }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/search_groups/", args,
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// Like GetGroupForUser, it sends only the path and callbacks, with no argument dictionary.
    /// </summary>
    public static void GetRecommendedGroups(RemoteSuccessCallback<GroupsPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/get_recommended_groups/",
            BaseManager.Wrap(success), failure, retry);
    }

    public static void GetUserGroupStatus(RemoteSuccessCallback<UserGroupStatus> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/group/get_user_group_status/",
            BaseManager.Wrap(success), failure, retry);
    }
}
