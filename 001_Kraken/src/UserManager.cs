/*
 * Static wrappers for user-related server endpoints. Each builds a dictionary of named arguments
 * and passes it, with the callbacks, to the application's remote client. Success callbacks go
 * through BaseManager.Wrap, and every method here defaults retry to true.
 */
using System.Collections.Generic;
using JALMELIO;
using Newtonsoft.Json.Linq;

public class UserManager : BaseManager {
  /// <summary>
  /// Requests only the packet sections named in parameters, each sent as a key set to true. A
  /// repeated name makes Dictionary.Add throw, and a null list throws in the foreach before any
  /// call is made.
  /// </summary>
  public static void GetUserPacket(List<string> parameters, RemoteSuccessCallback<GameState> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
    Dictionary<string, object> args = new Dictionary<string, object>();

    foreach (string parameter in parameters) {
      args.Add(parameter, true);
    }

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/user/get_user_packet/", args, BaseManager.Wrap(success), failure, retry);
  }

  /// <summary>
  /// Looks up the user linked to a Facebook identifier. Here and in the other identifier lookups
  /// the failure callback takes the raw JObject and is passed on unwrapped.
  /// </summary>
  public static void GetUserByFacebookIdentifier(string facebookId, RemoteSuccessCallback<LinkedFacebookUserPacket> success, RemoteFailureCallback<JObject> failure, bool retry = true) {
    Dictionary<string, object> args = new Dictionary<string, object> {{"facebook_identifier", facebookId}};
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/user/get_user_by_facebook_identifier/", args, BaseManager.Wrap(success), failure, retry);
  }
  
  public static void GetUserByGameCenterIdentifier(string gameCenterId, RemoteSuccessCallback<LinkedGameCenterUserPacket> success, RemoteFailureCallback<JObject> failure, bool retry = true) {
    Dictionary<string, object> args = new Dictionary<string, object> {{"game_center_identifier", gameCenterId}};
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/user/get_user_by_game_center_identifier/", args, BaseManager.Wrap(success), failure, retry);
  }

  public static void GetUserByGooglePlayGameServiceIdentifier(string gpgsPlayerId, RemoteSuccessCallback<LinkedGooglePlayUserPacket> success, RemoteFailureCallback<JObject> failure, bool retry = true) {
    Dictionary<string, object> args = new Dictionary<string, object> {{"gpgs_player_id", gpgsPlayerId}};
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/user/get_user_by_gpgs_identifier/", args, BaseManager.Wrap(success), failure, retry);
  }

  /// <summary>
  /// The other user's id goes out as an int, and both callbacks are optional.
  /// </summary>
  public static void GetOtherUserPacket(int otherUserId, RemoteSuccessCallback<OtherUserPacket> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
    Dictionary<string, object> args = new Dictionary<string, object> {{"other_user_id", otherUserId}};

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/user/get_other_user_packet/", args, BaseManager.Wrap(success), failure, retry);
  }

  public static void SelectAvatar(int avatarType, int avatarId,
    RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
    Dictionary<string, object> args = new Dictionary<string, object> { { "avatar_type", avatarType },
      { "avatar_id", avatarId } };
    
    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/user/select_avatar/", args, BaseManager.Wrap(success), failure, retry);
  }

  /// <summary>
  /// tokenId is sent under the key item_id. Unlike the lookups, the failure callback is typed as
  /// LoginFailurePacket and so is wrapped as well.
  /// </summary>
  public static void ConsumeRenameToken(int tokenId, string newUsername,
    RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<LoginFailurePacket> failure = null, bool retry = true) {
    Dictionary<string, object> args = new Dictionary<string, object> { { "item_id", tokenId },
      { "new_name", newUsername } };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/user/consume_rename_token/", args, BaseManager.Wrap(success), BaseManager.Wrap(failure), retry);
  }

  /// <summary>
  /// The caller's expected cost travels together with the new name. The failure callback is wrapped
  /// the same way as in ConsumeRenameToken.
  /// </summary>
  public static void BuyUsernameChange(int expectedCost, string newUsername,
    RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<LoginFailurePacket> failure = null, bool retry = true) {
    Dictionary<string, object> args = new Dictionary<string, object> { { "expected_cost", expectedCost },
      { "new_name", newUsername } };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/user/buy_username_change/", args, BaseManager.Wrap(success), BaseManager.Wrap(failure), retry);
  }
}
