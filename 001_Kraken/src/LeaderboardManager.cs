/*
 * Fetches three leaderboards, each through the argument-less PerformRemoteCall form on
 * KrakenApplication.Instance.remoteClient. Each passes a LeaderboardPacket callback through
 * BaseManager.Wrap, and the three methods differ only in endpoint path.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;

public class LeaderboardManager : BaseManager {
    public static void GetUserPowerLeaderboard(RemoteSuccessCallback<LeaderboardPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/leaderboard/get_user_power_leaderboard/",
            BaseManager.Wrap(success), failure, retry);
    }

    /// <summary>
    /// Returns the same packet type as the power boards, so one handler can take the result of any
    /// of the three calls.
    /// </summary>
    public static void GetUserTroopkillLeaderboard(RemoteSuccessCallback<LeaderboardPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/leaderboard/get_user_troopkill_leaderboard/",
            BaseManager.Wrap(success), failure, retry);
    }

    public static void GetGroupPowerLeaderboard(RemoteSuccessCallback<LeaderboardPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/leaderboard/get_group_power_leaderboard/",
            BaseManager.Wrap(success), failure, retry);
    }
}
