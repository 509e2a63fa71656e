/*
 * Requests group data from GroupManager and feeds the results into GroupStore: the user's group
 * status goes through the store's handler, and a group's join requests go in under that group's
 * id.
 */
using UnityEngine;

using Newtonsoft.Json.Linq;

public class GroupService : AbstractPointsService
{
    public static void RefreshUserGroupStatus()
    {
        GroupManager.GetUserGroupStatus(
            new RemoteSuccessCallback<UserGroupStatus>(Singleton<GroupStore>.Instance.HandleGroupStatusUpdate),
            KrakenUtility.GetDefaultFailureCallback(),
            true);
    }

    public static void GetJoinRequests(int groupId)
    {
        GroupManager.GetJoinRequests(
            groupId,
            new RemoteSuccessCallback<UsersPacket>((data) =>
            {
                // The closure passes groupId along with the users so the store can file them under
                // that group.
                Singleton<GroupStore>.Instance.HandleJoinRequestsUpdate(groupId, data.users);
            }),
            KrakenUtility.GetDefaultFailureCallback(null, null, null, true),
            true);
    }
}
