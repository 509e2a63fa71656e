/// <summary>
/// The player's account as the server sends it under "user" (user_id, username, avatar_id,
/// avatar_type); the game extends it with its own fields.
/// </summary>
public class GameUser
{
	/// <summary>
	/// What avatarId names: with ITEM it is the item id of the chosen avatar.
	/// </summary>
	public enum AvatarType
	{
		ITEM = 1,
	}

	public int userId;
	public string username;
	public int avatarId;
	public int avatarType;
}
