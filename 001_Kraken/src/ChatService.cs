/*
 * Provides static entry points for opening chat screens, sending global, clan and board messages,
 * sharing reports and coordinates to clan chat, and rewriting typed coordinates in message text.
 * Each send method calls PollChat on success, which asks the poll manager for anything newer than
 * the last ids and modify time held in ChatStore, so a sent message is followed by a refresh. The
 * share methods first pass ShareCheck, which needs a group id. They then wrap the caller's success
 * callback with GetShareCallback so it also polls and shows a toast. The helper getters and
 * setters keep read markers in PreferenceStore.
 */
using JALMELIO;
using JALMELIO.Extension;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class ChatService : AbstractPointsService {
  public static void ChatLink() {
    KrakenScreenController.Instance.ShowMenu<ChatMenuController>();
  }

  public static void ChatLink(ChatMenuMode mode) {
    KrakenScreenController.Instance.ShowMenu<ChatMenuController>(mode);
  }

  public static void DiplomacyBoardLink(int groupId) {
    // Boards are offered only when the config holds a comment price; when it is null, a "coming
    // soon" alert is shown instead. Dialogs, modals and the popup are hidden after the menu is
    // shown.
    if (Singleton<ConfigStore>.Instance.postGroupCommentPrice != null) {
      KrakenScreenController.Instance.ShowMenu<ChatMenuController>(ChatMenuMode.DIPLOMACY, groupId);
      KrakenScreenController.Instance.HideDialogs();
      KrakenScreenController.Instance.HideModals();
      KrakenScreenController.Instance.HidePopup();
    } else {
      KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Diplomacy Boards"), new LocalizedString("Coming soon!"));
    }
  }

  public static void ChatPlayerOptionsLink(int userId, ChatMessage chatMessage) {
    // For the player's own message, the options dialog opens at once with the message alone. For
    // another user, their packet is fetched first, and the dialog gets both the packet and the
    // message.
    if (userId == UserStore.Instance.gameUser.userId) {
      KrakenScreenController.Instance.ShowDialog<ChatPlayerOptionsDialogController>(chatMessage);
    } else {
      // Stop the user from closing the chat while we are loading the other user packet.
      GameObject gameObjectToAttachActivityIndicator = KrakenScreenController.Instance.topHud.gameObject;
      ActivityIndicatorController.StartActivityIndicator(gameObjectToAttachActivityIndicator);

      // The indicator is stopped inside the success lambda. The failure callback is built for the
      // same top HUD object that the indicator was attached to.
      UserManager.GetOtherUserPacket(userId, (OtherUserPacket userPacket) => {
        ActivityIndicatorController.StopActivityIndicator(gameObjectToAttachActivityIndicator);
        KrakenScreenController.Instance.ShowDialog<ChatPlayerOptionsDialogController>(userPacket, chatMessage);
      }, KrakenUtility.GetDefaultFailureCallback(gameObjectToAttachActivityIndicator));
    }
  }

  public static void ChatTopicLink() {
    KrakenScreenController.Instance.ShowModal<ChatTopicModalController>();
  }

  #region Helper Methods

  public static int GetLastReadGroupChatId() {
    return PreferenceStore.Instance.lastReadGroupChatId;
  }
  public static int GetLastReadGroupCommentModifyTime() {
    return PreferenceStore.Instance.lastReadGroupCommentModifyTime;
  }
  public static void SetLastReadGroupChatId(int lastReadId) {
    PreferenceStore.Instance.lastReadGroupChatId = lastReadId;
  }
  public static void SetLastReadGroupCommentModifyTime(int lastModifyTime) {
    PreferenceStore.Instance.lastReadGroupCommentModifyTime = lastModifyTime;
  }

  #endregion

  #region Hot Link Methods

  public static void ShareScoutReport(int scoutInstanceId, RemoteSuccessCallback<GroupChat> success = null, RemoteFailureCallback<JObject> failure = null) {
    // ShareCheck shows its own alert and returns false when there is no group, so groupId.Value
    // below is only read once a group id exists.
    if (ShareCheck() == false) { return; }
    MessageManager.SendGroupScoutReport(Singleton<GroupStore>.Instance.groupId.Value, scoutInstanceId, GetShareCallback(ToastType.ScoutReportSharedConfirmation, success), failure);
  }

  public static void ShareCombatReport(int combatInstanceId, RemoteSuccessCallback<GroupChat> success = null, RemoteFailureCallback<JObject> failure = null) {
    if (ShareCheck() == false) { return; }
    MessageManager.SendGroupCombatReport(Singleton<GroupStore>.Instance.groupId.Value, combatInstanceId, GetShareCallback(ToastType.CombatResultShared, success), failure);
  }

  public static void ShareCoordinate(int x, int y, string name = null, RemoteSuccessCallback<GroupChat> success = null, RemoteFailureCallback<JObject> failure = null) {
    if (ShareCheck() == false) { return; }
    // With a name such as "Camp", the message becomes "Camp " followed by the coordinate text. A
    // null or empty name leaves the coordinate text alone.
    var message = RealmCoordinate.ToString(x, y);
    if (string.IsNullOrEmpty(name) == false) {
      message = string.Format(new LocalizedString("{0} {1}"), name, message);
    }
    MessageManager.SendGroupChat(Singleton<GroupStore>.Instance.groupId.Value, message, true, GetShareCallback(ToastType.CoordinateShared, success), failure);
  }

  #endregion

  #region Poll methods
  public static void SendGlobalMessage(string message, RemoteSuccessCallback<GlobalMessage> success = null, RemoteFailureCallback<JObject> failure = null) {
    // The store is updated with the sent message before the poll, and the caller's success
    // callback runs last.
    MessageManager.SendGlobalMessage(message, (GlobalMessage globalMessage) => {
      Singleton<ChatStore>.Instance.OnSendGlobalMessage(globalMessage);
      PollChat();
      if (success != null) { success(globalMessage); }
    }, failure);
  }

  public static void SendGroupChat(string message, RemoteSuccessCallback<GroupChat> success = null, RemoteFailureCallback<JObject> failure = null) {
    // Unlike the share methods there is no ShareCheck here, so the caller must be in a group.
    // Reading Value on an empty Nullable throws InvalidOperationException.
    MessageManager.SendGroupChat(Singleton<GroupStore>.Instance.groupId.Value, message, false, (GroupChat groupChat) => {
      Singleton<ChatStore>.Instance.OnSendGroupChat(groupChat);
      PollChat();
      if (success != null) { success(groupChat); }
    }, failure);
  }

  public static void PostGroupComment(int groupId, string message, RemoteSuccessCallback<GroupComment> success = null, RemoteFailureCallback<JObject> failure = null) {
    // Only the groupComment inside the returned update is stored and passed on to the caller.
    GroupWallManager.PostGroupComment(groupId, message, (GroupCommentUpdate data) => {
      Singleton<ChatStore>.Instance.OnPostGroupComment(data.groupComment);
      PollChat();
      if (success != null) { success(data.groupComment); }
    }, failure);
  }
  public static void PollChat() {
    var chatStore = Singleton<ChatStore>.Instance;
    // The request carries the three cursors kept in ChatStore. No success callback is given, and
    // the failure callback is built without an object to attach to.
    PollManager.PollChat(chatStore.globalMessagesLastId, chatStore.groupChatLastId, chatStore.groupCommentLastModifyTime, null, KrakenUtility.GetDefaultFailureCallback());
  }
  #endregion

  private static bool ShareCheck() {
    if (Singleton<GroupStore>.Instance.groupId.HasValue == false) {
      KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Join A Clan!"), new LocalizedString("Join a clan to share coordinates and reports!"));
      return false;
    }
    return true;
  }

  private static RemoteSuccessCallback<GroupChat> GetShareCallback(ToastType toastType, RemoteSuccessCallback<GroupChat> additionalCallback) {
    // Order on success is poll, then toast, then the caller's own callback.
    return (GroupChat groupChat) => {
      PollChat();
      KrakenScreenController.Instance.toastOverlay.EnqueueToast(toastType);
      if (additionalCallback != null) { additionalCallback(groupChat); }
    };
  }

  public static string FormatMessage(string message) {
    message = FormatHotLink(message);
    // remove <link> tags from all messages.
    message = Regex.Replace(message, "<.*?>", string.Empty);
    return message;
  }

  private static string FormatHotLink(string message) {
    // Three forms are matched: "12x34y", "34y12x" and "x: 12 y: 34". Each must be bounded by the
    // string edge or whitespace, and that bounding whitespace is part of the match. In the
    // pattern, group 6 is the y-first alternative.
    var outerRegex = @"(^|\s)((\d+(X|x)\d+(Y|y))|(\d+(Y|y)\d+(X|x))|((X|x):\s*\d+\s*(Y|y):\s*\d+))($|\s)";
    var innerRegex = @"(\d+)";
    var outerMatches = Regex.Matches(message, outerRegex, RegexOptions.IgnoreCase);

    var builder = new StringBuilder();
    var lastMatchEnd = 0;

    // When no map is stored for the current world, the text is returned unchanged and no
    // coordinates are rewritten.
    var worldMap = Singleton<RealmStore>.Instance.realmMaps.GetValueOrNull(Singleton<RealmStore>.Instance.currentWorldId);
    if (worldMap == null) {
      return message;
    }
    foreach (Match outerMatch in outerMatches) {
      var start = outerMatch.Index;
      var length = outerMatch.Length;

      // Only the matched span is searched for numbers, so digits elsewhere in the message are
      // never read as coordinates.
      var innerMatches = Regex.Matches(message.Substring(start, length), innerRegex, RegexOptions.IgnoreCase);
      // The first number found becomes x and the second becomes y; the y-first form (group 6,
      // "34y12x") is swapped after, so it is read as x=12, y=34.
      var x = -1;
      var y = -1;
      foreach (Match innerMatch in innerMatches) {
        if (x == -1) {
          int.TryParse(innerMatch.Groups[1].Value, out x);
        } else {
          int.TryParse(innerMatch.Groups[1].Value, out y);
        }
      }
      if (outerMatch.Groups[6].Success) {
        var swap = x; x = y; y = swap;
      }

      // Only the upper bounds are checked. A skipped match keeps its original text, because
      // lastMatchEnd is not advanced; with width 500, "600x10y" stays as typed.
      if (x > worldMap.width || y > worldMap.height) {
        continue;
      }

      // This copies the untouched text between the previous match and this one.
      builder.Append(message.Substring(lastMatchEnd, start - lastMatchEnd));

      var hyperLink = new StringBuilder();
      // For "go 34y12x now", the match " 34y12x " is replaced by " X:" + no-break space + "12" +
      // no-break space + "Y:" + no-break space + "34 ", giving "go X: 12 Y: 34 now". The no-break
      // spaces keep the coordinate on one line, and the outer plain spaces stand in for the
      // consumed whitespace.
      hyperLink.Append(" X:\u00A0");
      hyperLink.Append(x);
      hyperLink.Append("\u00A0Y:\u00A0");
      hyperLink.Append(y);
      hyperLink.Append(" ");
      builder.Append(hyperLink.ToString());

      lastMatchEnd = start + length;
    }
    // This appends any text after the last rewritten match. With no rewritten matches, the whole
    // message is copied here.
    if (lastMatchEnd < message.Length) {
      builder.Append(message.Substring(lastMatchEnd));
    }
    return builder.ToString();
  }
}
