/*
 * A user's group, membership info, member list, optional join request count and recommended
 * groups.
 */
using System.Collections.Generic;

public class UserGroupStatus
{
    public Group group;
    public GroupInfo groupInfo;
    public List<GroupMember> groupMembers;
    public int? joinRequestCount;
    public List<Group> recommendedGroups;
}
