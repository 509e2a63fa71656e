namespace JALMELIO.SharedAuthManager
{
	/// <summary>
	/// Logs in with the username and password of a studio account.
	/// </summary>
	public class PasswordLogin : GrantLogin
	{
		public PasswordLogin(string username, string password) : base(GrantType.PASSWORD)
		{
			AddCredential("username", username);
			AddCredential("password", password);
		}
	}
}
