/*
 * Shows the profile dialog either for the signed-in player or for another player passed in as an
 * OtherUserPacket, filling the avatar, clan, power, ally and stats sections. Setup picks whose
 * profile is shown and switches whole sections on or off, then OnShow fills them and starts
 * observing stores, and OnHide removes those same observations. For the player's own profile,
 * values come from local stores and two remote requests. For another player, they come mostly from
 * the packet and are kept current through group-member and ally-unfolding observations. The userId
 * and otherUser fields hold that choice for the whole time the dialog is shown.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using JALMELIO.Utility;
using JALMELIO.Observation;
using TMPro;
using Newtonsoft.Json.Linq;

public class ProfileDialogController : KrakenDialogController
{
	public ScrollRect scrollRect;
	
	[Header("Profile")]
	public Image avatar;
	public Button avatarButton;
	public TMP_Text clanTag;
	public TMP_Text clanName;
	public Image clanIcon;
	public TMP_Text power;
	
	[Header("Username")]
	public TMP_Text username;
	public Image renameIcon;
	public GameObject usernameBackground;
	public Button renameHitbox;
	
	[Header("Profile Buttons")]
	public GameObject clanButtonContainer;
	public GameObject leaderboardButtonContainer;
	public GameObject forumButtonContainer;
	public GameObject inboxButtonContainer;
	public Button inboxButton;
	public GameObject inboxButtonOverlay;
	public TMP_Text inboxButtonName;

	public BadgeController clanButtonBadge;
	public BadgeController inboxButtonBadge;
	
	[Header("Clan Role")]
	public GameObject clanInfoContainer;
	public Button rankButton;
	public Image rankIcon;
	public TMP_Text rankName;
	
	[Header("Ally Info")]
	public GameObject allyInfoContainer;
	public Button hiredAlliesButton;
	public TMP_Text numOfHiredAllies;
	public TMP_Text allyValue;
	public StatLayoutController allyBiome1Bonus;
	public StatLayoutController allyBiome2Bonus;
	public StatLayoutController allyBiome3Bonus;
	public GameObject monsterGoldMaxed;
	public TMP_Text monsterGoldBonus;
	public TMP_Text allyOwnerClanTag;
    public TMP_Text allyOwnerUserName;
	public TMP_Text blockButtonText;
	public Button allyOwnerButton;
	public GameObject allyButtonContainer;
	public Button hireButton;
	public Button dropButton;
	
	[Header("Stats")]
	public StatsDisplay statsDisplay;
	
	[Header("Actions")]
	public GameObject actionContainer;
	public Button kickMemberButton;
	public Button blockButton;

	UserStore userStore { get { return UserStore.Instance; } }
	MailStore mailStore { get { return MailStore.Instance; } }
	
	/// <summary>
	/// Every own/other branch in the dialog rests on this comparison, so userId must be set before
	/// any of them is read.
	/// </summary>
	bool IsOwnProfile { get { return userId == userStore.gameUser.userId; } }
	User ProfileUser { get { return IsOwnProfile ? UserStore.Instance.gameUser : otherUser.user; } }
	GroupInfo ProfileGroupInfo { get { return IsOwnProfile ? GroupStore.Instance.groupInfo.val : otherUser.groupInfo; } }
	
	/// <summary>
	/// The own player's power is computed by ProfileService. Another player's power comes from the
	/// packet and reads as 0 when the user or its power is missing.
	/// </summary>
	ulong ProfilePower
	{
		get
		{
			if (IsOwnProfile)
			{
				return ProfileService.GetPower();
			}
			
			if (otherUser.user != null && otherUser.user.power.HasValue)
			{
				return otherUser.user.power.Value;
			}
			
			return 0;
		}
	}
	
	/// <summary>
	/// Returns the packet's user only when exactly one non-null argument is given. Any other
	/// argument list gives null, which GetUserId turns into the signed-in player's id.
	/// </summary>
	static OtherUser GetOtherUser(params object[] args)
	{
		if (args.Length == 1 && args[0] != null)
		{
			OtherUserPacket otherUser = (OtherUserPacket) args[0];
			return otherUser.otherUser;
		}

		return null;
	}
	
	/// <summary>
	/// Static, so every instance shares it. SetupStats clears it before refilling it, which means
	/// it only holds the keys from the latest call.
	/// </summary>
	static List<string> attributeFilter = new List<string>();

	/// <summary>
	/// True only when viewing someone else and that user's group id equals the viewer's current
	/// group id. It is false whenever either side has no group.
	/// </summary>
	bool IsOtherUserInSameGroup
	{
		get
		{
			return (!IsOwnProfile)
				&& otherUser.groupInfo != null
				&& GroupStore.Instance.groupId.HasValue
				&& GroupStore.Instance.groupId.Value == otherUser.groupInfo.groupId;
		}
	}

	/// <summary>
	/// Needs the viewer to be an admin of the shared group, and the target must not be the group's
	/// owner.
	/// </summary>
	bool CanKickMember
	{
		get
		{
			return IsOtherUserInSameGroup
				&& GroupStore.Instance.isAdminInGroup
				&& otherUser.groupInfo.role != Role.OWNER;
		}
	}
	
	int userId;
	int allyOwnerUserId;
	OtherUser otherUser;
	bool block;
	LeaderboardPacket leaderboardPacket;

	/// <summary>
	/// Removes the observations for whichever profile was shown before. This has to happen before
	/// otherUser and userId are overwritten, because OnHide picks its branch and key from them.
	/// </summary>
	public override void Setup(params object [] args)
	{
		OnHide();
		
		if (args.Length > 2)
		{
			Logging.LogError("{0}: 0 or 1 parameter(s) expected [{1}], got {2}", Logging.GetLogPrefix(this), 
			                 "(OtherUserPacket) userPacket", args.Length);
			return;
		}

		// No packet gives a null otherUser and the own user id, so IsOwnProfile is true from here
		// on.
		otherUser = GetOtherUser(args);
		userId = GetUserId(otherUser);

		avatarButton.interactable = IsOwnProfile;

		clanButtonContainer.SetActive(IsOwnProfile || otherUser.groupInfo != null);
		leaderboardButtonContainer.SetActive(IsOwnProfile);
		forumButtonContainer.SetActive(IsOwnProfile && ConfigStore.Instance.forumEnabled);
		inboxButtonContainer.SetActive(true);

        // The badges are locked on another player's profile, since clan and inbox counts belong
        // only to the viewer.
        clanButtonBadge.Locked = !IsOwnProfile;
        inboxButtonBadge.Locked = !IsOwnProfile;
		
		allyInfoContainer.SetActive(!IsOwnProfile);
		allyButtonContainer.SetActive(!IsOwnProfile);
		
		actionContainer.SetActive(!IsOwnProfile);
		statsDisplay.gameObject.SetActive(true);
		
		// On another player's profile the inbox button opens a message to them, so it is
		// relabelled and the kick and hire/drop buttons are evaluated.
		if (!IsOwnProfile)
		{
			inboxButtonName.text = new LocalizedString("Message");
			UpdateKickMemberButton();
			UpdateHireDropButtons();
		}
		else
		{
			inboxButtonName.text = new LocalizedString("Mail");
		}
		
		usernameBackground.SetActive(IsOwnProfile);
		renameIcon.gameObject.SetActive(IsOwnProfile);
		renameHitbox.gameObject.SetActive(IsOwnProfile);
		
		// Reads the local block list before asking the server, so the block button has a label
		// right away.
		GetUserBlockingState();
		UpdateInboxButtonState();
		UpdateClanInfo();
	}
	
	public override void OnShow()
	{
		statsDisplay.Clean();
		
		// Own profile: the store observers keep power, troop, attribute, ally and username values
		// live while the dialog is open.
		if (IsOwnProfile)
		{
			TroopStore.Instance.cityTroops.Observe(OnTroopUpdate);
			TroopStore.Instance.marchTroops.Observe(OnTroopUpdate);
			AttributeStore.Instance.attributes.Observe(OnAttributeUpdate);
			AllyStore.Instance.allyStatsInfo.Observe(OnAlliesUpdate);

			UserStore.Instance.observableGameUser.Observe(OnUserUpdate);
			
			// The first fills are grouped inside one statsDisplay transaction.
			statsDisplay.StartTransaction();
			SetupProfile();
			OnTroopUpdate();
			OnAlliesUpdate();
			SetupStats();
			SetupRewardStats();
			statsDisplay.EndTransaction();

			// A normalized y of 1 scrolls the view to its top.
			scrollRect.normalizedPosition = new Vector2(0, 1);

			ActivityIndicatorController.StartActivityIndicator(gameObject);
			AllyManager.GetStatus(
				(AllyStatusPacket response) =>
				{
					// The response can arrive after the dialog is destroyed, and the Unity object
					// check skips the UI work in that case.
					if (this)
					{
						ActivityIndicatorController.StopActivityIndicator(gameObject);
						allyInfoContainer.SetActive(true);

						if (response != null)
						{
							SetupAllyInfo(response.ally);
						}
					}
				},
				KrakenUtility.GetDefaultFailureCallback(gameObject, null),
				true);
			
			// The troop-kill score for the own profile only comes from this leaderboard request,
			// so the tracking stats are built only once it answers.
			ActivityIndicatorController.StartActivityIndicator(gameObject);
			LeaderboardManager.GetUserTroopkillLeaderboard(
				(LeaderboardPacket leaderboardPacket) =>
			{
				if (this)
				{
					ActivityIndicatorController.StopActivityIndicator(gameObject);
					this.leaderboardPacket = leaderboardPacket;
					SetupTrackingStats();
				}
			},
				KrakenUtility.GetDefaultFailureCallback(gameObject, null),
				true);
		}
		else
		{
			GroupStore.Instance.members.ObserveKey(userId, OnGroupMemberUpdate);
			UnfoldingStore.Instance.userUnfoldings.ObserveKey(UnfoldingStep.ALLY, OnAllyUnfoldingUpdate);
			// Evaluates the hire/drop buttons once right away, without waiting for an unfolding
			// change.
			OnAllyUnfoldingUpdate(0, 0);

			SetupProfile();
			SetupAllyInfo(otherUser.ally);
			SetupTrackingStats();
		}
		
		base.OnShow();
	}
	
	/// <summary>
	/// Mirrors the observations that OnShow made. It relies on IsOwnProfile and userId being
	/// unchanged since then.
	/// </summary>
	public override void OnHide()
	{
		if (IsOwnProfile)
		{
			TroopStore.Instance.cityTroops.RemoveObservation(OnTroopUpdate);
			TroopStore.Instance.marchTroops.RemoveObservation(OnTroopUpdate);
			AttributeStore.Instance.attributes.RemoveObservation(OnAttributeUpdate);
			AllyStore.Instance.allyStatsInfo.RemoveObservation(OnAlliesUpdate);

			UserStore.Instance.observableGameUser.RemoveObservation(OnUserUpdate);
		}
		else
		{
			GroupStore.Instance.members.RemoveObservationOnKey(userId, OnGroupMemberUpdate);
			UnfoldingStore.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.ALLY, OnAllyUnfoldingUpdate);
		}
		
		AssetStore.Instance.ClearQueriedAssets(this);
		
		base.OnHide();
	}
	
	/// <summary>
	/// The dialog can be reused only when the requested user is the one already shown. With no
	/// packet, the requested user is the own player.
	/// </summary>
	public override bool CanReuse(params object [] args)
	{
		OtherUser otherUser = GetOtherUser(args);
		int userId = ProfileDialogController.GetUserId(otherUser);
		
		if (userId == this.userId)
		{
			return true;
		}
		else
		{
			return false;
		}
	}
	
	void SetupPower()
	{
		power.text = KrakenUtility.FormatDecimal(ProfilePower);
	}
	
	void SetupAvatar(GameUser user)
	{
		// Only the item avatar type uses the chosen avatarId. Any other type asks for id 0, and
		// "Default_Avatar" is the fallback name.
		int avatarId = ((user.avatarType == (int)GameUser.AvatarType.ITEM) ? user.avatarId : 0);
		assetStore.GetItemAssetAsync(this, avatarId, (Sprite sprite) => { avatar.sprite = sprite; }, "Default_Avatar");
	}

	/// <summary>
	/// With no group avatar id, the default group sprite is loaded instead.
	/// </summary>
	void SetupGroupAvatar(int? groupAvatarId)
	{
		if (groupAvatarId.HasValue)
		{
			AssetStore.Instance.GetGroupSpriteAsync(this, groupAvatarId.Value, (Sprite sprite) => { clanIcon.sprite = sprite; }, null);
		}
		else
		{
			AssetStore.Instance.GetDefaultGroupSprite(this, (Sprite sprite) => { clanIcon.sprite = sprite; }, null);
		}
	}
	
	void SetupProfile()
	{
		username.text = ProfileUser.username;

		SetupAvatar(ProfileUser);

		string groupTag = null;
		string groupName = null;

		if (ProfileGroupInfo != null)
		{
			groupTag = ProfileGroupInfo.groupTag;
			groupName = ProfileGroupInfo.groupName;

			// The clan icon is only loaded when the group has an active id. Otherwise the icon
			// keeps its current sprite.
			if (ProfileGroupInfo.ActiveGroupId != null)
			{
				SetupGroupAvatar(ProfileGroupInfo.groupAvatarId);
			}
		}
		
		// The tag and name are shown together or not at all. For example, a group with a tag but
		// an empty name hides both.
		if (string.IsNullOrEmpty(groupTag) || string.IsNullOrEmpty(groupName))
		{
			clanTag.gameObject.SetActive(false);
			clanName.gameObject.SetActive(false);
		}
		else
		{
			ColorAssetContainer colorAsset = AssetContainerController.Instance.colorAsset;
			clanTag.text = string.Format("[{0}]", groupTag);
			clanName.text = groupName;

			// Clan colour marks the viewer's own clan, and any other clan gets the other colour.
			if (IsOwnProfile || IsOtherUserInSameGroup)
			{
				clanTag.color = colorAsset.textClan;
				clanName.color = colorAsset.textClan;
			}
			else
			{
				clanTag.color = colorAsset.textOther;
				clanName.color = colorAsset.textOther;
			}

			clanTag.gameObject.SetActive(true);
			clanName.gameObject.SetActive(true);
		}
		
		SetupPower();
	}
	
	/// <summary>
	/// The ally count comes from AllyStore for the own player and from the packet for others. It is
	/// 0 when the packet has no ally stats.
	/// </summary>
	void SetupAllyInfo(Ally ally)
	{
		ColorAssetContainer colorAsset = AssetContainerController.Instance.colorAsset;

		int allyCount = 0;
		if (IsOwnProfile)
		{
			allyCount = AllyStore.Instance.Stats.count;
		}
		else if (otherUser != null && otherUser.allyStatsInfo != null)
		{
			allyCount = otherUser.allyStatsInfo.count;
		}
		
		numOfHiredAllies.text = KrakenUtility.FormatDecimal((long)allyCount, false, false);
		// The hired-allies button is always hidden here.
		hiredAlliesButton.gameObject.SetActive(false);
		
		// With no ally, only the count is refreshed, and the value, bonus and owner fields keep
		// whatever they showed before.
		if (ally == null)
		{
			return;
		}
		
		allyValue.text = KrakenUtility.FormatDecimal(ally.cost, false, false);
		
		// The three stat rows show biomes 3, 4 and 5, each paired with the multiplier of the same
		// number.
		allyBiome1Bonus.SetBiome(3);
		allyBiome2Bonus.SetBiome(4);
		allyBiome3Bonus.SetBiome(5);

		allyBiome1Bonus.SetBonus(ally.biome3AttackMultiplier);
		allyBiome2Bonus.SetBonus(ally.biome4AttackMultiplier);
		allyBiome3Bonus.SetBonus(ally.biome5AttackMultiplier);

		// When the ally is owned, the owner's id is stored so that OnAllyOwnerButtonClicked can
		// open that owner's profile.
		if (ally.Owned)
		{
			allyOwnerButton.gameObject.SetActive(true);
			allyOwnerUserName.text = ally.owner.username;
			allyOwnerClanTag.text = KrakenUtility.FormatTagWithColor(ally.owner.groupId, ally.owner.groupTag, colorAsset.textClan, colorAsset.textOther);
			allyOwnerUserId = ally.owner.userId;
		}
		else
		{
            allyOwnerButton.gameObject.SetActive(false);
            allyOwnerUserName.text = new LocalizedString("Not currently owned.");
			allyOwnerClanTag.text = string.Empty;
		}
	}

	/// <summary>
	/// For the own profile the score comes from the leaderboard response and is 0 until one with
	/// user info arrives. For another player it comes from the packet's troopKills, or 0 if that is
	/// missing.
	/// </summary>
	void SetupTrackingStats()
	{
		string category = string.Empty;
		ulong score = 0;

		if (IsOwnProfile)
		{
			category = new LocalizedString("Miscellaneous Stats");
			if (leaderboardPacket != null && leaderboardPacket.userTroopkillLeaderboardUserInfo != null)
			{
				score = leaderboardPacket.userTroopkillLeaderboardUserInfo.score;
			}
		}
		else if (otherUser != null && otherUser.user != null)
		{
			category = new LocalizedString("Stats");
			score = otherUser.user.troopKills.HasValue ? otherUser.user.troopKills.Value : 0;
		}
		else
		{
			return;
		}

		statsDisplay.AddData(
			"user_troop_kills",
			RawStatDatumBuilder.Start()
			.SetDisplayName(new LocalizedString("Troop Kills"))
			.SetValues(KrakenUtility.FormatDecimal(score))
			.SetCategory(category)
			.SetCategorySortOrder(9999)
			.SetReuseId("attribute")
			.SetSortOrder(0)
			.Build());

		statsDisplay.OnDataSetChanged();
	}

	/// <summary>
	/// One row per configured reward display, keyed by reward type and id. For example, a type
	/// named GOLD with id 2 gives the key GOLD_2.
	/// </summary>
	void SetupRewardStats()
	{
        foreach (GameConfig.ProfileRewardDisplayConfig profileRewardDisplayInfo in ConfigStore.Instance.GameConfig.val.profileRewardDisplays)
        {
			statsDisplay.AddData(profileRewardDisplayInfo.rewardType.ToString() + "_" + profileRewardDisplayInfo.rewardId,
				RawStatDatumBuilder.Start()
				.SetDisplayName(profileRewardDisplayInfo.displayName != null ? profileRewardDisplayInfo.displayName : Reward.GetName(profileRewardDisplayInfo.rewardType, profileRewardDisplayInfo.rewardId))
				.SetValues(KrakenUtility.FormatDecimal((long)Reward.GetOwnedAmount(profileRewardDisplayInfo.rewardType, profileRewardDisplayInfo.rewardId, 0), true, false))
				.SetCategory(profileRewardDisplayInfo.category)
				.SetCategorySortOrder(profileRewardDisplayInfo.categorySortOrder)
				.SetReuseId("attribute")
				.SetSortOrder(profileRewardDisplayInfo.sortOrder)
				.Build());
		}

		statsDisplay.OnDataSetChanged();
	}

	/// <summary>
	/// Only attributes whose render options name a category are shown. Attributes with an empty or
	/// missing category are filtered out.
	/// </summary>
	void SetupStats()
	{
		AttributeStringContainer attributeStrings = AssetStore.Instance.GetAttributeStrings(this);
		Dictionary<string, float> totalAttributes = AttributeStore.Instance.GetTotalAttributes();
		attributeFilter.Clear();

		foreach (KeyValuePair<string, float> entry in totalAttributes)
		{
			if (!string.IsNullOrEmpty(attributeStrings.GetAttributeRenderOptions(entry.Key).category))
			{
				attributeFilter.Add(entry.Key);
			}
		}

		StatsDisplayUtility.DisplayAttributes(statsDisplay, AttributeStore.Instance.GetTotalAttributes(), null, attributeFilter);
		statsDisplay.OnDataSetChanged();
	}
	
	/// <summary>
	/// The old and new values are ignored, so any change to the ALLY step just re-runs the button
	/// check.
	/// </summary>
	void OnAllyUnfoldingUpdate(int oldValue, int newValue)
	{
		UpdateHireDropButtons();
	}
	
	/// <summary>
	/// Troop changes also change power, so power is redrawn before the troop count row is replaced.
	/// </summary>
	void OnTroopUpdate()
	{
		SetupPower();
		statsDisplay.AddData("troop_count",
			RawStatDatumBuilder.Start()
			.SetDisplayName(new LocalizedString("Troops Available"))
			.SetValues(KrakenUtility.FormatDecimal(TroopStore.Instance.GetTroopCount(), KrakenUtility.NameOfNumber.k_KILO))
			.SetCategory(new LocalizedString("Troops"))
			.SetReuseId("attribute")
			.SetSortOrder(400)
			.Build());
        statsDisplay.OnDataSetChanged();
	}
	
	/// <summary>
	/// An attribute change can move power, stats, reward amounts and ally slots at once, so all of
	/// them are rebuilt in one transaction.
	/// </summary>
	void OnAttributeUpdate()
	{
		statsDisplay.StartTransaction();
		SetupPower();
		SetupStats();
		SetupRewardStats();
		OnAlliesUpdate();
		statsDisplay.EndTransaction();
	}
	
	void OnAlliesUpdate()
	{
		// Shows filled slots against the ALLY_SLOTS attribute, for example "3 / 5", with 0 slots
		// when the attribute is not set.
		statsDisplay.AddData("ally_slots_filled",
			RawStatDatumBuilder.Start()
			.SetDisplayName(new LocalizedString("Allies"))
			.SetValues(string.Format(new LocalizedString("{0} / {1}"), AllyStore.Instance.Stats.count, AttributeStore.Instance.Query(AttributeType.ALLY_SLOTS, 0)))
			.SetCategory(new LocalizedString("Growth"))
			.SetReuseId("attribute")
			.SetSortOrder(11)
			.Build());
        statsDisplay.OnDataSetChanged();
	}
	
	/// <summary>
	/// Repeats SetupAvatar's rule: the item avatar id is used only for the ITEM type, and any other
	/// type loads id 0 with the default avatar name.
	/// </summary>
	void OnUserUpdate()
	{
		int avatarId = ((ProfileUser.avatarType == (int)GameUser.AvatarType.ITEM) ? ProfileUser.avatarId : 0);
		AssetStore.Instance.GetItemAssetAsync(this, avatarId, (Sprite sprite) => { avatar.sprite = sprite; }, "Default_Avatar");
		username.text = UserStore.Instance.gameUser.username;
	}
	
	/// <summary>
	/// A null new value means the user is no longer a member of the viewer's group. Their group
	/// info is dropped and the profile is redrawn, which hides the clan tag. Otherwise only the
	/// role is copied.
	/// </summary>
	void OnGroupMemberUpdate(GroupMember oldValue, GroupMember newValue)
	{
		if (newValue != null)
		{
			otherUser.groupInfo.role = newValue.role;
		}
		else
		{
			otherUser.groupInfo = null;
			SetupProfile();
		}
		
		UpdateKickMemberButton();
		UpdateClanInfo();
	}
	
	public void OnClanButtonClicked()
	{
		if (IsOwnProfile)
		{
			// Without a group, the join dialog opens only after GROUP step 1 is unfolded.
			// Otherwise the modal for the missing unfolding is shown.
			if (GroupStore.Instance.isInGroup)
			{
				KrakenScreenController.Instance.ShowDialog<ClanHubDialogController>();
			}
			else
            {
                if (UnfoldingService.IsUnfolded(UnfoldingStep.GROUP, 1, true))
                {
                    KrakenScreenController.Instance.ShowDialog<ClanJoinDialogController>();
                }
                else
                {
                    UnfoldingService.ShowMissingUnfoldingModal(UnfoldingStep.GROUP, 1);
                }
			}
		}
		else if (otherUser.groupInfo != null)
		{
			// Another player's clan is fetched from the server before its info dialog opens.
			GroupManager.GetGroup(
				otherUser.groupInfo.groupId,
				(Group group) =>
				{
					KrakenScreenController.Instance.ShowDialog<ClanInfoDialogController>(group);
				},
				KrakenUtility.GetDefaultFailureCallback(),
				true);
		}
	}

	public void OnLeaderboardButtonClicked()
	{
		KrakenScreenController.Instance.ShowDialog<LeaderboardDialogController>(true);
	}
	
	public void OnShieldButtonClicked()
	{
		InventoryService.ShieldLink();
	}
	
	public void OnInboxButtonClicked()
	{
		if (IsOwnProfile)
		{
			KrakenScreenController.Instance.ShowDialog<InboxDialogController>();
		}
		else
		{
			KrakenScreenController.Instance.ShowModal<InboxComposeModalController>(otherUser.user.username);
		}
	}

	public void OnForumButtonClicked()
	{
		ForumService.ForumLink();
	}
	
	public void OnRenameButtonClicked()
	{
		KrakenScreenController.Instance.ShowModal<PaidNameChangeModalController>();
	}

	/// <summary>
	/// Hiring goes through a confirmation first. After the purchase, the hire and drop buttons swap
	/// according to whether the updated ally is owned by the viewer.
	/// </summary>
	public void OnHireButtonClicked()
	{
		Ally ally = otherUser.ally;
		string allyCost = KrakenUtility.FormatDecimal(ally.cost, false, false);
		KrakenScreenController.Instance.ShowConfirmationModal(
			new LocalizedString("Hire Ally"),
			string.Format(new LocalizedString("Hire {0} for {1}?"), ally.username, allyCost),
			continueCallback: () => { AllyService.BuyAlly(gameObject, ally, (Ally updatedAlly) => {
				otherUser.ally = updatedAlly;
				SetupAllyInfo(otherUser.ally);
				hireButton.gameObject.SetActive(!updatedAlly.OwnedByMe);
				dropButton.gameObject.SetActive(updatedAlly.OwnedByMe);
			}); });
	}

	public void OnDropButtonClicked()
	{
		AllyService.DropAlly(gameObject, otherUser.ally, (Ally updatedAlly) => {
			otherUser.ally = updatedAlly;
			SetupAllyInfo(otherUser.ally);
			hireButton.gameObject.SetActive(!updatedAlly.OwnedByMe);
			dropButton.gameObject.SetActive(updatedAlly.OwnedByMe);
		});
	}

	public void OnKickMemberButtonClicked()
	{
		// The kick rule is checked again at click time, because roles or membership may have
		// changed since the button was shown. When the check fails, the button is refreshed.
		if (otherUser == null || otherUser.user == null || !CanKickMember)
		{
			KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Ooops"), new LocalizedString("You can't kick this clan member."));
			UpdateKickMemberButton();
			return;
		}
		
		KrakenScreenController.Instance.ShowConfirmationModal(
			new LocalizedString("Kick Member"),
			string.Format(new LocalizedString("Really kick clan member {0}?"), otherUser.user.username),
			continueCallback: () =>
			{
				ActivityIndicatorController.StartActivityIndicator(gameObject, true);
				GroupManager.DropMember(
					otherUser.groupInfo.groupId,
					otherUser.user.userId,
					(JObject data) =>
					{
						ActivityIndicatorController.StopActivityIndicator(gameObject);
						// The local group store is told about the kick. Its member observation
						// then reaches OnGroupMemberUpdate with the result.
						GroupStore.Instance.HandleKickMember(userId);
					},
					KrakenUtility.GetDefaultFailureCallback(gameObject, null),
					true);
			});
	}

	public void OnRankButtonClicked()
	{
		KrakenScreenController.Instance.ShowModal<ClanMemberModalController>(ProfileUser, ProfileGroupInfo, ProfilePower);
	}

	public void OnHiredAlliesButtonClicked()
	{
	}

	public void OnAllyOwnerButtonClicked()
	{
		ProfileService.ProfileLink(allyOwnerUserId);
	}

	public void OnAvatarClicked()
	{
		KrakenScreenController.Instance.ShowModal<ProfileAvatarChooseModalController>();
	}

	/// <summary>
	/// Here block is true when the user is not yet blocked, so the request blocks them. When it is
	/// false, the request unblocks them and only the local state is updated, with no alert.
	/// </summary>
	public void OnBlockButtonClicked()
	{
		if (!IsOwnProfile)
		{
			RemoteSuccessCallback<JObject> successCallback = 
				(JObject data) =>
				{
					KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Player Blocked"), new LocalizedString("You will no longer see chat messages or private messages from this player."));
					UpdateUserBlockingState();
				};
			
			RemoteSuccessCallback<JObject> failureCallback = 
				(JObject data) =>
				{
					UpdateUserBlockingState();
				};
			
			MessageManager.SetBlockedUser(userId, block, block ? successCallback : failureCallback, KrakenUtility.GetDefaultFailureCallback(), true);
		}
	}
	
	/// <summary>
	/// Applies the change the server just confirmed. For example, with block true the id is added
	/// to the list, and GetUserBlockingState then sets block to false so the label reads "Unblock".
	/// </summary>
	void UpdateUserBlockingState()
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
		
	/// <summary>
	/// Asks the server about blocking between the shown user and the viewer, and disables messaging
	/// when the reply's "blocked" flag is true. The overlay is shown exactly while the button is
	/// disabled.
	/// </summary>
	void UpdateInboxButtonState()
	{
		if (!IsOwnProfile)
		{
			RemoteSuccessCallback<JObject> successCallback = (JObject data) =>
			{
				if (this && inboxButton != null)
				{
                    inboxButton.interactable = !(bool)data["blocked"];
					inboxButtonOverlay.gameObject.SetActive(!inboxButton.interactable);
				}
			};
			
			MessageManager.IsBlockedUser(userId, userStore.gameUser.userId, successCallback, KrakenUtility.GetDefaultFailureCallback(), true);
		}
	}

	void UpdateBlockButton()
	{
		blockButton.gameObject.SetActive(!IsOwnProfile);
		// The label names the action the next press will take, not the current state.
		blockButtonText.text = block ? new LocalizedString("Block") : new LocalizedString("Unblock");
	}

	/// <summary>
	/// Until ALLY step 1 is unfolded, nothing changes and the observation stays in place. Once it
	/// is unfolded, the observation is removed, because no further change matters.
	/// </summary>
	void UpdateHireDropButtons()
	{
		if (UnfoldingService.IsUnfolded(UnfoldingStep.ALLY, 1, true))
		{
			UnfoldingStore.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.ALLY, OnAllyUnfoldingUpdate);
			
			if (otherUser == null)
			{
				return;
			}

			dropButton.gameObject.SetActive(otherUser.ally != null && otherUser.ally.OwnedByMe);
			// Hire is shown whenever drop is not, including when the user has no ally data.
			hireButton.gameObject.SetActive(!dropButton.gameObject.activeSelf);
		}
	}

	void UpdateKickMemberButton()
	{
		if (CanKickMember)
		{
			kickMemberButton.gameObject.SetActive(true);
		}
		else
		{
			kickMemberButton.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Rank info is shown for the viewer when they have a group, and for another member of the same
	/// group.
	/// </summary>
	void UpdateClanInfo()
	{
		if ((IsOwnProfile && GroupStore.Instance.groupId.HasValue) || IsOtherUserInSameGroup)
		{
			clanInfoContainer.SetActive(true);
			rankButton.gameObject.SetActive(false);

			Role myRole = GroupStore.Instance.groupInfo.val.role;
			Role role = IsOwnProfile ? myRole : otherUser.groupInfo.role;
			RoleStringContainer roleStrings = AssetStore.Instance.GetRolePermissionStrings(this);
			RoleInfo roleInfo = roleStrings.getRoleInfo((int)role);
			rankIcon.sprite = roleInfo.icon;
			rankName.text = roleInfo.name;

			// The rank button, which opens the member modal, appears only on another member's
			// profile, and only when the viewer's role has the CHANGE_ROLE permission.
			if (!IsOwnProfile)
			{
				List<Permission> permissions = TechTreeStore.Instance.PermissionsForRole(myRole);
				foreach(Permission p in permissions)
				{
					if (p == Permission.CHANGE_ROLE)
					{
						rankButton.gameObject.SetActive(true);
						break;
					}
				}
			}
		}
		else
		{
			clanInfoContainer.SetActive(false);
		}
	}

	/// <summary>
	/// A user is treated as unblocked whenever their id is not in the mail store's block list.
	/// </summary>
	void GetUserBlockingState()
	{
		block = !mailStore.blockedUserIdList.Contains(userId);
		UpdateBlockButton();
	}

	/// <summary>
	/// Gives the packet user's id, or the signed-in player's id when no packet was given.
	/// </summary>
	public static int GetUserId(OtherUser otherUser)
	{
		if (otherUser != null)
		{
			return otherUser.user.userId;
		}
		
		return UserStore.Instance.gameUser.userId;
	}
}
