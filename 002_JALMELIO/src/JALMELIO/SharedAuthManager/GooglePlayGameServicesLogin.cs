namespace JALMELIO.SharedAuthManager
{
	/// <summary>
	/// Logs in with the server auth code of a Google Play Games sign-in.
	/// </summary>
	public class GooglePlayGameServicesLogin : GrantLogin
	{
		public GooglePlayGameServicesLogin(string authCode) : base(GrantType.GOOGLE_PLAY_GAME_SERVICE, "auth_code", authCode)
		{
		}
	}
}
