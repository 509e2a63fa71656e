/// <summary>
/// Another player that can be bought as an ally. owner is the player who holds it now (null when
/// free) and cost what buying it takes.
/// </summary>
public class BaseAlly<T> where T : GameUser
{
	public int userId;
	public string username;
	public int avatarId;
	public int avatarType;
	public T owner;
	public long cost;

	public bool Owned
	{
		get { return owner != null; }
	}

	/// <summary>
	/// Whether the signed-in player is the owner.
	/// </summary>
	public bool OwnedByMe
	{
		get
		{
			GameUser me = Singleton<BaseUserStore>.Instance.gameUser;
			return owner != null && me != null && owner.userId == me.userId;
		}
	}
}
