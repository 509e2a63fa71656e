/// <summary>
/// Wraps a single GroupInfo record in its own object.
/// </summary>
public class GroupInfoPacket
{
    public GroupInfo groupInfo;
}
