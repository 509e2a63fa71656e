/*
 * Fills one pooled chat line's TMP text from a ChatMessage. Setup picks a coloured scope tag for
 * the realm or clan feed. SetUsernameAndMessage builds the text. Plain messages get the scope, a
 * coloured username and an emoji-substituted body. Scout, battle and member-change reports replace
 * the whole line with a localized sentence.
 */
using JALMELIO;
using JALMELIO.Extension;
using TMPro;
using UnityEngine;

public class ChatBarItemController : PoolableObject
{
  public TMP_Text text;

  private RectTransform _rectTransform;
  public RectTransform rectTransform
  {
    get
    {
      if (_rectTransform == null)
      {
        // The RectTransform is looked up on first access and cached.
        _rectTransform = transform as RectTransform;
      }
      return _rectTransform;
    }
    private set { }
  }

  public void Setup(ChatMenuMode mode, ChatMessage chatMessage)
  {
    string scope;
    if (mode == ChatMenuMode.GLOBAL)
    {
      scope = string.Format(new LocalizedString("<color=#{0}>[Realm]</color>"), SingletonBehaviour<AssetContainerController>.Instance.colorAsset.textOther.ToHex());
    }
    else
    {
      scope = string.Format(new LocalizedString("<color=#{0}>[Clan]</color>"), SingletonBehaviour<AssetContainerController>.Instance.colorAsset.textClan.ToHex());
    }

    SetUsernameAndMessage(scope, chatMessage);
  }

  private void SetUsernameAndMessage(string scope, ChatMessage chatMessage)
  {
    string username = chatMessage.username;
    // The username keeps only what follows its first "]", so "[ABC]Name" becomes "Name".
    if (username.Contains("]"))
    {
      username = username.Substring(username.IndexOf("]") + 1);
    }

    // Translate the message.
    string messageString = string.Empty;
    bool overrideMessage = false;
    if (chatMessage.objectData == null)
    {
      messageString = chatMessage.message;
      // Truncate the message to 80 characters.
      if (messageString.Length > 80)
      {
        messageString = messageString.Substring(0, 80);
      }
      // Emoji replacement runs after truncation, so the 80-character limit applies to the raw
      // text.
      messageString = SingletonBehaviour<StringContainerController>.Instance.emojiStringContainer.ReplaceEmoji(messageString);
    }
    else if (chatMessage.IsScoutResult)
    {
      overrideMessage = true;
      // These report lines use the unstripped chatMessage.username and omit the scope tag.
      messageString = string.Format(new LocalizedString("{0} shared a scout report!"), chatMessage.username);
    }
    else if (chatMessage.IsCombat)
    {
      overrideMessage = true;
      messageString = string.Format(new LocalizedString("{0} shared a battle report!"), chatMessage.username);
    }
    else if (chatMessage.IsGroupMemberChange)
    {
      overrideMessage = true;
      GroupMemberChange groupMemberChange = chatMessage.objectData as GroupMemberChange;
      messageString = string.Format(new LocalizedString("{0} {1}"), groupMemberChange.username, chatMessage.GroupMemberChangeMessage);
    }
    else if (chatMessage.IsClanChest)
    {
      var clanChest = chatMessage.objectData as UserClanChestShallow;
      // The clan chest text does not set overrideMessage, so it still gets the scope tag and
      // username prefix.
      messageString = clanChest.message;
    }
    if (overrideMessage)
    {
      text.text = messageString;
    }
    else
    {
      text.text = string.Format("{0}<color=#{1}>{2}:</color> {3}", scope, SingletonBehaviour<AssetContainerController>.Instance.colorAsset.usernameOther.ToHex(), username, messageString);
    }
  }
}
