/// <summary>
/// Join, kick or leave data; ChatMessage checks joined before kicked when wording it.
/// </summary>
public class GroupMemberChange
{
    public int userId;
    public int avatarId;
    public string username;
    public bool joined;
    public bool kicked;
}
