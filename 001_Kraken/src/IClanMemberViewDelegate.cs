
/// <summary>
/// Callback to view the given GroupMember.
/// </summary>
public interface IClanMemberViewDelegate
{
    void ViewGroupMember(GroupMember group);
}
