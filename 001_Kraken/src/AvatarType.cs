/// <summary>
/// Avatar kinds; ITEM, with value 1, is the only member.
/// </summary>
public enum AvatarType
{
    ITEM = 1
}
