using Valteren.Game;

public interface IClanMemberViewDelegate
{
    void ViewGroupMember(GroupMember group);
}
