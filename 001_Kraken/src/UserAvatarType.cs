/// <summary>
/// Values of a user's avatar_type: an avatar picked from the avatar items (AvatarType.ITEM).
/// </summary>
public static class UserAvatarType
{
    public const int AVATAR = (int)AvatarType.ITEM;
}
