/// <summary>
/// A group member's role, title, avatar and optional power, world and x, y position.
/// </summary>
public class GroupMember
{
    public int userId;
    public string username;
    public Role role;
    public string groupName;
    public int groupId;
    public long? power;
    public int? worldId;
    public int? x;
    public int? y;
    public string title;
    public int avatarId;
    public int avatarType;
}
