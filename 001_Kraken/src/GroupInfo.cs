/// <summary>
/// Holds a membership in a group, with role and title. While the role is PENDING, the Active
/// getters return null for id, name, tag and avatar, so a pending membership reads as no group. The
/// raw fields keep their values.
/// </summary>
public class GroupInfo
{
    // Overriding getters
    public int? ActiveGroupId
    {
        get
        {
            return role == Role.PENDING ? null : (int?)groupId;
        }
    }
    public string ActiveGroupName
    {
        get
        {
            return role == Role.PENDING ? null : groupName;
        }
    }
    public string ActiveGroupTag
    {
        get
        {
            return role == Role.PENDING ? null : groupTag;
        }
    }
    public int? ActiveGroupAvatarId
    {
        get
        {
            return role == Role.PENDING ? null : groupAvatarId;
        }

    }

    // Data
    public int groupId;
    public Role role;
    public string groupName;
    public string groupTag;
    public int? groupAvatarId;
    public string title;
}
