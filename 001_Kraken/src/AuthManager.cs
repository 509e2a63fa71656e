/*
 * Builds this game's login requests on top of the shared auth manager. Initialize must run first,
 * because it installs the factory whose auth parameters both calls start from, and that factory
 * adds the tech tree version. CreateGameUser adds the refresh token and username before building.
 * ResumeConnection builds first and then adds the notice, quest and competition values it was
 * given.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;
using JALMELIO;
using Newtonsoft.Json.Linq;

#endregion

public class AuthManager : SharedAuthManager
{
    #region Methods

    public static void Initialize()
    {
        authParametersFactory = new KrakenAuthParametersFactory();
    }

    /// <summary>
    /// Both callbacks are wrapped here, so the failure handler receives a LoginFailurePacket. The
    /// request uses LOGIN_TIMEOUT.
    /// </summary>
    public static void CreateGameUser<T>(string refreshToken, string username, RemoteSuccessCallback<T> success, RemoteFailureCallback<LoginFailurePacket> failure = null, bool retry = true) where T : new()
    {
        var authParameters = authParametersFactory.CreateAuthParameters();

        authParameters.parameters["refresh_token"] = refreshToken;
        authParameters.parameters["username"] = username;

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/auth/create_user/", authParameters.Build(), Wrap(success), Wrap(failure), retry, false, LOGIN_TIMEOUT);
    }

    public static void ResumeConnection<T>(int noticesLastId, int? questLastUpdateDate, IEnumerable<int> existingCompetitionInstanceIds, int? competitionLastUpdatedDate, RemoteSuccessCallback<T> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var authParameters = authParametersFactory.CreateAuthParameters();
        var final = authParameters.Build();

        // additional parameters
        final["notices_last_id"] = noticesLastId;
        if (questLastUpdateDate.HasValue)
        {
            final["quests_last_update_date"] = questLastUpdateDate.Value;
        }
        // A null or empty id sequence is left out of the request rather than sent as an empty
        // array.
        if (existingCompetitionInstanceIds != null && existingCompetitionInstanceIds.Count() > 0)
        {
            final["existing_competition_instance_ids"] = existingCompetitionInstanceIds;
        }
        // A date of 0 is treated like a missing value, so only a nonzero date is sent.
        if (competitionLastUpdatedDate.HasValue && competitionLastUpdatedDate.Value != 0)
        {
            final["competition_last_update_date"] = competitionLastUpdatedDate.Value;
        }

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/auth/resume_connection/", final, Wrap(success), failure, retry, false, LOGIN_TIMEOUT);
    }

    #endregion

    #region KrakenAuthParametersFactory

    protected class KrakenAuthParametersFactory : BaseAuthParametersFactory
    {
        public override AuthParameters CreateAuthParameters()
        {
            var authParams = base.CreateAuthParameters();
            var accessibleTechTree = TechTreeStore.Instance.techTree;

            // Sends -1 as the version when no tech tree is loaded yet.
            authParams.parameters["version"] = (accessibleTechTree != null) ? accessibleTechTree.version : -1;

            return authParams;
        }
    }
    #endregion
}
