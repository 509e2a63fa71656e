using Newtonsoft.Json.Linq;

namespace JALMELIO.SharedAuthManager
{
	/// <summary>
	/// One way to log in (password, a social account, a refresh token...). A login object can be
	/// kept and run again later, as account linking does across a restart.
	/// </summary>
	public interface ILoginAuth
	{
		void Login<T>(RemoteSuccessCallback<T> success, RemoteFailureCallback<JObject> failure);
	}
}
