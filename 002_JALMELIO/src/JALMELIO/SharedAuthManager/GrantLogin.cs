/*
 * Builds a login from a grant type and a dictionary of credential fields. Login then hands both to
 * the global SharedAuthManager.PerformLogin, together with the caller's success and failure
 * callbacks.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace JALMELIO.SharedAuthManager
{
	/// <summary>
	/// A login with an OAuth-style grant: grant_type plus the grant's credential fields.
	/// </summary>
	public class GrantLogin : ILoginAuth
	{
		private readonly GrantType grantType;
		private readonly Dictionary<string, object> credentials = new Dictionary<string, object>();

		public GrantLogin(GrantType grantType)
		{
			this.grantType = grantType;
		}

		public GrantLogin(GrantType grantType, string credentialKey, string credential) : this(grantType)
		{
			credentials[credentialKey] = credential;
		}

		protected void AddCredential(string key, string value)
		{
			// Assigning by key means a repeated key replaces the earlier value instead of
			// throwing.
			credentials[key] = value;
		}

		public void Login<T>(RemoteSuccessCallback<T> success, RemoteFailureCallback<JObject> failure)
		{
			global::SharedAuthManager.PerformLogin<T>(grantType, credentials, success, failure);
		}
	}
}
