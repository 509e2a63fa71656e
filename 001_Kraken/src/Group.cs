/// <summary>
/// Group record: identity, owner, join settings, member count, and an optional limit and avatar.
/// </summary>
public class Group
{
    public int id;
    public string name;
    public string tag;
    public int ownerId;
    public string description;
    public bool autoAcceptJoin;
    public bool allowJoin;
    public int memberCount;
    public int? memberLimit;
    public int? groupAvatarId;
}
