/*
 * Request helpers for combat, scout and gathering results: marking them viewed, fetching them,
 * fetching shared copies, removing notices and asking for a computed attack total. Each method
 * builds a parameter dictionary and passes it to the remote client from
 * KrakenApplication.Instance. Calls whose callback is typed (Combat, ScoutResult, CombatStats)
 * route it through the inherited Wrap, and the rest hand over the raw JObject. The view and get
 * helpers come in combat, scout and gathering variants that differ only in path.
 * RemoveResultNotices alone can finish without any request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMELIO;
using Newtonsoft.Json;

public class CombatManager : BaseManager
{
  /// <summary>
  /// Sends a single int field, timestamp, with nothing else attached.
  /// </summary>
  public static void UpdateCombatTimestamp(int timestamp,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "timestamp", timestamp },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/update_combat_timestamp", param, success, failure: failure, retry: retry);
  }

  // Tracks a user viewing a combat result notice in the combats list.
  // post /game/combat/view_combat_result
  public static void ViewCombatResult(int instanceId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "instance_id", instanceId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/view_combat_result", param, success, failure: failure, retry: retry);
  }

  // Tracks a user viewing a scout result notice in the scout list.
  // post /game/combat/view_scout_result
  public static void ViewScoutResult(int instanceId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "instance_id", instanceId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/view_scout_result", param, success, failure: failure, retry: retry);
  }

  /// <summary>
  /// Gathering counterpart of ViewCombatResult and ViewScoutResult, sending the same instance_id
  /// field to the gathering path.
  /// </summary>
  public static void ViewGatheringResult(int instanceId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "instance_id", instanceId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/view_gathering_result", param, success, failure: failure, retry: retry);
  }

  // Gets a combat for viewing
  // post /game/combat/get_combat
  public static void GetCombat(int instanceId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "instance_id", instanceId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/get_combat", param, success, failure: failure, retry: retry);
  }

  // post /game/combat/get_scout
  public static void GetScout(int instanceId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "instance_id", instanceId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/get_scout", param, success, failure: failure, retry: retry);
  }

  /// <summary>
  /// Gathering counterpart of GetCombat and GetScout; its success callback receives the raw JObject
  /// rather than a typed model.
  /// </summary>
  public static void GetGathering(int instanceId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "instance_id", instanceId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/get_gathering", param, success, failure: failure, retry: retry);
  }

  // post /game/combat/get_shared_combat
  public static void GetSharedCombat(int instanceId, int participantId,
    RemoteSuccessCallback<Combat> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // A shared fetch names both the combat instance and a participant id, and the typed Combat
    // callback goes through Wrap.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "instance_id", instanceId },
      { "participant_id", participantId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/get_shared_combat", param, Wrap(success), failure: failure, retry: retry);
  }

  // post /game/combat/get_shared_scout_result
  public static void GetSharedScoutResult(int instanceId, int scouterId,
    RemoteSuccessCallback<ScoutResult> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // Same shape as GetSharedCombat, but the second id is sent as scouter_id and the result is
    // typed as ScoutResult.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "instance_id", instanceId },
      { "scouter_id", scouterId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/get_shared_scout_result", param, Wrap(success), failure: failure, retry: retry);
  }

  // Removes a single notice from the user's combat and scout list. Requires a delete handle along with the combat instance ID or scout instance ID.
  // post /game/combat/remove_result_notice
  public static void RemoveResultNotice(long deletionHandle, int? combatInstanceId = null, int? scoutInstanceId = null, int? gatheringInstanceId = null,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success = null,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // deletion_handle is always sent, and each instance id is added only when it has a value. With
    // combatInstanceId 42 alone the body is {deletion_handle, combat_instance_id: 42}. Passing two
    // or three ids sends them all, and passing none sends just the handle. success is optional
    // here and defaults to null.
    var param = new Dictionary<string, object>()
    {
      { "deletion_handle", deletionHandle },
    };

    if (combatInstanceId != null)
    {
      param.Add("combat_instance_id", combatInstanceId.Value);
    }

    if (scoutInstanceId != null)
    {
      param.Add("scout_instance_id", scoutInstanceId.Value);
    }

    if (gatheringInstanceId != null)
    {
      param.Add("gathering_instance_id", gatheringInstanceId.Value);
    }

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/remove_result_notice", param, success, failure: failure, retry: retry);
  }

  // post /game/combat/remove_result_notices
  public static void RemoveResultNotices(IEnumerable<long> deletionHandles,
    IEnumerable<int> combatInstanceIds = null, IEnumerable<int> scoutInstanceIds = null, IEnumerable<int> gatheringInstanceIds = null,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success = null,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // A null or empty handle list ends here without any request. In that case success, if given,
    // is invoked at once with null, so it must accept a null JObject. Count() enumerates the whole
    // sequence just to test for emptiness.
    if (deletionHandles == null || deletionHandles.Count() <= 0)
    {
      if (success != null)
      {
        success(null);
      }
      return;
    }

    // The handle and id sequences are added as the enumerable objects themselves, not serialized
    // to JSON strings as in GetTotalAttack. Each id list is added only when it is non-null, so an
    // empty but non-null list is still included.
    var param = new Dictionary<string, object>()
    {
      { "deletion_handles", deletionHandles },
    };

    if (combatInstanceIds != null)
    {
      param.Add("combat_instance_ids", combatInstanceIds);
    }

    if (scoutInstanceIds != null)
    {
      param.Add("scout_instance_ids", scoutInstanceIds);
    }

    if (gatheringInstanceIds != null)
    {
      param.Add("gathering_instance_ids", gatheringInstanceIds);
    }

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/remove_result_notices", param, success, failure: failure, retry: retry);
  }

  // post /game/combat/get_total_attack
  // calculates the total attack for the given composition of user troops.
  public static void GetTotalAttack(Dictionary<int, Dictionary<int, ulong>> troopsByUserId, Dictionary<int, List<int>> heroesByUserId,
    int targetType, int side, int biome,
    RemoteSuccessCallback<CombatStats> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // Both maps are keyed by user id and serialized to JSON strings, with keys written as strings.
    // Troops {7: {3: 500}} become "{"7":{"3":500}}", and heroes {7: [12, 15]} become
    // "{"7":[12,15]}". targetType, side and biome go as plain ints.
    var param = new Dictionary<string, object>()
    {
      { "troops_by_user_id", JsonConvert.SerializeObject(troopsByUserId) },
      { "heroes_by_user_id", JsonConvert.SerializeObject(heroesByUserId) },
      { "target_type", targetType },
      { "side", side },
      { "biome", biome },
    };

    // The result reaches the caller as CombatStats through Wrap.
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/combat/get_total_attack", param, Wrap(success), failure: failure, retry: retry);
  }
}
