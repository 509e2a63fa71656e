/*
 * Request helpers for competitions: listing active ones, reading a user's progress, reading a
 * leaderboard, collecting rewards and reading contributions per participant. Failure and retry are
 * passed by position rather than by name, so the parameter order of PerformRemoteCall matters in
 * every call here. Typed success callbacks go through the inherited Wrap. GetActiveCompetitions
 * alone passes a raw JObject callback and no parameters.
 */
using System.Collections.Generic;
using JALMELIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class CompetitionManager : BaseManager
{
  /// <summary>
  /// Both constants are 0; the methods below do not read them and take their type and scope values
  /// only from arguments.
  /// </summary>
  public const int DEFAULT_LEADERBOARD_TYPE = 0;
  public const int PARTICIPANT_CONTRIBUTION_SCOPE_USER = 0;

  // post /game/competition/get_active_competitions
  public static void GetActiveCompetitions(
    RemoteSuccessCallback<JObject> success,
    RemoteFailureCallback<JObject> failure = null,
    bool retry = true)
      {
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/competition/get_active_competitions/", success, failure, retry);
  }

  // post /game/competition/get_progress
  public static void GetProgress(int competitionInstanceId,
    RemoteSuccessCallback<ResponsePacket<UserCompetition>> success,
    RemoteFailureCallback<JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "competition_instance_id", competitionInstanceId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/competition/get_progress/", param, Wrap(success), failure, retry);
  }

  // post /game/competition/get_leaderboard
  public static void GetLeaderboard(int competitionInstanceId, int classId, int divisionId, int leaderboardType,
    RemoteSuccessCallback<ResponsePacket<CompetitionLeaderboard>> success,
    RemoteFailureCallback<JObject> failure = null,
    bool retry = true)
  {
    // All four ints are required and are sent unchanged under their snake_case keys.
    var param = new Dictionary<string, object>()
    {
      { "competition_instance_id", competitionInstanceId },
      { "class_id", classId },
      { "division_id", divisionId },
      { "leaderboard_type", leaderboardType },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/competition/get_leaderboard/", param, Wrap(success), failure, retry);
  }

  // post /game/competition/collect_rewards
  public static void CollectRewards(int competitionInstanceId, int participantId, RemoteSuccessCallback<RewardCollectingPacket> success,
    RemoteFailureCallback<JObject> failure = null,
    bool retry = true)
  {
    // This overload sends no level. The overload below posts to the same path and adds a level
    // field.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "competition_instance_id", competitionInstanceId },
      { "participant_id", participantId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/competition/collect_rewards/", param, Wrap(success), failure, retry);
  }

  // post /game/competition/collect_rewards
  public static void CollectRewards(int competitionInstanceId, int participantId, int level, RemoteSuccessCallback<RewardCollectingPacket> success,
    RemoteFailureCallback<JObject> failure = null,
    bool retry = true, bool isSilentConnection = false)
  {
    // Same path as the two-id overload with level added. For example, level 3 gives
    // {competition_instance_id, participant_id, level: 3}.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "competition_instance_id", competitionInstanceId },
      { "participant_id", participantId },
      { "level", level },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/competition/collect_rewards/", param, Wrap(success), failure, retry);
  }

  // post /game/competition/get_participant_contributions
  public static void GetParticipantContributions(int competitionInstanceId, int participantId, int contributionScope,
    RemoteSuccessCallback<CompetitionParticipantContributionLeaderboard> success,
    RemoteFailureCallback<JObject> failure = null,
    bool retry = true)
  {
    // contributionScope is sent as a plain int under contribution_scope, alongside the competition
    // and participant ids.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "competition_instance_id", competitionInstanceId },
      { "participant_id", participantId },
      { "contribution_scope", contributionScope },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/competition/get_participant_contributions/", param, Wrap(success), failure, retry);
  }
}
