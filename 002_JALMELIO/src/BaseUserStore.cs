using JALMELIO.Observation;

/// <summary>
/// Holds the signed-in user. The game's store registers OnUserUpdate for the "user" key;
/// observers of observableGameUser hear each update.
/// </summary>
public class BaseUserStore : BaseStore<BaseUserStore>
{
	public readonly ObservableObject<GameUser> observableGameUser = new ObservableObject<GameUser>();

	public BaseUserStore()
	{
		storeTrx.Add(observableGameUser);
	}

	public GameUser gameUser
	{
		get { return observableGameUser.val; }
	}

	/// <summary>
	/// Each "user" answer replaces the whole user; null (no user in the answer) is ignored.
	/// </summary>
	protected void OnUserUpdate(GameUser user)
	{
		if (user != null)
		{
			observableGameUser.val = user;
		}
	}
}
