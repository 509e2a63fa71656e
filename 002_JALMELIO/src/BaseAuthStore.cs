using JALMELIO.SharedAuthManager;

/// <summary>
/// The login session: the access token of the last successful login (sent with every request)
/// and the refresh token that logs the device in again, kept in PlayerPrefs through the
/// preference store under the server configuration's refresh token key.
/// </summary>
public class BaseAuthStore : BaseStore<BaseAuthStore>
{
	/// <summary>
	/// A login (for example from account linking) to use instead of the stored refresh token on
	/// the next login; the login screen clears it once a login packet has been handled.
	/// </summary>
	public static ILoginAuth overrideLogin;

	public string accessToken { get; private set; }

	public bool isLoggedIn
	{
		get { return !string.IsNullOrEmpty(accessToken); }
	}

	public string refreshToken
	{
		get { return Singleton<BasePreferenceStore>.Instance.refreshToken; }
		set { Singleton<BasePreferenceStore>.Instance.refreshToken = value; }
	}

	/// <summary>
	/// Keeps the tokens of a login or account creation answer. Returns whether the answer signed a
	/// user in (an empty access token means the device has no user yet). A new refresh token
	/// replaces the stored one; an answer without one keeps it.
	/// </summary>
	public bool ProcessLoginPacket(BaseLoginPacket packet)
	{
		if (packet == null)
		{
			accessToken = null;
			return false;
		}
		if (!string.IsNullOrEmpty(packet.refreshToken))
		{
			refreshToken = packet.refreshToken;
		}
		accessToken = string.IsNullOrEmpty(packet.accessToken) ? null : packet.accessToken;
		return isLoggedIn;
	}
}
