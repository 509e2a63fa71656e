/*
 * Requests a user reset from the server's admin endpoint in one remote call, with no parameters
 * and retry turned off.
 */
#region Using Directives

using JALMELIO;
using Newtonsoft.Json.Linq;

#endregion

public class AdminManager : BaseManager
{
    #region Methods

    public static void ResetUser(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/admin/reset_user/", success, failure, false);
    }

    #endregion
}
