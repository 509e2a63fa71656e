/*
 * Static request builders for world-map endpoints. Each packs its arguments into a dictionary,
 * turning hero lists, troop dictionaries and client state into JSON strings, and posts it through
 * the application's remote client. Callbacks typed with a packet class go through
 * BaseManager.Wrap, while JObject callbacks are passed as they are. March requests that carry
 * troops first drop zero counts, and optional values are added only when present. Every call
 * except the coordinates lookup passes a trailing true to PerformRemoteCall.
 */
using System.Collections.Generic;
using System.Linq;
using JALMELIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class WorldManager : BaseManager {
  /// <summary>
  /// Returns a new dictionary holding only troop types with a non-zero count and leaves the
  /// argument untouched; e.g. {1: 50, 2: 0} becomes {1: 50}. Null passes through as null.
  /// </summary>
  private static Dictionary<int, ulong> TrimTroops(Dictionary<int, ulong> troops)
  {
    if (troops == null) return null;
    return troops.Where((entry) => entry.Value > 0L)
      .ToDictionary(entry => entry.Key, entry => entry.Value);
  }

  /// <summary>
  /// The success callback receives the raw JObject unwrapped, and include_future_objects is
  /// forwarded as a bool.
  /// </summary>
  public static void GetWorldStateByCoordinates(int x, int y, bool includeFutureObjects, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
    Dictionary<string, object> args = new Dictionary<string, object> {
      {"x", x},
      {"y", y},
      {"include_future_objects", includeFutureObjects}
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/get_world_state_by_coordinates", args, success, failure, retry);
  }

  /// <summary>
  /// Uses the PerformRemoteCall overload that takes no arguments, and retry defaults to false here.
  /// </summary>
  public static void GetUserCity(RemoteSuccessCallback<UserCityPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    KrakenApplication.Instance.remoteClient.PerformRemoteCall(
      "game/world/get_user_city",
      BaseManager.Wrap(success),
      failure,
      retry,
      true);
  }

  /// <summary>
  /// Heroes and troops go out as JSON strings, not nested objects. Newtonsoft writes int keys as
  /// strings, so troops {3: 120} become the text {"3":120}. A null list or dictionary becomes the
  /// text null.
  /// </summary>
  public static void SendUserOffensiveMarch(int targetType, int targetId, int targetX, int targetY, List<int> heroes, Dictionary<int, ulong> troops, int departureDelay, int? rallyDuration, RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    // Reassigning the parameter only swaps the local reference, so the caller's dictionary keeps
    // its zero entries.
    troops = TrimTroops(troops);
    var args = new Dictionary<string, object> {
      {"target_type", targetType},
      {"target_id", targetId},
      {"target_x", targetX},
      {"target_y", targetY},
      {"heroes", JsonConvert.SerializeObject(heroes)},
      {"troops", JsonConvert.SerializeObject(troops)},
      {"departure_delay", departureDelay}
    };
    // rally_duration is sent only when a value is given, so a null leaves the key out of the
    // request entirely.
    if(rallyDuration.HasValue) {
      args["rally_duration"]  = rallyDuration.Value;
    }
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/send_user_offensive_march", args, BaseManager.Wrap<UserMarchPacket>(success), failure, retry, true);
  }

  /// <summary>
  /// Builds the same request as SendUserOffensiveMarch without departure_delay and posts it to the
  /// dynamic-march endpoint.
  /// </summary>
  public static void SendUserOffensiveDynamicMarch(int targetType, int targetId, int targetX, int targetY, List<int> heroes, Dictionary<int, ulong> troops, int? rallyDuration, RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    troops = TrimTroops(troops);
    var args = new Dictionary<string, object> {
      {"target_type", targetType},
      {"target_id", targetId},
      {"target_x", targetX},
      {"target_y", targetY},
      {"heroes", JsonConvert.SerializeObject(heroes)},
      {"troops", JsonConvert.SerializeObject(troops)}
    };
    if(rallyDuration.HasValue) {
      args["rally_duration"]  = rallyDuration.Value;
    }
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/send_user_offensive_dynamic_march", args, BaseManager.Wrap<UserMarchPacket>(success), failure, retry, true);
  }

  /// <summary>
  /// Sends neither heroes nor a rally duration, only the target and the trimmed troops.
  /// </summary>
  public static void SendUserDefensiveMarch(int targetType, int targetId, int targetX, int targetY, Dictionary<int, ulong> troops, RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    troops = TrimTroops(troops);
    var args = new Dictionary<string, object> {
      {"target_type", targetType},
      {"target_id", targetId},
      {"target_x", targetX},
      {"target_y", targetY},
      {"troops", JsonConvert.SerializeObject(troops)}
    };
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/send_user_defensive_march", args, BaseManager.Wrap<UserMarchPacket>(success), failure, retry, true);
  }

  /// <summary>
  /// Like the defensive march, but it always names the combat instance to join.
  /// </summary>
  public static void SendUserRallyJoinMarch(int targetType, int targetId, int targetX, int targetY, Dictionary<int, ulong> troops, int combatInstanceId, RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    troops = TrimTroops(troops);
    var args = new Dictionary<string, object> {
      {"target_type", targetType},
      {"target_id", targetId},
      {"target_x", targetX},
      {"target_y", targetY},
      {"troops", JsonConvert.SerializeObject(troops)},
      {"combat_instance_id", combatInstanceId}
    };
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/send_user_rally_join_march", args, BaseManager.Wrap<UserMarchPacket>(success), failure, retry, true);
  }
  
  /// <summary>
  /// Sends heroes and trimmed troops as in the offensive march; combat_instance_id is added only
  /// when a value is given.
  /// </summary>
  public static void SendUserGatheringMarch(int targetType, int targetId, int targetX, int targetY, List<int> heroes, Dictionary<int, ulong> troops, int? combatInstanceId, RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    troops = TrimTroops(troops);
    var args = new Dictionary<string, object> {
      {"target_type", targetType},
      {"target_id", targetId},
      {"target_x", targetX},
      {"target_y", targetY},
      {"heroes", JsonConvert.SerializeObject(heroes)},
      {"troops", JsonConvert.SerializeObject(troops)}
    };
    if(combatInstanceId != null) {
      args["combat_instance_id"] = combatInstanceId.Value;
    }
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/send_user_gathering_march", args, BaseManager.Wrap<UserMarchPacket>(success), failure, retry, true);
  }

  /// <summary>
  /// Carries only the target, with no heroes or troops.
  /// </summary>
  public static void SendUserScoutingMarch(int targetType, int targetId, int targetX, int targetY, RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    var args = new Dictionary<string, object> {
      {"target_type", targetType},
      {"target_id", targetId},
      {"target_x", targetX},
      {"target_y", targetY}
    };
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/send_user_scouting_march", args, BaseManager.Wrap<UserMarchPacket>(success), failure, retry, true);
  }

  /// <summary>
  /// Targets a map position by coordinates alone, with no target type or id, plus the spell and its
  /// level.
  /// </summary>
  public static void SendUserCastingMarch(int targetX, int targetY, int spellId, int spellLevel, RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    var args = new Dictionary<string, object> {
      {"target_x", targetX},
      {"target_y", targetY},
      {"spell_id", spellId},
      {"spell_level", spellLevel}
    };
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/send_user_casting_march", args, BaseManager.Wrap<UserMarchPacket>(success), failure, retry, true);
  }

  /// <summary>
  /// The four resource amounts are sent unchanged as longs, with no trimming like the troop
  /// dictionaries get.
  /// </summary>
  public static void SendUserResourceMarch(int targetId, int targetX, int targetY, long res1, long res2, long res3, long res4, RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    var args = new Dictionary<string, object> {
      {"target_id", targetId},
      {"target_x", targetX},
      {"target_y", targetY},
      {"res1", res1},
      {"res2", res2},
      {"res3", res3},
      {"res4", res4}
    };
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/send_user_resource_march", args, BaseManager.Wrap<UserMarchPacket>(success), failure, retry, true);
  }
  
  /// <summary>
  /// Recall and send-back default retry to true, unlike the march-sending calls, and hand the raw
  /// JObject to success.
  /// </summary>
  public static void RecallUserMarch(int marchType, int marchId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
    var args = new Dictionary<string, object> {
      { "march_type", marchType },
      { "march_id", marchId }
    };
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/recall_user_march", args, success, failure, retry, true);
  }

  /// <summary>
  /// Posts to return_other_user_march with the same march type and id arguments as RecallUserMarch.
  /// </summary>
  public static void SendbackOtherUserMarch(int marchType, int marchId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
    var args = new Dictionary<string, object> {
      { "march_type", marchType },
      { "march_id", marchId }
    };
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/return_other_user_march", args, success, failure, retry, true);
  }

  public static void ApplyInstantSpell(int spellId, int targetX, int targetY, Dictionary<string, object> clientState, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    var args = new Dictionary<string, object> {
      {"spell_id", spellId},
      {"target_x", targetX},
      {"target_y", targetY}
    };
    
    // client_state is added only when the dictionary is non-empty and is serialized to a JSON
    // string; a null or empty dictionary leaves the key out.
    if(clientState != null && clientState.Count > 0) {
      args["client_state"] = JsonConvert.SerializeObject(clientState);
    }
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/apply_instant_spell", args, success, failure, retry, true);
  }

  //Bookmarks
  public static void GetBookmarks(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
    // No arguments are sent, and success receives the raw JObject.
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/get_bookmarks", success, failure, retry, true);
  }

  /// <summary>
  /// The bookmark type is sent as its underlying int value, and the success callback is wrapped for
  /// a BookmarksPacket.
  /// </summary>
  public static void CreateBookmark(int x, int y, string name, Bookmark.Type bookmarkType, RemoteSuccessCallback<BookmarksPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
    var args = new Dictionary<string, object> {
      {"x", x},
      {"y", y},
      {"name", name},
      {"bookmark_type", (int)bookmarkType},
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/create_bookmark", args, BaseManager.Wrap(success), failure, retry, true);
  }

  /// <summary>
  /// Renaming and deleting identify the bookmark only by its id, and both default retry to true.
  /// </summary>
  public static void RenameBookmark(int bookmarkId, string name, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
    var args = new Dictionary<string, object> {
      {"bookmark_id", bookmarkId},
      {"name", name}
    };
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/rename_bookmark", args, success, failure, retry, true);
  }

  public static void DeleteBookmark(int bookmarkId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
    var args = new Dictionary<string, object> {
      {"bookmark_id", bookmarkId}
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/world/delete_bookmark", args, success, failure, retry, true);
  }
}
