/// <summary>
/// Hooks OnUserUpdate to "user" server responses and re-exposes the base Instance and gameUser cast
/// to UserStore and User.
/// </summary>
public class UserStore : BaseUserStore
{
	public UserStore() : base()
	{
		BaseApplication.Instance.remoteClient.AddResponseHook<User>("user", this, OnUserUpdate);
	}

	public new static UserStore Instance
	{
		get { return _instance as UserStore; }
	}

	public new User gameUser { get { return base.gameUser as User; } }
}
