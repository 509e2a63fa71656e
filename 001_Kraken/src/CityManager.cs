/*
 * Static request helpers for land actions in the city: attacking a land, exploring it, collecting
 * its drops, constructing buildings on it, assigning defending heroes and polling it. Each helper
 * packs its arguments into a string-keyed dictionary. It then hands that dictionary to the remote
 * client held by KrakenApplication.Instance, together with the caller's success and failure
 * callbacks and the retry flag. Results come back only through those callbacks, as raw JObject
 * values. No state is kept between calls. DefenceLink is the one helper that sends nothing and
 * only opens a dialog.
 */
using System.Collections.Generic;
using JALMELIO;
using Newtonsoft.Json;

public class CityManager : BaseManager
{
  // post /game/city/attack_land_pve
  public static void AttackLandPve(int landId, List<int> heroes, Dictionary<int, ulong> troops,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // Heroes and troops are sent as JSON strings, not as nested objects. Heroes [4, 9] become the
    // string "[4,9]", and troops {2: 150} become "{"2":150}" because Newtonsoft writes dictionary
    // keys as strings. The notice id is read from NoticeStore at the moment the dictionary is
    // built, so each attack carries whatever id is current when it is sent.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"land_id", landId},
      {"heroes", JsonConvert.SerializeObject(heroes)},
      {"troops", JsonConvert.SerializeObject(troops)},

      // for shared combats
      {"notices_last_id", NoticeStore.Instance.lastId},
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/attack_land_pve", param, success, failure: failure, retry: retry);
  }

  /// <summary>
  /// usePoints is passed through unchanged as use_points beside the land id, with no check made
  /// here.
  /// </summary>
  public static void StartLandExploration(int landId, bool usePoints,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"land_id", landId},
      {"use_points", usePoints},
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/start_land_exploration/", param, success, failure: failure, retry: retry);
  }

  /// <summary>
  /// Only the land id is sent. Compare SpeedupLandExplorationToken, which also names a token, an
  /// amount and the expected completion time.
  /// </summary>
  public static void SpeedupLandExploration(int landId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"land_id", landId},
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/speedup_land_exploration/", param, success, failure: failure, retry: retry);
  }

  /// <summary>
  /// Spends speedup tokens on a land exploration. The int timestamp goes out as
  /// expected_completion_date next to the token id and amount, and retry defaults to false here
  /// rather than true.
  /// </summary>
  public static void SpeedupLandExplorationToken(int landId, int speedupTokenId, int amount, int expectedCompletionDateTimestamp,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = false)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"land_id", landId},
      {"speedup_token_id", speedupTokenId},
      {"amount", amount},
      {"expected_completion_date", expectedCompletionDateTimestamp}
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/speedup_land_exploration_token/", param, success, failure: failure, retry: retry);
  }

  // post /game/city/collect_land_drops
  public static void CollectLandDrops(int landId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // One land id per call, so collecting from several lands takes several requests.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"land_id", landId},
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/collect_land_drops/", param, success, failure: failure, retry: retry);
  }

  // post /game/city/start_building_construction
  public static void StartBuildingConstruction(int landId, int buildingId, int buildingLevel, bool usePoints,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // The building id and level are sent together with the land id, so the caller chooses which
    // level to build. usePoints goes out as use_points.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"land_id", landId},
      {"building_id", buildingId},
      {"building_level", buildingLevel},
      {"use_points", usePoints},
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/start_building_construction/", param, success, failure: failure, retry: retry);
  }

  // post /game/city/speedup_building_construction
  public static void SpeedupBuildingConstruction(int landId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"land_id", landId},
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/speedup_building_construction/", param, success, failure: failure, retry: retry);
  }

  /// <summary>
  /// Same four fields and the same false retry default as SpeedupLandExplorationToken, sent to the
  /// building construction path instead.
  /// </summary>
  public static void SpeedupBuildingConstructionToken(int landId, int speedupTokenId, int amount, int expectedCompletionDateTimestamp,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = false)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"land_id", landId},
      {"speedup_token_id", speedupTokenId},
      {"amount", amount},
      {"expected_completion_date", expectedCompletionDateTimestamp}
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/speedup_building_construction_token/", param, success, failure: failure, retry: retry);
  }

  // post /game/city/assign_defence
  public static void AssignDefence(List<int> heroes,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // The hero list is serialized to a JSON string as in AttackLandPve, so an empty list is sent
    // as "[]".
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"heroes", JsonConvert.SerializeObject(heroes)}
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/assign_defence", param, success, failure: failure, retry: retry);
  }

  /// <summary>
  /// Makes no request and takes no arguments; it only asks KrakenScreenController to show
  /// CityDefenceDialogController.
  /// </summary>
  public static void DefenceLink()
  {
    KrakenScreenController.Instance.ShowDialog<CityDefenceDialogController>();
  }

  // post /game/city/poll_land
  public static void PollLand(int landId, int noticesLastId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true, bool autoPromptGroups = false)
  {
    // Unlike AttackLandPve, which reads the last notice id from NoticeStore itself, this method
    // takes noticesLastId from the caller. It is also the only call here that passes showLoader:
    // false.
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      {"land_id", landId},
      {"notices_last_id", noticesLastId},
    };
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/city/poll_land/", param, success, failure: failure, retry: retry, showLoader: false);
  }
}
