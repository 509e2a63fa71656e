/*
 * Links a game account to an outside identity through two remote calls that every service shares:
 * one fetches the selections the server offers for a credential, and the other posts a map of user
 * ids to selection ids. A generic service manager holds the two endpoint paths, and each
 * credential type turns itself into request parameters. This lets one manager class serve the
 * static instances for username/password, Facebook and Google Play Games. The username/password
 * manager also adds an account creation call, and a separate static call fetches link display
 * info.
 */
using JALMELIO;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

public class LinkManager : BaseManager
{
    /// <summary>
    /// Contract for a credential: it returns the request parameters that identify the user to one
    /// link service, and both link calls start from this dictionary.
    /// </summary>
    public interface ILinkServiceAuthentication
    {
        Dictionary<string, object> AsRemoteCallParams();
    }

    /// <summary>
    /// Binds one credential type to one pair of endpoints. The constraint on T lets each call turn
    /// its credential into parameters without knowing which service it talks to.
    /// </summary>
    public class LinkServiceManager<T> where T : ILinkServiceAuthentication
    {
        protected string getSelectionsEndpoint = string.Empty;
        protected string linkUsersEndpoint = string.Empty;

        public LinkServiceManager(string getSelectionsEndpoint, string linkUsersEndpoint)
        {
            this.getSelectionsEndpoint = getSelectionsEndpoint;
            this.linkUsersEndpoint = linkUsersEndpoint;
        }

        /// <summary>
        /// Sends only the credential's parameters. The success callback goes through the base class
        /// Wrap, with LinkSelectionPacket as the type argument, before the remote client gets it.
        /// </summary>
        public void GetSelections(T authentication, RemoteSuccessCallback<LinkSelectionPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
        {
            Dictionary<string, object> remoteCallParams = authentication.AsRemoteCallParams();
            KrakenApplication.Instance.remoteClient.PerformRemoteCall(getSelectionsEndpoint, remoteCallParams, Wrap<LinkSelectionPacket>(success), failure, retry, true);
        }

        public void LinkUsers(T authentication, Dictionary<int, int> userIdSelectionMap, RemoteSuccessCallback<JObject> success,
            RemoteFailureCallback<JObject> failure = null, bool retry = true)
        {
            Dictionary<string, object> remoteCallParams = authentication.AsRemoteCallParams();
            // The map goes as a single JSON string, not as nested parameters; for example {1: 3,
            // 2: 5} becomes "{\"1\":3,\"2\":5}", because Json.NET writes integer keys as strings.
            // Adding this key leaves the credential untouched, because each AsRemoteCallParams in
            // this class returns a new dictionary.
            remoteCallParams["user_id_selection_map"] = JsonConvert.SerializeObject(userIdSelectionMap);
            KrakenApplication.Instance.remoteClient.PerformRemoteCall(linkUsersEndpoint, remoteCallParams, Wrap<JObject>(success), failure, retry, false);
        }
    }

    public class JalmelioIdAuthentication : ILinkServiceAuthentication
    {
        public JalmelioIdAuthentication(string username, string password)
        {
            this.username = username;
            this.password = password;
        }

        public string username
        {
            get;
            private set;
        }

        public string password
        {
            get;
            private set;
        }

        public Dictionary<string, object> AsRemoteCallParams()
        {
            return new Dictionary<string, object> { { "username", username }, { "password", password } };
        }
    }

    public class JalmelioIdLinkServiceManager : LinkServiceManager<JalmelioIdAuthentication>
    {
        /// <summary>
        /// Fixes the username/password service's two endpoint paths; every other member is
        /// inherited.
        /// </summary>
        public JalmelioIdLinkServiceManager() : base("/game/link/jalmelio_get_selections/", "/game/link/jalmelio_link_users/") {}

        public void CreateAccount(string username, string password, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
        {
            // Needs no credential object: the same two keys a JalmelioIdAuthentication would
            // produce are built inline.
            Dictionary<string, object> remoteCallParams = new Dictionary<string, object> { { "username", username }, { "password", password } };
            KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/link/jalmelio_create_account/", remoteCallParams, success, failure, retry, true);
        }
    }
    
    public class FacebookAuthentication : ILinkServiceAuthentication
    {
        public FacebookAuthentication(string accessToken)
        {
            this.accessToken = accessToken;
        }

        public string accessToken
        {
            get;
            private set;
        }

        public Dictionary<string, object> AsRemoteCallParams()
        {
            return new Dictionary<string, object> { { "access_token", accessToken } };
        }
    }

    /// <summary>
    /// One shared manager per service, with no per-call state. The Google Play Games entry names a
    /// credential class declared further down, which C# allows because member order does not matter
    /// for type references.
    /// </summary>
    public static readonly JalmelioIdLinkServiceManager JalmelioId = new JalmelioIdLinkServiceManager();
    public static readonly LinkServiceManager<FacebookAuthentication> Facebook = new LinkServiceManager<FacebookAuthentication>("/game/link/facebook_get_selections/", "/game/link/facebook_link_users/");
    public static readonly LinkServiceManager<GooglePlayGameServiceAuthentication> GooglePlayGameService = new LinkServiceManager<GooglePlayGameServiceAuthentication>("/game/link/gpgs_get_selections/", "/game/link/gpgs_link_users/");

    public class GooglePlayGameServiceAuthentication : ILinkServiceAuthentication
    {
        public GooglePlayGameServiceAuthentication(string token)
        {
            this.token = token;
        }

        public string token
        {
            get;
            private set;
        }

        public Dictionary<string, object> AsRemoteCallParams()
        {
            return new Dictionary<string, object> { { "token", token } };
        }
    }

    /// <summary>
    /// Sends no parameters (null is passed) and hands the reply back as a LinkDisplayInfoPacket
    /// through Wrap.
    /// </summary>
    public static void GetLinkDisplayInfo(RemoteSuccessCallback<LinkDisplayInfoPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/link/get_link_display_info/", null, Wrap<LinkDisplayInfoPacket>(success), failure, retry);
    }
}
