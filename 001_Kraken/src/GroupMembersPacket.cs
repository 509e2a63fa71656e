/*
 * Wraps a list of GroupMember records in its own object.
 */
using System.Collections.Generic;

public class GroupMembersPacket
{
    public List<GroupMember> groupMembers;
}
