/*
 * Three requests for clan chest rewards: stats for the current user, stats for a given group, and
 * collecting one chest instance. Each success callback is typed, either ClanChestRewardStats or
 * RewardCollectingPacket, so it passes through the inherited Wrap before reaching the remote
 * client. The failure callbacks stay on the raw JObject.
 */
using System.Collections.Generic;
using JALMELIO;

public class ClanRewardManager : BaseManager
{
  // post /game/clan_reward/get_user_clan_chest_reward_stats
  public static void GetClanChestRewardStats(
    RemoteSuccessCallback<ClanChestRewardStats> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // No parameter dictionary is built here; this uses the PerformRemoteCall overload that takes
    // only the path and the callbacks.
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/clan_reward/get_user_clan_chest_reward_stats/", Wrap(success),
      failure: failure, retry: retry);
  }

  // post /game/clan_reward/get_group_clan_chest_reward_stats
  public static void GetClanChestRewardStatsForGroup(int groupId,
    RemoteSuccessCallback<ClanChestRewardStats> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // groupId is the only field sent, in contrast to the user-level call above, which sends none.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "group_id", groupId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/clan_reward/get_group_clan_chest_reward_stats/", param, Wrap(success),
      failure: failure, retry: retry);
  }

  // post /game/clan_reward/collect_user_clan_chest
  public static void CollectClanChest(int instanceId,
    RemoteSuccessCallback<RewardCollectingPacket> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "instance_id", instanceId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/clan_reward/collect_user_clan_chest/", param, Wrap(success),
      failure: failure, retry: retry);
  }
}
