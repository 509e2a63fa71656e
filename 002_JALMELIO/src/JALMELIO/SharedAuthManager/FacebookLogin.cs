namespace JALMELIO.SharedAuthManager
{
	/// <summary>
	/// Logs in with a Facebook access token.
	/// </summary>
	public class FacebookLogin : GrantLogin
	{
		public FacebookLogin(string accessToken) : base(GrantType.FACEBOOK, "access_token", accessToken)
		{
		}
	}
}
