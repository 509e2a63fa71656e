using System.Collections.Generic;
using JALMELIO;
using JALMELIO.SharedAuthManager;
using JALMELIO.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Logs the device in. POST game/auth/login/ with the auth parameters, a grant_type and that
/// grant's credentials; the answer (a login packet: access_token, refresh_token, the game state...)
/// has its tokens kept in BaseAuthStore before the caller sees it. An empty access_token means the
/// device has no user yet; the game then creates one (game/auth/create_user/).
/// The login used is, in order: BaseAuthStore.overrideLogin (set by account linking), the stored
/// refresh token, or a temporary login of this device.
/// </summary>
public class SharedAuthManager : BaseManager
{
	public const string LOGIN_PATH = "game/auth/login/";

	/// <summary>
	/// Seconds an auth request may take; longer than other calls, since the answer carries the
	/// whole game state.
	/// </summary>
	public const int LOGIN_TIMEOUT = 20;

	protected static BaseAuthParametersFactory authParametersFactory = new BaseAuthParametersFactory();

	public static void Login<T>(RemoteSuccessCallback<T> success, RemoteFailureCallback<JObject> failure)
	{
		ILoginAuth login = BaseAuthStore.overrideLogin;
		if (login == null)
		{
			string refreshToken = Singleton<BaseAuthStore>.Instance.refreshToken;
			if (!string.IsNullOrEmpty(refreshToken))
			{
				login = new GrantLogin(GrantType.REFRESH_TOKEN, "refresh_token", refreshToken);
			}
			else
			{
				login = new GrantLogin(GrantType.TEMPORARY);
			}
		}
		login.Login<T>(success, failure);
	}

	/// <summary>
	/// Sends one login with the given grant and credentials.
	/// </summary>
	internal static void PerformLogin<T>(GrantType grantType, Dictionary<string, object> credentials, RemoteSuccessCallback<T> success, RemoteFailureCallback<JObject> failure)
	{
		AuthParameters authParameters = authParametersFactory.CreateAuthParameters();
		authParameters.parameters["grant_type"] = grantType.ToString();
		foreach (KeyValuePair<string, object> credential in credentials)
		{
			authParameters.parameters[credential.Key] = credential.Value;
		}

		Logging.Log("SharedAuthManager: logging in with grant {0}", grantType);
		BaseApplication.Instance.remoteClient.PerformRemoteCall(LOGIN_PATH, authParameters.Build(), data =>
		{
			JsonSerializer serializer = JsonSerializer.Create(JsonSerializationUtility.SerializerSettings);
			BaseLoginPacket packet = data != null ? data.ToObject<BaseLoginPacket>(serializer) : null;
			Singleton<BaseAuthStore>.Instance.ProcessLoginPacket(packet);
			if (success != null)
			{
				success(data != null ? data.ToObject<T>(serializer) : default(T));
			}
		}, failure, false, false, LOGIN_TIMEOUT);
	}
}
