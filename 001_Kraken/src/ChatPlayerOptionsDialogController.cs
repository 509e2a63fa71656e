/*
 * Shows the options dialog for a player picked from chat: avatar, clan tag, name, power, and mail,
 * report and block buttons. Setup works out from its arguments whether the dialog is about another
 * player or the local one and fills the view. It then reads the local block list and asks the
 * server whether mail to that player is blocked. The block flag is shared by the button text, the
 * block request and the local list update, and each successful block request re-reads it from the
 * list.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChatPlayerOptionsDialogController : KrakenDialogController
{
	/// <summary>
	/// Id of the player shown; compared with the local user's id to decide whether this is the
	/// player's own profile.
	/// </summary>
	private int userId;

	private OtherUser otherUser;

	private ChatMessage chatMessage;

	/// <summary>
	/// True when the shown player is not in the local block list, so a click sends a block request;
	/// false means a click unblocks.
	/// </summary>
	private bool block;

	public Image avatar;

	public TMPro.TMP_Text clanTagText;

	public TMPro.TMP_Text usernameText;

	public TMPro.TMP_Text userPowerText;

	public TMPro.TMP_Text blockText;

	public ButtonStyleController mailButton;

	public ButtonStyleController reportButton;

	public ButtonStyleController blockButton;

	private UserStore userStore
	{
		get
		{
			return UserStore.Instance;
		}
	}

	private MailStore mailStore
	{
		get
		{
			return Singleton<MailStore>.Instance;
		}
	}

	public override void Setup(params object[] args)
	{
		if (args.Length > 2 || args.Length <= 0)
		{
			JALMELIO.Utility.Logging.LogError("{0}: 1 or 2 parameter(s) expected [(OtherUserPacket) userPacket](optional), [(string) message] got {1}", JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
			return;
		}
		// Two arguments with a packet that carries a user mean another player; anything else is
		// treated as the local player's own profile, with the message in args[0].
		if (args.Length == 2 && args[0] != null && ((OtherUserPacket)args[0]).otherUser != null)
		{
			OtherUserPacket otherUserPacket = (OtherUserPacket)args[0];
			otherUser = otherUserPacket.otherUser;
			userId = otherUser.user.userId;
			chatMessage = (ChatMessage)args[1];
		}
		else
		{
			otherUser = null;
			userId = userStore.gameUser.userId;
			chatMessage = (ChatMessage)args[0];
		}
		// The mail button runs this alert whenever the server check below marks it unactionable.
		mailButton.SetUnactionableAction(delegate
		{
			KrakenScreenController.Instance.ShowAlertModal("Blocked", "You cannot send messages to this player.");
		});
		User user;
		if (IsMyProfile())
		{
			user = userStore.gameUser;
			userPowerText.text = KrakenUtility.FormatDecimal(ProfileService.GetPower(), KrakenUtility.NameOfNumber.NONE, false);
			reportButton.interactable = false;
			blockButton.interactable = false;
		}
		else
		{
			user = otherUser.user;
			userPowerText.text = KrakenUtility.FormatDecimal(otherUser.user.power.Value, KrakenUtility.NameOfNumber.NONE, false);
		}
		usernameText.text = user.username;
		// Only ITEM avatars have an item id to load; other avatar types ask for item 0.
		int itemId = ((user.avatarType == (int)AvatarType.ITEM) ? user.avatarId : 0);
		AssetStore.Instance.GetItemAssetAsync(this, itemId, delegate(Sprite sprite)
		{
			avatar.sprite = sprite;
		}, "Default_Avatar");
		ColorAssetContainer colorAsset = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;
		// The HasValue check keeps a player without a group from ever being coloured as a clan
		// mate.
		if (user.groupId.HasValue && user.groupId == Singleton<GroupStore>.Instance.groupId)
		{
			clanTagText.color = colorAsset.textClan;
		}
		else
		{
			clanTagText.color = colorAsset.textOther;
		}
		if (!string.IsNullOrEmpty(user.groupTag))
		{
			clanTagText.text = $"[{user.groupTag}]";
		}
		else
		{
			clanTagText.text = string.Empty;
		}
		GetUserBlockingState();
		UpdateMailButtonState();
	}

	public void OnReportButtonClicked()
	{
		if (!IsMyProfile())
		{
			KrakenScreenController.Instance.ShowModal<InboxComposeModalController>("Support Team", otherUser.user, GetFormattedReportMessage());
		}
	}

	private string GetFormattedReportMessage()
	{
		// The body stays empty when the dialog has no chat message; otherwise it quotes the
		// message and its converted timestamp.
		string result = string.Empty;
		if (chatMessage != null)
		{
			result = $"Reported Msg: {chatMessage.message}\n\nTimeStamp: {BaseUtility.TimestampToDateTime((double)chatMessage.timestamp)} UTC";
		}
		return result;
	}

	public void OnBlockButtonClicked()
	{
		if (!IsMyProfile())
		{
			RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> onSuccess = delegate
			{
				KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Player Blocked"), new LocalizedString("You will no longer see chat messages or private messages from this player."));
				UpdateUserBlockingState();
			};
			RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> onSuccess2 = delegate
			{
				UpdateUserBlockingState();
			};
			// Sends the current flag as the wanted state. Only a block shows the confirmation
			// alert, and both paths update the local list, which flips the flag. For example,
			// block is true, the server succeeds, the id is added, block becomes false and the
			// button reads Unblock.
			MessageManager.SetBlockedUser(userId, block, block ? onSuccess : onSuccess2, KrakenUtility.GetDefaultFailureCallback());
		}
	}

	public void OnMailButtonClicked()
	{
		if (IsMyProfile())
		{
			KrakenScreenController.Instance.ShowDialog<InboxDialogController>();
		}
		else
		{
			KrakenScreenController.Instance.ShowModal<InboxComposeModalController>(otherUser.user.username);
		}
	}

	public void OnDetailButtonClicked()
	{
		KrakenScreenController.Instance.HideDialogs();
		ProfileService.ProfileLink(userId);
	}

	private bool IsMyProfile()
	{
		return userId == userStore.gameUser.userId;
	}

	private void UpdateUserBlockingState()
	{
		if (block)
		{
			mailStore.blockedUserIdList.Add(userId);
		}
		else
		{
			mailStore.blockedUserIdList.Remove(userId);
		}
		GetUserBlockingState();
	}

	private void UpdateBlockText()
	{
		blockText.text = (block ? new LocalizedString("Block") : new LocalizedString("Unblock"));
	}

	private void UpdateMailButtonState()
	{
		if (!IsMyProfile())
		{
			RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> onSuccess = delegate(Newtonsoft.Json.Linq.JObject data)
			{
				// The reply can arrive after the dialog is destroyed, so the Unity object and the
				// button are checked before use.
				if ((bool)this && mailButton != null)
				{
					mailButton.Actionable = !(bool)data["blocked"];
				}
			};
			MessageManager.IsBlockedUser(userId, userStore.gameUser.userId, onSuccess, KrakenUtility.GetDefaultFailureCallback());
		}
	}

	private void GetUserBlockingState()
	{
		// An id absent from the list means not blocked yet, so the next action offered is Block.
		block = !mailStore.blockedUserIdList.Contains(userId);
		UpdateBlockText();
	}
}
