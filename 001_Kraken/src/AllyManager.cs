/*
 * Wraps the server's ally endpoints as static calls. Each method builds an optional dictionary
 * with the server's snake_case keys, then passes the path, parameters, wrapped success callback,
 * failure callback and retry flag to the application's remote client. Nothing is stored here, and
 * results arrive only through the callbacks. The endpoints read status, ally lists and a single
 * ally, search by cost or username, and buy or drop an ally.
 */
#region Using Directives

using System.Collections.Generic;
using JALMELIO;
using Newtonsoft.Json.Linq;

#endregion

public class AllyManager : BaseManager
{
    #region Methods

    /// <summary>
    /// Sends no parameters, so it uses the remote call overload without a dictionary.
    /// </summary>
    public static void GetStatus(RemoteSuccessCallback<AllyStatusPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/ally/get_status/", Wrap(success), failure, retry);
    }

    public static void GetAllies(RemoteSuccessCallback<AllyListPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/ally/get_allies/", Wrap(success), failure, retry);
    }

    public static void GetAllyStatsInfo(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool ignoreErrorCache = false)
    {
        // The success callback is wrapped with an explicit JObject type, so the caller receives
        // the raw JSON object instead of a typed packet.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/ally/get_ally_stats_info/", Wrap<JObject>(success), failure, retry);
    }

    /// <summary>
    /// Both cost bounds and the limit and offset values are sent exactly as given; nothing here
    /// checks that minCost is below maxCost or that any value is non-negative.
    /// </summary>
    public static void SearchAllies(long maxCost, long minCost, int limit, int offset, RemoteSuccessCallback<AllyListPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object>
        {
            {"max_cost", maxCost},
            {"min_cost", minCost},
            {"limit", limit},
            {"offset", offset}
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/ally/search_allies/", parameters, Wrap(success), failure, retry);
    }

    /// <summary>
    /// The username is sent as given, with no trimming or null check here.
    /// </summary>
    public static void SearchAlliesByUsername(string allyUsername, RemoteSuccessCallback<AllyListPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object> { { "ally_username", allyUsername } };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/ally/search_allies_by_username/", parameters, Wrap(success), failure, retry);
    }

    public static void GetAlly(int allyUserId, RemoteSuccessCallback<Ally> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object>{{"ally_user_id", allyUserId}};

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/ally/get_ally/", parameters, Wrap(success), failure, retry);
    }

    /// <summary>
    /// Sends the cost the caller expects alongside the ally id, and the reply comes back as an
    /// AllyUpdate.
    /// </summary>
    public static void BuyAlly(int allyUserId, long expectedCost, RemoteSuccessCallback<AllyUpdate> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object>
        {
            {"ally_user_id", allyUserId},
            {"expected_cost", expectedCost}
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/ally/buy_ally/", parameters, Wrap(success), failure, retry);
    }

    /// <summary>
    /// Only asks for the refund amount for this ally id. DropAlly sends the same single
    /// ally_user_id parameter to a different endpoint to make the change.
    /// </summary>
    public static void GetDropAllyRefund(int allyUserId, RemoteSuccessCallback<AllyDropRefundPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object> { {"ally_user_id", allyUserId} };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/ally/get_drop_ally_refund/", parameters, Wrap(success), failure, retry);
    }

    public static void DropAlly(int allyUserId, RemoteSuccessCallback<AllyUpdate> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object> { {"ally_user_id", allyUserId} };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/ally/drop_ally/", parameters, Wrap(success), failure, retry);
    }

    #endregion
}
