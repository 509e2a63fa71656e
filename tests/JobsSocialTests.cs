using System;
using System.Collections.Generic;
using System.Linq;
using GameServerStandIn;
using Newtonsoft.Json.Linq;
using Xunit;
using static GameSession;

/// <summary>
/// The social jobs through the game's own services, stores and managers against the server stand-in:
/// chat, mail, clans, profile, reports and notices, leaderboards. Other players act through the
/// server's paths as their own clients would.
/// </summary>
[Collection("Engine")]
public class JobsSocialTests
{
    /// <summary>Another player's call, as their client makes it; it must succeed.</summary>
    private static JObject As(GameSession session, Account player, string path, params (string key, object value)[] fields)
    {
        Reply reply = Call(session, player, path, fields);
        Assert.True(reply.Status == 200, path + " -> " + reply.Status + " " + reply.Body);
        return reply.Body;
    }

    private static Reply Call(GameSession session, Account player, string path, params (string key, object value)[] fields)
    {
        var form = fields.ToDictionary(f => f.key, f => new List<string> { Convert.ToString(f.value, System.Globalization.CultureInfo.InvariantCulture) });
        return session.Server.Dispatch(new Request(path, form, player));
    }

    private static Account Me(GameSession session)
    {
        return session.Server.State.Accounts.First(a => a.UserId == UserStore.Instance.gameUser.userId);
    }

    /// <summary>A rival player with a clan of their own, open to join, accepting requests by hand unless autoAccept.</summary>
    private static (Account owner, int groupId) RivalClan(GameSession session, bool autoAccept)
    {
        Account owner = session.Server.State.CreateAccount("Rival" + session.Server.State.Accounts.Count());
        JObject answer = As(session, owner, "game/group/create_group/", ("name", "Krakens " + owner.UserId), ("tag", "K" + owner.UserId),
            ("description", "we sail"), ("auto_accept_join", autoAccept), ("allow_join", true), ("use_points", true));
        return (owner, answer["group_info"].Value<int>("group_id"));
    }

    [Fact]
    public void GlobalChatMessageReachesTheServerAndTheChatStore()
    {
        using var session = new GameSession();
        session.BootToCity();

        // The bottom HUD's chat bar opens the chat menu, whose send button sends what was typed.
        KrakenScreenController.Instance.chatBar.DisplayChatMenu();
        ChatMenuController chat = KrakenScreenController.Instance.chatMenu;
        Assert.True(chat.gameObject.activeInHierarchy);
        chat.chatInput.text = "hello realm";
        chat.OnInputValueChanged(chat.chatInput.text);
        chat.OnSendChatClicked();

        Assert.True(GameSession.RunUntil(() => ChatStore.Instance.globalMessages.Values.Any(m => m.message == "hello realm"), 20), session.Trace);
        Assert.Empty(session.Errors);
        JToken stored = Assert.Single((JArray)session.Server.State.Shared["global_messages"]);
        Assert.Equal(UserStore.Instance.gameUser.userId, stored.Value<int>("user_id"));
    }

    [Fact]
    public void ClanChatAndWallGoThroughTheClanTheClientJoined()
    {
        using var session = new GameSession();
        session.BootToCity();
        var (owner, groupId) = RivalClan(session, true);

        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20), string.Join("\n", session.ServerLog));
        Assert.Equal(groupId, GroupStore.Instance.groupId);
        Assert.Equal(groupId, UserStore.Instance.gameUser.groupId);

        // Our line reaches the clan; the owner's line is pushed to us on the clan's channel.
        ChatService.SendGroupChat("hi clan");
        Assert.True(GameSession.RunUntil(() => session.Answered("game/message/send_group_chat/"), 20));
        Assert.True(GameSession.RunUntil(() => session.ServerLog.Any(l => l.Contains("SUBSCRIBE /game/subscribe/group_chat/ group_id=" + groupId)), 20));
        Jobs.CityPosition(session.Server.State, owner, out int x, out int y);
        As(session, owner, "game/message/send_group_chat/", ("group_id", groupId), ("message", "welcome aboard, come to X: " + x + " Y: " + y), ("share_coordinate", false));
        Assert.True(GameSession.RunUntil(() => ChatStore.Instance.groupChats.Values.Any(m => m.message.StartsWith("welcome aboard")), 20));
        Assert.Contains(ChatStore.Instance.groupChats.Values, m => m.message == "hi clan");
        Assert.Contains(ChatStore.Instance.groupChats.Values, m => m.IsGroupMemberChange);

        // On the chat's clan page the coordinate in the owner's line is a link, whose tap centres the realm on it.
        KrakenScreenController.Instance.chatBar.DisplayChatMenu();
        ChatMenuController chat = KrakenScreenController.Instance.chatMenu;
        chat.OnPageRightClicked();
        HotLinkMarkController link = null;
        Assert.True(GameSession.RunUntil(() => (link = chat.groupTableView.GetComponentInChildren<HotLinkMarkController>()) != null, 5), session.Trace);
        Assert.Equal(KrakenUtility.FormatCoordinate(x, y), link.text.text);
        link.OnLinkClicked();
        NavigationController navigation = NavigationController.Instance;
        Assert.True(GameSession.RunUntil(() => navigation.currentState == NavigationController.NavigationState.IN_REALM && !navigation.inTransition
            && !chat.gameObject.activeInHierarchy, 30), session.Trace);
        Assert.Equal(new RealmCoordinate(x, y), navigation.realmCameraController.currentUiCenter);
        // A coordinate typed y first in the clan chat's input links to the same place as one typed x first.
        KrakenScreenController.Instance.chatBar.DisplayChatMenu();
        chat = KrakenScreenController.Instance.chatMenu;
        chat.OnPageRightClicked();
        chat.chatInput.text = "meet at 40y18x or 18x40y";
        chat.OnInputValueChanged(chat.chatInput.text);
        chat.OnSendChatClicked();
        Assert.True(GameSession.RunUntil(() => chat.groupTableView.GetComponentsInChildren<HotLinkMarkController>()
            .Count(l => l.text.text == KrakenUtility.FormatCoordinate(18, 40)) == 2, 20), session.Trace);

        // The clan hub (the own profile's clan button) shows the clan as public and opens the clan's diplomacy board, whose send
        // button posts on the wall. A wall comment costs gold; without enough the server refuses and the city keeps its gold.
        float gold = ResourceStore.Instance.serverResources[(int)ResourceType.GOLD].amount;
        KrakenScreenController.Instance.topHud.OnProfileButtonClicked();
        Shown<ProfileDialogController>().OnClanButtonClicked();
        ClanHubInfoDialogController info = null;
        Assert.True(GameSession.RunUntil(() => (info = Shown<ClanHubDialogController>().viewMount.GetComponentInChildren<ClanHubInfoDialogController>())?.clanName.text.Contains("Krakens") == true, 20), session.Trace);
        Assert.Equal("Public", info.clanPrivacy.text);
        info.ShowDiplomacyBoard();
        ChatMenuController board = KrakenScreenController.Instance.chatMenu;
        Assert.Equal(ChatMenuMode.DIPLOMACY, board.mode);
        board.chatInput.text = "hello wall";
        board.OnInputValueChanged(board.chatInput.text);
        board.OnSendChatClicked();
        Assert.True(GameSession.RunUntil(() => ChatStore.Instance.groupComments.Values.Any(c => c.message == "hello wall"), 20));
        Assert.True(GameSession.RunUntil(() => ResourceStore.Instance.serverResources[(int)ResourceType.GOLD].amount == gold - 10, 20));
        Assert.Equal(gold - 10, Me(session).City["resources"]["1"].Value<float>("amount"));
        Me(session).City["resources"]["1"]["amount"] = 5;
        string failure = null;
        ChatService.PostGroupComment(groupId, "too poor", null, (data, message) => failure = message);
        Assert.True(GameSession.RunUntil(() => failure != null, 20));
        Assert.DoesNotContain(ChatStore.Instance.groupComments.Values, c => c.message == "too poor");
        Assert.Single((JArray)session.Server.State.Shared["groups"][groupId.ToString()]["comments"]);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void MailIsPushedReadRepliedAndRemoved()
    {
        using var session = new GameSession();
        session.BootToCity();
        Account rival = session.Server.State.CreateAccount("Rival");
        string me = UserStore.Instance.gameUser.username;

        As(session, rival, "game/message/send_mail/", ("recipient_username", me), ("subject", "truce?"), ("message", "let us talk"));
        Assert.True(GameSession.RunUntil(() => MailStore.Instance.mails.Count == 1, 20), string.Join("\n", session.ServerLog));
        Mail mail = MailStore.Instance.mails.Values.Single();
        Assert.Equal("truce?", mail.data.subject);
        Assert.Equal(1, MailStore.Instance.unreadCount.val);

        // Opened from the inbox (the profile's inbox button), it is marked read.
        KrakenScreenController.Instance.topHud.OnProfileButtonClicked();
        Shown<ProfileDialogController>().OnInboxButtonClicked();
        InboxDialogController inbox = Shown<InboxDialogController>();
        ((InboxDialogItemController)inbox.tableView.GetCellAtRow(0)).OnViewButtonClicked();
        InboxMailDialogController read = Shown<InboxMailDialogController>();
        Assert.True(GameSession.RunUntil(() => session.Answered("game/message/mark_mail_read/"), 20));
        Assert.True(((JArray)Me(session).City["mails"]).Single()["data"].Value<bool>("read"));
        Assert.Equal(0, MailStore.Instance.unreadCount.val);

        // Its reply button opens the compose modal addressed to the sender.
        read.OnReplyButtonClicked();
        InboxComposeModalController compose = Shown<InboxComposeModalController>();
        Assert.Equal("Rival", compose.recipientInput.text);
        Assert.Equal("Re: truce?", compose.subjectInput.text);
        compose.messageInput.text = "agreed";
        compose.OnSendButtonClicked();
        Assert.True(GameSession.RunUntil(() => ((JArray)rival.City["mails"])?.Count == 1, 20));
        JToken reply = ((JArray)rival.City["mails"]).Single();
        Assert.Equal("let us talk", reply["data"]["parent_message"].Value<string>("message"));
        Assert.True(GameSession.RunUntil(() => MailStore.Instance.mails[mail.id].data.replied, 20));

        // The inbox's compose button writes a new mail.
        inbox.OnComposeButtonClicked();
        Assert.True(GameSession.RunUntil(() => compose.gameObject.activeInHierarchy && compose.recipientInput.interactable, 5));
        compose.recipientInput.text = "Rival";
        compose.subjectInput.text = "again";
        compose.messageInput.text = "still there?";
        compose.OnSendButtonClicked();
        Assert.True(GameSession.RunUntil(() => ((JArray)rival.City["mails"]).Count == 2, 20));
        Assert.Equal("again", ((JArray)rival.City["mails"]).Last()["data"].Value<string>("subject"));

        // The mail's delete button removes it, the deleting popup shown until the server has.
        ((InboxDialogItemController)inbox.tableView.GetCellAtRow(0)).OnViewButtonClicked();
        Shown<InboxMailDialogController>().OnDeleteButtonClicked();
        Assert.Equal("Deleting Message…", UnityEngine.Object.FindObjectOfType<LoadingPopupController>().message.text);
        Assert.True(GameSession.RunUntil(() => MailStore.Instance.mails.Count == 0 && UnityEngine.Object.FindObjectOfType<LoadingPopupController>() == null, 20));
        Assert.Empty((JArray)Me(session).City["mails"]);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    /// <summary>The compose modal's popup that refuses the mail, with its title and message; its OK unlocks the modal.</summary>
    private static void Refused(InboxComposeModalController compose, string title, string message)
    {
        ConfirmPopupController popup = Shown<ConfirmPopupController>();
        Assert.Equal(title, popup.title.text);
        Assert.Equal(message, popup.message.text);
        Assert.False(compose.recipientInput.interactable);
        popup.OnConfirmClicked();
        Assert.True(compose.recipientInput.interactable && compose.messageInput.interactable);
    }

    [Fact]
    public void MailToAnUnknownOrBlockingPlayerIsRefusedAndTheComposeModalCorrectedSendsIt()
    {
        using var session = new GameSession();
        session.BootToCity();
        Account rival = session.Server.State.CreateAccount("Rival");
        Account friend = session.Server.State.CreateAccount("Friend");
        As(session, rival, "game/message/set_blocked_user/", ("from_user_id", UserStore.Instance.gameUser.userId), ("blocked", true));

        // The profile's inbox button opens the inbox, whose compose button writes a mail; a blank message is not sent.
        KrakenScreenController.Instance.topHud.OnProfileButtonClicked();
        Shown<ProfileDialogController>().OnInboxButtonClicked();
        Shown<InboxDialogController>().OnComposeButtonClicked();
        InboxComposeModalController compose = Shown<InboxComposeModalController>();
        compose.recipientInput.text = "Nobody";
        compose.OnSendButtonClicked();
        Refused(compose, "Cannot Send!", "Recipient and message must not be blank");

        // Sent, it waits on the sending popup; the server refuses an unknown name and a player who blocks us.
        compose.messageInput.text = "hello";
        compose.OnSendButtonClicked();
        Assert.Equal("Sending Message…", UnityEngine.Object.FindObjectOfType<LoadingPopupController>().message.text);
        Refused(compose, "Error", "There is no player named Nobody.");
        compose.recipientInput.text = "Rival";
        compose.OnSendButtonClicked();
        Refused(compose, "Error", "Rival does not accept your mail.");

        compose.recipientInput.text = "Friend";
        compose.OnSendButtonClicked();
        Assert.True(GameSession.RunUntil(() => ((JArray)friend.City["mails"])?.Count == 1 && !compose.gameObject.activeInHierarchy, 20), session.Trace);
        Assert.Empty((JArray)rival.City["mails"]);
        Assert.Null(UnityEngine.Object.FindObjectOfType<LoadingPopupController>());
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void ClanFoundedByTheClientTakesAJoinRequestPromotesAndKicks()
    {
        using var session = new GameSession();
        session.BootToCity();

        // The own profile's clan button, with no clan, opens the clans to join, whose form founds a private clan for jewels.
        KrakenScreenController.Instance.topHud.OnProfileButtonClicked();
        Shown<ProfileDialogController>().OnClanButtonClicked();
        ClanJoinDialogController found = Shown<ClanJoinDialogController>();
        (found.nameInput.text, found.tagInput.text, found.descriptionInput.text, found.publicToggle.isOn) = ("Deep Ones", "DEEP", "from below", false);
        found.OnCreateWithJewelsClicked();
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.group.val != null, 20), string.Join("\n", session.ServerLog));
        Assert.Equal(Role.OWNER, GroupStore.Instance.groupInfo.val.role);
        Assert.Equal(50, BankStore.Instance.bankAccountAmounts[2]);
        int groupId = GroupStore.Instance.groupId.Value;

        // Requests wait (the clan hub, opened as the clan is founded, shows the clan private); the owner hears of them by a
        // GROUP_ALERT notice. The join requests dialog (the hub's requests button) lists them under its header, and the second
        // row's accept button takes that player in.
        Account first = session.Server.State.CreateAccount("Suitor"), second = session.Server.State.CreateAccount("Rival");
        As(session, first, "game/group/request_join/", ("group_id", groupId));
        As(session, second, "game/group/request_join/", ("group_id", groupId));
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.joinRequests.Count == 2, 20), string.Join("\n", session.ServerLog));
        ClanHubInfoDialogController info = null;
        Assert.True(GameSession.RunUntil(() => (info = Shown<ClanHubDialogController>().viewMount.GetComponentInChildren<ClanHubInfoDialogController>())?.clanPrivacy.text == "Private", 20), session.Trace);
        info.ShowRequests();
        Tacticsoft.TableView requests = Shown<ClanJoinRequestDialog>().tableView;
        Assert.NotNull(requests.GetCellAtRow(1));
        var row = (ClanJoinRequestListItemViewController)requests.GetCellAtRow(2);
        Account rival = row.userName.text == second.Username ? second : first;
        row.Accept();
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.members.ContainsKey(rival.UserId), 20));
        Assert.Single(GroupStore.Instance.joinRequests);
        Assert.Equal(groupId, rival.City["group_info"].Value<int>("group_id"));
        Assert.True(session.Errors.Length == 0, session.Trace);

        // A member of the lowest rank may not kick; the owner may promote and kick, from the member's
        // profile (the hub's member list, the member's row, which shows where the member's city is): its rank button opens the
        // rank modal, where the rank picked is saved.
        Reply refused = Call(session, rival, "game/group/drop_member/", ("group_id", groupId), ("member_id", Me(session).UserId));
        Assert.Equal("permission_denied", refused.Body.Value<string>("code"));
        KrakenScreenController.Instance.HideDialog<ClanJoinRequestDialog>();
        info.ShowMemberList();
        ClanMemberListDialogController list = Shown<ClanMemberListDialogController>();
        ClanMemberViewController member = null;
        Assert.True(GameSession.RunUntil(() => (member = list.memberTableView.GetComponentsInChildren<ClanMemberViewController>().FirstOrDefault(m => m.memberName.text == rival.Username)) != null, 20), session.Trace);
        Jobs.CityPosition(session.Server.State, rival, out int x, out int y);
        Assert.Equal(KrakenUtility.FormatCoordinate(x, y), member.location.text);
        member.ViewGroupMember();
        ProfileDialogController profile = null;
        Assert.True(GameSession.RunUntil(() => (profile = UnityEngine.Object.FindObjectOfType<ProfileDialogController>())?.rankName.text.Length > 0, 20));
        Assert.Equal("Juniory Associate Peon", profile.rankName.text);
        profile.OnRankButtonClicked();
        ClanMemberModalController ranks = UnityEngine.Object.FindObjectOfType<ClanMemberModalController>();
        ranks.OnItemSelected(TechTreeStore.Instance.GetSortedRoles().IndexOf(Role.SIEGE_SUPERVISOR));
        ranks.OnSaveButtonClicked();
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.members[rival.UserId].role == Role.SIEGE_SUPERVISOR, 20));
        profile.OnKickMemberButtonClicked();
        UnityEngine.Object.FindObjectOfType<ConfirmationModalController>().OnContinueButtonClicked();
        Assert.True(GameSession.RunUntil(() => !GroupStore.Instance.members.ContainsKey(rival.UserId), 20));
        Assert.Equal(JTokenType.Null, rival.City["group_info"].Type);

        // The hub's settings change the description; their leave button, for the last member, disbands the clan once confirmed.
        KrakenScreenController.Instance.HideDialog<ProfileDialogController>();
        KrakenScreenController.Instance.HideDialog<ClanMemberListDialogController>();
        info.ShowClanSettings();
        ClanSettingDialogController settings = Shown<ClanSettingDialogController>();
        Assert.Equal("from below", settings.descriptionInput.text);
        settings.OnDescriptionEditEnded("from the deep");
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.group.val.description == "from the deep", 20), session.Trace);
        settings.OnLeaveClanButtonClicked();
        Shown<ConfirmationModalController>().OnContinueButtonClicked();
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.groupInfo.val == null, 20));
        Assert.Empty((JObject)session.Server.State.Shared["groups"]);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    [Fact]
    public void TheOwnersLeaveButtonWithAMemberLeftAsksFirstThenHandsTheClanOverAndLeaves()
    {
        using var session = new GameSession();
        session.BootToCity();

        // The own profile's clan button opens the clans to join, whose form founds a public clan; a rival joins it at once.
        KrakenScreenController.Instance.topHud.OnProfileButtonClicked();
        Shown<ProfileDialogController>().OnClanButtonClicked();
        ClanJoinDialogController found = Shown<ClanJoinDialogController>();
        (found.nameInput.text, found.tagInput.text, found.descriptionInput.text, found.publicToggle.isOn) = ("Deep Ones", "DEEP", "from below", true);
        found.OnCreateWithJewelsClicked();
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.group.val != null, 20), string.Join("\n", session.ServerLog));
        int groupId = GroupStore.Instance.groupId.Value;
        Account rival = session.Server.State.CreateAccount("Rival");
        As(session, rival, "game/group/request_join/", ("group_id", groupId));
        Assert.Equal(groupId, rival.City["group_info"].Value<int>("group_id"));

        // The hub's settings' leave button first asks; until confirmed the clan stays the owner's.
        ClanHubInfoDialogController info = null;
        Assert.True(GameSession.RunUntil(() => (info = Shown<ClanHubDialogController>().viewMount.GetComponentInChildren<ClanHubInfoDialogController>()) != null, 20), session.Trace);
        info.ShowClanSettings();
        Shown<ClanSettingDialogController>().OnLeaveClanButtonClicked();
        ConfirmationModalController confirm = Shown<ConfirmationModalController>();
        Assert.Equal(groupId, Me(session).City["group_info"].Value<int>("group_id"));
        Assert.Equal((int)Role.OWNER, Me(session).City["group_info"].Value<int>("role"));

        // Confirmed, the clan goes to the rival and the player is out of it.
        confirm.OnContinueButtonClicked();
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.groupInfo.val == null, 20), session.Trace);
        Assert.Equal(JTokenType.Null, Me(session).City["group_info"].Type);
        Assert.Equal((int)Role.OWNER, rival.City["group_info"].Value<int>("role"));
    }

    [Fact]
    public void JoinRequestWaitsForTheOwnerAndAClosedClanRefuses()
    {
        using var session = new GameSession();
        session.BootToCity();
        var (first, firstId) = RivalClan(session, false);
        var (owner, groupId) = RivalClan(session, false);

        // The own profile's clan button, with no clan, opens the clans to join; a row's view button shows that clan's info, private,
        // whose apply button asks to join. Asking another clan, its info's apply button first confirms that the request waiting is
        // withdrawn.
        KrakenScreenController.Instance.topHud.OnProfileButtonClicked();
        Shown<ProfileDialogController>().OnClanButtonClicked();
        ClanJoinDialogController join = Shown<ClanJoinDialogController>();
        foreach (var (rival, id) in new[] { (first, firstId), (owner, groupId) })
        {
            Assert.True(GameSession.RunUntil(() => join.tableView.GetComponentsInChildren<ClanSummaryViewController>().Length == 2
                && UnityEngine.Object.FindObjectOfType<ClanInfoDialogController>() == null, 20), session.Trace);
            join.tableView.GetComponentsInChildren<ClanSummaryViewController>().Single(row => row.title.text.EndsWith("Krakens " + rival.UserId)).ViewGroup();
            ClanInfoDialogController dialog = Shown<ClanInfoDialogController>();
            ClanHubInfoDialogController info = dialog.viewMount.GetComponentInChildren<ClanHubInfoDialogController>();
            Assert.Equal("Private", info.clanPrivacy.text);
            info.RequestJoinGroup();
            if (id == groupId)
            {
                ConfirmationModalController confirm = Shown<ConfirmationModalController>();
                Assert.Equal("Join Clan?", confirm.title.text);
                confirm.OnContinueButtonClicked();
            }
            Assert.True(GameSession.RunUntil(() => GroupStore.Instance.requestedGroupId == id && info.requestedButton.activeSelf && !join.gameObject.activeSelf, 20), session.Trace);
            dialog.OnBackButtonClicked();
        }
        Assert.False(GroupStore.Instance.isInGroup);
        Assert.Contains(owner.Notices, n => n.Value<int>("type") == (int)NoticeType.GROUP_ALERT);
        Assert.Empty(session.Server.State.Shared["groups"][firstId.ToString()]["join_requests"]);

        // The owner accepts: our client hears of it on its subscription.
        As(session, owner, "game/group/accept_join/", ("group_id", groupId), ("member_id", Me(session).UserId));
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20));

        // The owner may not leave a clan with members in it; a clan closed to joining refuses requests.
        Assert.Equal("owner_cannot_leave", Call(session, owner, "game/group/leave_group/", ("group_id", groupId)).Body.Value<string>("code"));
        As(session, owner, "game/group/set_allow_join/", ("group_id", groupId), ("allow_join", false));
        Account late = session.Server.State.CreateAccount("Latecomer");
        Assert.Equal("join_not_allowed", Call(session, late, "game/group/request_join/", ("group_id", groupId)).Body.Value<string>("code"));
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void ProfileShowsAnotherPlayerAndOwnNameAndAvatarChange()
    {
        using var session = new GameSession();
        session.BootToCity();
        var (rival, groupId) = RivalClan(session, true);

        OtherUserPacket packet = null;
        UserManager.GetOtherUserPacket(rival.UserId, p => packet = p);
        Assert.True(GameSession.RunUntil(() => packet != null, 20), string.Join("\n", session.ServerLog));
        Assert.Equal(rival.Username, packet.otherUser.user.username);
        Assert.Equal(groupId, packet.otherUser.groupInfo.groupId);

        // The own profile (the top HUD's profile button): its rename button's paid rename, confirmed at its
        // price, takes the jewels and renames everywhere. It lists its stats by category; its avatar button
        // opens the avatar chooser, where the free avatar, the only one shown, is picked and kept with the done button.
        KrakenScreenController.Instance.topHud.OnProfileButtonClicked();
        ProfileDialogController profile = Shown<ProfileDialogController>();
        profile.OnRenameButtonClicked();
        PaidNameChangeModalController rename = Shown<PaidNameChangeModalController>();
        Assert.Equal("100", rename.priceText.text);
        rename.usernameField.text = "Seafarer";
        rename.OnUsernameChanged();
        rename.OnRenameButtonClicked();
        Shown<ConfirmationModalController>().OnContinueButtonClicked();
        Assert.True(GameSession.RunUntil(() => UserStore.Instance.gameUser.username == "Seafarer" && profile.username.text == "Seafarer", 20), session.Trace);
        StatsDisplay stats = profile.statsDisplay;
        Assert.Contains(stats.collectionView.GetComponentsInChildren<AttributeDisplayItem>(), row => row.tmpAttributeName.text == "Troops Available");
        Assert.NotEmpty(stats.collectionView.GetComponentsInChildren<ListTitleDisplayItem>());
        profile.OnAvatarClicked();
        ProfileAvatarChooseModalController chooser = null;
        Assert.True(GameSession.RunUntil(() => (chooser = UnityEngine.Object.FindObjectOfType<ProfileAvatarChooseModalController>()) != null, 5));
        Assert.Single(chooser.avatarCollectionView.GetComponentsInChildren<ProfileAvatarItemController>());
        chooser.OnItemSelected(0);
        chooser.OnDoneButtonClick();
        Assert.True(GameSession.RunUntil(() => UserStore.Instance.gameUser.avatarId == 2001, 20));
        Assert.Empty(session.LoggedExceptions);
        Assert.Equal(0, BankStore.Instance.bankAccountAmounts[2]);
        Assert.Equal("Seafarer", Me(session).Username);
    }

    [Fact]
    public void ANewPlayerIsAskedForANameByTheTutorialAndPaysItWithTheFreeToken()
    {
        using var session = new GameSession();
        session.BootToCity(nameDialog: true);
        int token = ConfigStore.Instance.GameConfig.val.tutorialRenameTokenId;
        Assert.Equal(1, ItemStore.Instance.GetOwnedCount(token));

        // The tutorial's stage asks the new player for a name: a name too short is refused, a good one is paid with the free token.
        NameChangeDialogController dialog = Shown<NameChangeDialogController>();
        Assert.Equal("CHOOSE", dialog.buttonText.text);
        dialog.usernameField.text = "Al";
        dialog.OnUsernameChanged();
        Assert.Equal("Username too short!", dialog.error.text);
        Assert.False(dialog.button.Actionable);
        dialog.usernameField.text = "Tidewarden";
        dialog.OnUsernameChanged();
        Assert.True(dialog.button.Actionable);
        dialog.OnChooseButtonClicked();

        Assert.True(GameSession.RunUntil(() => UserStore.Instance.gameUser.username == "Tidewarden" && !dialog.gameObject.activeInHierarchy, 20), session.Trace);
        Assert.True(session.Answered("game/user/consume_rename_token/"));
        Assert.Equal(0, ItemStore.Instance.GetOwnedCount(token));
        Assert.Equal("Tidewarden", Me(session).Username);
        Assert.Equal(100, BankStore.Instance.bankAccountAmounts[2]);
        Assert.Empty(session.LoggedExceptions);

        // The stage ends with the name chosen, told to the server: the next start asks no more.
        Assert.True(GameSession.RunUntil(() => Me(session).City["tutorial"]["2"]?["1"] != null, 20), session.Trace);
        session.Stop();
        session.BootToCity(startupNotice: true, nameDialog: true);
        Assert.False(GameSession.RunUntil(() => UnityEngine.Object.FindObjectOfType<NameChangeDialogController>()?.gameObject.activeInHierarchy == true, 5));
        Assert.Equal("Tidewarden", UserStore.Instance.gameUser.username);
    }

    [Fact]
    public void RenameAndAvatarRulesRefuseAndKeepTheProfile()
    {
        using var session = new GameSession();
        session.BootToCity();
        session.Server.State.CreateAccount("Rival");
        string name = UserStore.Instance.gameUser.username;

        var codes = new List<string>();
        UserManager.BuyUsernameChange(100, "Rival", null, (data, message) => codes.Add(data.code));
        UserManager.BuyUsernameChange(100, "ab", null, (data, message) => codes.Add(data.code));
        UserManager.BuyUsernameChange(1, "Cheapskate", null, (data, message) => codes.Add(data.code));
        UserManager.ConsumeRenameToken(ConfigStore.Instance.GameConfig.val.tutorialRenameTokenId, "cd", null, (data, message) => codes.Add(data.code));
        UserManager.SelectAvatar((int)DataConstants.AvatarClass.NONE, 2002, null, (data, message) => codes.Add(data.Value<string>("code")));

        Assert.True(GameSession.RunUntil(() => codes.Count == 5, 20), string.Join("\n", session.ServerLog));
        Assert.Equal(new[] { "avatar_not_owned", "invalid_username", "invalid_username", "price_changed", "username_taken" }, codes.OrderBy(c => c));
        Assert.Equal(name, UserStore.Instance.gameUser.username);
        Assert.Equal(100, BankStore.Instance.bankAccountAmounts[2]);
        Assert.Equal(1, ItemStore.Instance.GetOwnedCount(ConfigStore.Instance.GameConfig.val.tutorialRenameTokenId));
    }

    [Fact]
    public void LeaderboardsRankPlayersAndClansByPower()
    {
        using var session = new GameSession();
        session.BootToCity();
        var (rival, _) = RivalClan(session, true);
        // The rival trains spearmen and finishes them with jewels: its city holds more troops than ours.
        As(session, rival, "game/purchase/buy_troops/", ("troop_id", 5001), ("amount", 20));
        As(session, rival, "game/points/buy_troop_training_speedup/");

        // Half our troops march out against a monster by the city, as the march dialog sends them.
        Site own = RealmStore.Instance.UserCitySite;
        Site monster = null;
        Browse(own.x, own.y);
        Assert.True(GameSession.RunUntil(() => (monster = RealmStore.Instance.sites.Values.FirstOrDefault(s => s.siteType == SiteType.WORLD_PVE && s.level == 1)) != null, 10));
        March march = null;
        WorldManager.SendUserOffensiveMarch(monster.objectType, monster.objectId, monster.x, monster.y, new List<int>(),
            TroopStore.Instance.cityTroops.BackingDictionary().ToDictionary(t => t.Key, t => t.Value / 2), 0, null, packet => march = packet.RequestMarch);
        Assert.True(GameSession.RunUntil(() => march != null && TroopStore.Instance.marchTroops.Count == 1, 20), string.Join("\n", session.ServerLog));

        // The own profile (the top HUD's profile button) opens the leaderboards on the players' power.
        KrakenScreenController.Instance.topHud.OnProfileButtonClicked();
        string might = Shown<ProfileDialogController>().power.text;
        Shown<ProfileDialogController>().OnLeaderboardButtonClicked();
        LeaderboardDialogController board = Shown<LeaderboardDialogController>();
        Func<Tacticsoft.TableView, int, BaseLeaderboardItemController> row = (table, index) => (BaseLeaderboardItemController)table.GetCellAtRow(index);
        Assert.True(GameSession.RunUntil(() => row(board.userPowerTab.tableView, 1) != null, 20), session.Trace);

        Assert.Contains(rival.Username, row(board.userPowerTab.tableView, 0).title.text);
        Assert.Equal("2.", row(board.userPowerTab.tableView, 1).rank.text);
        // Others see the power the player's profile shows: buildings, researches and troops, those marching too.
        Assert.Equal("Might: " + might, row(board.userPowerTab.tableView, 1).subtitle.text);
        Assert.Equal("Might: " + KrakenUtility.FormatDecimal(ProfileService.GetPower()), row(board.userPowerTab.tableView, 1).subtitle.text);
        Assert.True(row(board.userPowerTab.tableView, 1).ownItemView.activeSelf);
        // The rival's row leads to the rival's profile, with the rival's clan.
        row(board.userPowerTab.tableView, 0).OnDetailButtonClicked();
        ProfileDialogController profile = null;
        Assert.True(GameSession.RunUntil(() => (profile = UnityEngine.Object.FindObjectOfType<ProfileDialogController>()) != null && profile.username.text == rival.Username, 20), session.Trace);
        Assert.Equal("[K" + rival.UserId + "]", profile.clanTag.text);
        // Back, once the leaderboards have slid away under the profile, they are shown again.
        Assert.True(GameSession.RunUntil(() => !board.gameObject.activeSelf, 5), session.Trace);
        profile.OnBackButtonClicked();
        Assert.True(GameSession.RunUntil(() => board.gameObject.activeInHierarchy, 5), session.Trace);

        // The clans' tab, tapped, lists the rival's clan alone, whose row leads to its info: its power and rank.
        Tap(board.groupPowerTab.tab);
        Assert.True(GameSession.RunUntil(() => row(board.groupPowerTab.tableView, 0) != null, 20), session.Trace);
        Assert.Contains("Krakens " + rival.UserId, row(board.groupPowerTab.tableView, 0).title.text);
        Assert.Null(board.groupPowerTab.tableView.GetCellAtRow(1));
        row(board.groupPowerTab.tableView, 0).OnDetailButtonClicked();
        ClanHubInfoDialogController clan = null;
        Assert.True(GameSession.RunUntil(() => (clan = UnityEngine.Object.FindObjectOfType<ClanHubInfoDialogController>()) != null && clan.leaderboardRank.text == "1", 20), session.Trace);
        Assert.Contains("Krakens " + rival.UserId, clan.clanName.text);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    /// <summary>
    /// The player's troops attack a monster by their city, as the march dialog sends them, and get there
    /// (a near target: seconds); the game's own poll at the march's end settles the fight. Answers the march.
    /// </summary>
    private static March SlayAMonster(GameSession session)
    {
        Site own = RealmStore.Instance.UserCitySite;
        Site monster = null;
        Browse(own.x, own.y);
        Assert.True(GameSession.RunUntil(() => (monster = RealmStore.Instance.sites.Values.FirstOrDefault(s => s.siteType == SiteType.WORLD_PVE && s.level == 1)) != null, 10));
        var troops = TroopStore.Instance.cityTroops.BackingDictionary().ToDictionary(t => t.Key, t => t.Value);
        March march = null;
        WorldManager.SendUserOffensiveMarch(monster.objectType, monster.objectId, monster.x, monster.y, new List<int>(), troops, 0, null, packet => march = packet.RequestMarch);
        Assert.True(GameSession.RunUntil(() => march != null, 20), string.Join("\n", session.ServerLog));
        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(march.key)?.returning == true, session);
        return march;
    }

    /// <summary>Time passes until the game's own poll at a march's end brings the change (a near target: seconds).</summary>
    private static void Until(Func<bool> condition, GameSession session)
    {
        Assert.True(GameSession.RunUntil(condition, 30), session.Trace);
    }

    /// <summary>The map around (x, y), as the player goes to the realm and scrolls there: the realm view polls it as its camera moves.</summary>
    private static void Browse(int x, int y)
    {
        ToTheRealm();
        NavigationController.Instance.realmCameraController.CenterAt(x, y);
        Assert.True(GameSession.RunUntil(() => !RealmStore.Instance.Paused, 10));
    }

    [Fact]
    public void BattleReportIsReadSharedWithTheClanAndDeleted()
    {
        using var session = new GameSession();
        session.BootToCity();
        var (owner, groupId) = RivalClan(session, true);
        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20), string.Join("\n", session.ServerLog));

        // The fight's notice is pushed on the notices channel as the fight is settled.
        int id = SlayAMonster(session).objectId;
        Notice notice = null;
        Assert.True(GameSession.RunUntil(() => (notice = NoticeStore.Instance.notices.Values.FirstOrDefault(n => n.type == NoticeType.COMBAT)) != null, 20), string.Join("\n", session.ServerLog));
        Assert.Equal(id, notice.combatInstanceId);

        // Read from the report inbox (as the action menu opens it), then shared in the clan chat from the report,
        // where a clan mate may open it and an outsider may not.
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnReportsButtonClick();
        CombatDialogController inbox = Shown<CombatDialogController>();
        var row = (CombatDialogItemController)inbox.tableView.GetCellAtRow(0);
        Assert.True(GameSession.RunUntil(() => CombatStore.Instance.combatResults.ContainsKey(id), 20));
        row.OnViewButtonClicked();
        BattleReportDialogController battle = Shown<BattleReportDialogController>();
        Combat report = CombatStore.Instance.combatResults[id];
        Assert.True(report.IsWorldPve && report.attackerSuccess);
        Assert.Equal("Sea Wolves", report.defenderName);
        Assert.Equal(Reward.Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST, report.processedData.userRewards.Single().rewardType);
        Assert.Single(battle.GetComponentsInChildren<ReportRewardCellController>());
        battle.OnShareButtonClicked();
        Assert.True(GameSession.RunUntil(() => ChatStore.Instance.groupChats.Values.Any(m => m.IsCombat), 20));
        Assert.Equal(id, ((CombatShallow)ChatStore.Instance.groupChats.Values.First(m => m.IsCombat).objectData).combatInstanceId);
        As(session, owner, "game/combat/get_shared_combat", ("instance_id", id), ("participant_id", Me(session).UserId));
        Account outsider = session.Server.State.CreateAccount("Outsider");
        Assert.Equal(403, Call(session, outsider, "game/combat/get_shared_combat", ("instance_id", id), ("participant_id", Me(session).UserId)).Status);

        // Deleted from the inbox in its trash mode: the notice and its report leave the server; a second delete finds nothing.
        KrakenScreenController.Instance.HideDialog<BattleReportDialogController>();
        inbox.trashToggle.isOn = true;
        inbox.OnTrashButtonClicked(true);
        ((CombatDialogItemController)inbox.tableView.GetCellAtRow(0)).OnDeleteButtonClicked();
        Assert.True(GameSession.RunUntil(() => session.Answered("game/combat/remove_result_notice"), 20));
        Assert.Null(inbox.tableView.GetCellAtRow(0));
        Assert.DoesNotContain(Me(session).Notices, n => n.Value<int>("id") == notice.id);
        Assert.Null(Me(session).City["combats"][id.ToString()]);
        string code = null;
        CombatManager.RemoveResultNotice(notice.deletionHandle, combatInstanceId: id, failure: (data, message) => code = data.Value<string>("code"), retry: false);
        Assert.True(GameSession.RunUntil(() => code != null, 20));
        Assert.Equal("report_not_found", code);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    [Fact]
    public void BeingScoutedSentResourcesAndSentBackByAClanMateReachTheReportInbox()
    {
        using var session = new GameSession();
        session.BootToCity();
        var (owner, groupId) = RivalClan(session, true);
        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20), string.Join("\n", session.ServerLog));
        Account spy = session.Server.State.CreateAccount("Spy");
        Site city = RealmStore.Instance.UserCitySite;
        lock (session.Server.State)
        {
            Jobs.RealmOf(owner)["x"] = city.x + 2;
            Jobs.RealmOf(owner)["y"] = city.y;
            Jobs.RealmOf(spy)["x"] = city.x + 1;
            Jobs.RealmOf(spy)["y"] = city.y;
        }

        // Others' marches reach the city, then ours the clan mate's near by (seconds); the game's own poll at our march's end
        // settles them, and what they left is pushed on the notices channel.
        As(session, owner, "game/world/send_user_resource_march", ("target_id", city.objectId), ("target_x", city.x), ("target_y", city.y), ("res1", 500));
        As(session, spy, "game/world/send_user_scouting_march", ("target_type", (int)SiteType.USER_CITY), ("target_id", city.objectId), ("target_x", city.x), ("target_y", city.y));
        Jobs.CityPosition(session.Server.State, owner, out int x, out int y);
        March reinforcement = null;
        WorldManager.SendUserDefensiveMarch((int)SiteType.USER_CITY, session.Server.State.CitySiteId(owner), x, y, new Dictionary<int, ulong> { { 5001, 10 } }, packet => reinforcement = packet.RequestMarch);
        Assert.True(GameSession.RunUntil(() => reinforcement != null, 20), string.Join("\n", session.ServerLog));
        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(reinforcement.key)?.inSite == true, session);
        As(session, owner, "game/world/return_other_user_march", ("march_type", (int)reinforcement.marchType), ("march_id", reinforcement.objectId));
        Assert.True(GameSession.RunUntil(() => NoticeStore.Instance.notices.Values.Any(n => n.type == NoticeType.DEFENSIVE_REINFORCEMENT && n.fromUsername == owner.Username), 20));
        Notice scouted = null, received = null;
        Assert.True(GameSession.RunUntil(() => (scouted = NoticeStore.Instance.notices.Values.FirstOrDefault(n => n.type == NoticeType.SCOUTED)) != null
            && (received = NoticeStore.Instance.notices.Values.FirstOrDefault(n => n.type == NoticeType.RESOURCES_RECEIVED)) != null, 20), string.Join("\n", session.ServerLog));
        Assert.Equal("Spy", scouted.fromUsername);
        Assert.Equal(owner.Username, received.fromUsername);
        // What arrived: the 500 sent less the sender's sending tax (their Logistics research's 10%).
        Assert.Equal(450, ((JObject)received.data["resources"]).Value<int>("1"));
        // Arrived, they stay new until the news is opened: none is marked viewed yet.
        Assert.True(received.id > NoticeStore.Instance.lastViewedId);
        Assert.True(NoticeStore.Instance.GetNewOtherNoticeCount() > 0);

        // Each opens from the report inbox.
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnReportsButtonClick();
        CombatDialogController inbox = Shown<CombatDialogController>();
        for (int row = 0; inbox.tableView.GetCellAtRow(row) != null; row++)
        {
            ((CombatDialogItemController)inbox.tableView.GetCellAtRow(row)).OnViewButtonClicked();
        }
        Assert.Equal("Spy", Shown<ScoutedReportDialogController>().usernameText.text);
        ResourceReportDialogController resources = Shown<ResourceReportDialogController>();
        Assert.Contains(owner.Username, resources.descText.text);
        Assert.Equal("450", resources.resourceLayout.tmpGoldCostText.text);
        ReinforcementReportDialogController reinforced = Shown<ReinforcementReportDialogController>();
        Assert.Contains(owner.Username, reinforced.descText.text);
        // Its participants' tab, tapped, shows their table in the overview's place, and its overview's tab the overview again.
        Tap(reinforced.participantTab);
        Assert.True(reinforced.participantTableView.gameObject.activeSelf && !reinforced.overviewScrollRect.gameObject.activeSelf);
        Tap(reinforced.overviewTab);
        Assert.True(reinforced.overviewScrollRect.gameObject.activeSelf && !reinforced.participantTableView.gameObject.activeSelf);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    [Fact]
    public void AllyIsHiredDroppedAndHiredAwayForGoldAndBeingHiredEarnsAProfit()
    {
        using var session = new GameSession();
        session.BootToCity();
        Account rival = session.Server.State.CreateAccount("Rival");
        Account scout = session.Server.State.CreateAccount("Raider");
        session.Server.State.CreateAccount("Ranger");
        // The rival raises its town hall to the level that gives a hirer more in biome 4.
        As(session, rival, "game/city/start_building_construction/", ("land_id", 1), ("building_id", 1001), ("building_level", 3), ("use_points", "True"));
        As(session, rival, "game/city/speedup_building_construction/", ("land_id", 1));
        Func<float> gold = () => ResourceStore.Instance.serverResources[(int)ResourceType.GOLD].amount;
        float start = gold();

        // The ally dialog (the action menu's allies button opens it on its search tab, with no notice to read, showing the allies
        // held of the slots the city has: the town hall's two) finds them by name; each row's hire button hires its player.
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnAlliesButtonClick();
        AllyDialogController dialog = Shown<AllyDialogController>();
        Assert.Equal("0/2", dialog.ownedCount.text);
        // Its opening search asks for the allies the gold held pays for, as its cost box shows: they are found.
        Assert.True(GameSession.RunUntil(() => dialog.searchTab.tableView.GetCellAtRow(1) != null, 20), session.Trace);
        Assert.Equal("5,000", dialog.maxCostInput.text);
        dialog.OnSearchToggleClicked();
        dialog.OnUsernameInputEndEdit("a");
        Assert.True(GameSession.RunUntil(() => dialog.searchTab.tableView.GetCellAtRow(1) != null, 20), session.Trace);
        string names = string.Concat(Enumerable.Range(0, 2).Select(row => ((AllyDialogAllyItemController)dialog.searchTab.tableView.GetCellAtRow(row)).username.text));
        Assert.Contains("Rival", names);
        Assert.Contains("Raider", names);
        // Each row shows the biome bonuses its player's own attributes give a hirer.
        var rows = Enumerable.Range(0, 2).Select(row => (AllyDialogAllyItemController)dialog.searchTab.tableView.GetCellAtRow(row)).ToList();
        AllyDialogAllyItemController rivalRow = rows.Single(c => c.username.text.Contains("Rival"));
        Assert.Equal(new[] { "+5%", "+10%", "+5%" }, new[] { rivalRow.bonusOne, rivalRow.bonusTwo, rivalRow.bonusThree }.Select(b => b.statText));
        Assert.Equal("+5%", rows.Single(c => c.username.text.Contains("Raider")).bonusTwo.statText);
        for (int row = 0; row < 2; row++)
        {
            ((AllyDialogAllyItemController)dialog.searchTab.tableView.GetCellAtRow(row)).OnHireButtonClicked();
            Assert.True(GameSession.RunUntil(() => AllyStore.Instance.Stats.count == row + 1, 20), session.Trace);
        }
        Assert.All(new[] { rival, scout }, a => Assert.Equal(Me(session).UserId, a.City["ally"].Value<int>("owner_id")));
        Assert.True(session.Errors.Length == 0, session.Trace);
        // With the slots full, the third player's hire is refused in an alert and the count stays.
        ((AllyDialogAllyItemController)dialog.searchTab.tableView.GetCellAtRow(2)).OnHireButtonClicked();
        Assert.Equal("You have no free ally slot.", Shown<AlertModalController>().message.text);
        Assert.Equal(2, AllyStore.Instance.Stats.count);
        Assert.True(GameSession.RunUntil(() => gold() == start - 2000, 20));
        Assert.Contains(rival.Notices, n => n.Value<int>("type") == (int)NoticeType.ALLY_HIRE);
        // The own tab's header sums what the two give: biome 4's bonus and the resource bonus under the town hall's cap.
        Tap(dialog.ownTab.tab);
        AllyDialogStatsItemController header = null;
        Assert.True(GameSession.RunUntil(() => (header = dialog.ownTab.tableView.GetCellAtRow(0) as AllyDialogStatsItemController) != null, 20), session.Trace);
        Assert.Equal("+15%", header.biome2Bonus.statText);
        Assert.Equal("+10%/+20%", header.resourceBonus.statText);

        // Dropped after the refund is shown (half of what was paid back).
        long refund = 0;
        AllyManager.GetDropAllyRefund(scout.UserId, packet => refund = packet.amount);
        Assert.True(GameSession.RunUntil(() => refund != 0, 20));
        AllyManager.DropAlly(scout.UserId, update => AllyStore.Instance.UpdateAlly(update.updatedAlly));
        Assert.True(GameSession.RunUntil(() => AllyStore.Instance.Stats.count == 1 && gold() == start - 2000 + refund, 20));
        Assert.Equal(500, refund);

        // Another player hires the rival away at the risen price: we are paid and told by an ALLY_SOLD notice.
        Account buyer = session.Server.State.CreateAccount("Buyer");
        Assert.Equal("price_changed", Call(session, buyer, "game/ally/buy_ally/", ("ally_user_id", rival.UserId), ("expected_cost", 1000)).Body.Value<string>("code"));
        As(session, buyer, "game/ally/buy_ally/", ("ally_user_id", rival.UserId), ("expected_cost", 1500));
        Assert.True(GameSession.RunUntil(() => NoticeStore.Instance.notices.Values.Any(n => n.type == NoticeType.ALLY_SOLD), 20));
        // Its toast names the ally hired away.
        KrakenToastOverlayController toast = KrakenScreenController.Instance.toastOverlay;
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Ally Sold", 30), toast.toastTitle.text);
        Assert.Equal("Rival was hired away from you, earning you 500 gold.", toast.toastSubtitle.text);
        Assert.Equal(0, AllyStore.Instance.Stats.count);
        Assert.True(GameSession.RunUntil(() => gold() == start - 2000 + refund + 1500, 20), "the hired-away ally's gold is not shown");

        // Hired ourselves: the profit is kept apart until collected from the ally dialog's notice footer.
        As(session, rival, "game/ally/buy_ally/", ("ally_user_id", Me(session).UserId), ("expected_cost", 1000));
        Assert.True(GameSession.RunUntil(() => AllyStore.Instance.unlootableResources.GetValueOrDefault(ResourceType.GOLD) > 0, 20));
        long profit = AllyStore.Instance.unlootableResources.GetValueOrDefault(ResourceType.GOLD);
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Ally Hire", 30), toast.toastTitle.text);
        Assert.Equal("Rival hired you as an ally, earning you " + profit + " gold.", toast.toastSubtitle.text);
        float before = gold();
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnAlliesButtonClick();
        dialog = null;
        Assert.True(GameSession.RunUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<AllyDialogController>()) != null && dialog.noticeFooter.container.activeSelf, 10));
        // Its notices name the players: the rival who hired us, and the rival hired away from us by the buyer.
        var notices = Enumerable.Range(1, 2).Select(r => (AllyDialogNoticeItemController)dialog.noticeTab.tableView.GetCellAtRow(r)).ToList();
        Assert.All(notices, n => Assert.Contains("Rival", n.username.text));
        Assert.Contains(notices, n => n.message.text.Contains("Buyer"));
        dialog.OnCollectClicked();
        Assert.True(GameSession.RunUntil(() => gold() == before + profit && AllyStore.Instance.unlootableResources.GetValueOrDefault(ResourceType.GOLD) == 0, 20));
    }

    [Fact]
    public void AMonsterSlainDropsAChestForTheClanWhoseKeysGiveItNewChests()
    {
        using var session = new GameSession();
        session.BootToCity();
        var (owner, groupId) = RivalClan(session, true);
        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20), string.Join("\n", session.ServerLog));
        GroupService.RefreshUserGroupStatus();
        Assert.True(GameSession.RunUntil(() => ClanRewardStore.Instance.rewardStats.val != null, 20), string.Join("\n", session.ServerLog));

        // The monster drops its chest (the tech tree's clan_chest_world_pve_drops) for the slayer and each clan mate; the clan chat shows it.
        SlayAMonster(session);
        Assert.True(GameSession.RunUntil(() => ClanRewardStore.Instance.chests.Count == 1 && ChatStore.Instance.groupChats.Values.Any(m => m.IsClanChest), 20), string.Join("\n", session.ServerLog));
        UserClanChest chest = ClanRewardStore.Instance.chests.Values.Single();
        Assert.Equal(chest.instanceId, ChatStore.Instance.groupChats.Values.Single(m => m.IsClanChest).userClanChestId);
        Assert.True(chest.ClanChest.DropsFromWorldPve);
        Assert.Equal(UserStore.Instance.gameUser.username, chest.thanksUsername);
        Assert.Single((JObject)owner.City["user_clan_chests"]);
        float gold = ResourceStore.Instance.serverResources[(int)ResourceType.GOLD].amount;

        // Opened from its line on the chat's clan page: its gold is ours, its experience and keys the clan's, and a full set of keys
        // gives every member a clan chest. The line shows the chest's rewards as it opens.
        KrakenScreenController.Instance.chatBar.DisplayChatMenu();
        ChatMenuController chat = KrakenScreenController.Instance.chatMenu;
        chat.OnPageRightClicked();
        ClanChestViewController line = null;
        Assert.True(GameSession.RunUntil(() => (line = chat.groupTableView.GetComponentInChildren<ClanChestViewController>()) != null, 5), session.Trace);
        line.CollectClanChest();
        Assert.True(GameSession.RunUntil(() => ClanRewardStore.Instance.chests[chest.instanceId].collected && ClanRewardStore.Instance.chests.Count == 2, 20), string.Join("\n", session.ServerLog));
        Assert.True(GameSession.RunUntil(() => chat.groupTableView.GetComponentInChildren<ClanChestViewController>()?.chestRewardContent
            .GetComponentsInChildren<RewardItemController>().Length == chest.rewards.Count, 15), session.Trace);
        chat.HideChatMenu();
        Assert.True(GameSession.RunUntil(() => !chat.gameObject.activeInHierarchy, 5));
        Assert.Equal(gold + 200, ResourceStore.Instance.serverResources[(int)ResourceType.GOLD].amount);
        Assert.Equal(0, ClanRewardStore.Instance.rewardStats.val.keys);
        Assert.Equal(100, ClanRewardStore.Instance.rewardStats.val.experience);
        Assert.Equal(2, ((JObject)owner.City["user_clan_chests"]).Count);

        // The keys' chest, collected from its row (the first) in the clan hub's chest tab (the action menu's chest button), shows
        // its rewards in the row shown again.
        UserClanChest keys = ClanRewardStore.Instance.chests.Values.Single(c => !c.collected);
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnChestsButtonClick();
        ClanChestViewController row = null;
        Assert.True(GameSession.RunUntil(() => (row = UnityEngine.Object.FindObjectOfType<ClanHubDialogController>()?.viewMount
            .GetComponentInChildren<ClanChestDialogController>()?.tableView.GetComponentInChildren<ClanChestViewController>()) != null, 5), session.Trace);
        Tacticsoft.TableView table = row.GetComponentInParent<Tacticsoft.TableView>();
        Assert.Equal(table.visibleRowRange.count, table.GetComponentsInChildren<Tacticsoft.TableViewCell>().Length);
        row.CollectClanChest();
        Assert.True(GameSession.RunUntil(() => ClanRewardStore.Instance.chests[keys.instanceId].collected
            && row.chestRewardContent.GetComponentsInChildren<RewardItemController>().Length == keys.rewards.Count, 20), session.Trace);
        // Opened, its button clears it: the chest leaves the hub's rows.
        Assert.Equal("Clear", row.chestButtonText.text);
        row.CollectClanChest();
        Assert.True(GameSession.RunUntil(() => !ClanRewardStore.Instance.chests[keys.instanceId].active && table.GetComponentsInChildren<ClanChestViewController>().Length == 1, 20), session.Trace);
        // The hub's info tab, tapped, shows the clan's info in place of the chests.
        ClanHubDialogController hub = UnityEngine.Object.FindObjectOfType<ClanHubDialogController>();
        hub.infoTab.isOn = true;
        Assert.True(hub.viewMount.GetComponentInChildren<ClanHubInfoDialogController>(true).gameObject.activeSelf);
        Assert.False(row.gameObject.activeInHierarchy);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TopicAndWallFollowTheRolesPermissionsAndBlockedPlayersAreHidden()
    {
        using var session = new GameSession();
        session.BootToCity();
        var (owner, groupId) = RivalClan(session, true);
        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20), string.Join("\n", session.ServerLog));
        Assert.True(GameSession.RunUntil(() => session.ServerLog.Any(l => l.Contains("SUBSCRIBE /game/subscribe/group_chat/ group_id=" + groupId)), 20));

        // The chat's clan page shows the lowest rank no topic, and a tap on it opens nothing.
        KrakenScreenController.Instance.chatBar.DisplayChatMenu();
        ChatMenuController chat = KrakenScreenController.Instance.chatMenu;
        chat.OnPageRightClicked();
        Assert.False(chat.groupTopicTicker.gameObject.activeSelf);
        chat.OnGroupTopicClicked();
        Assert.False(GameSession.RunUntil(() => UnityEngine.Object.FindObjectOfType<ChatTopicModalController>() != null, 1));

        // Nor may the lowest rank take down another's wall comment; the owner may, and it shows as removed.
        int commentId = As(session, owner, "game/group_wall/post_comment/", ("group_id", groupId), ("comment", "welcome all"))["group_comment"].Value<int>("id");
        Assert.True(GameSession.RunUntil(() => ChatStore.Instance.groupComments.ContainsKey(commentId), 20));
        string code = null;
        GroupWallManager.DeleteGroupComment(groupId, commentId, null, (data, message) => code = data.Value<string>("code"));
        Assert.True(GameSession.RunUntil(() => code != null, 20));
        Assert.Equal("permission_denied", code);
        As(session, owner, "game/group_wall/delete_comment/", ("group_id", groupId), ("comment_id", commentId));
        Assert.True(GameSession.RunUntil(() => ChatStore.Instance.groupComments[commentId].IsRemoved, 20));

        // Made a vice president by the owner, we tap the topic: the topic modal counts the characters left as we type, and the
        // topic saved reaches the clan and shows on the page.
        As(session, owner, "game/group/set_member_role/", ("group_id", groupId), ("member_id", Me(session).UserId), ("role", (int)Role.VP_OF_CONQUEST));
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isAdminInGroup, 20), session.Trace);
        chat.OnGroupTopicClicked();
        ChatTopicModalController topic = Shown<ChatTopicModalController>();
        topic.topicInput.text = "hold the line";
        topic.OnTopicInputChanged();
        Assert.Equal("Characters Left: 87", topic.limitText.text);
        topic.OnSaveButtonClicked();
        Assert.True(GameSession.RunUntil(() => ChatStore.Instance.groupTopic.val?.topic == "hold the line", 20), session.Trace);
        Assert.Equal("hold the line", session.Server.State.Shared["groups"][groupId.ToString()]["topic"].Value<string>("topic"));
        Assert.True(GameSession.RunUntil(() => chat.groupTopicTicker.gameObject.activeSelf, 5));
        Assert.Contains("hold the line", chat.groupTopicLayout.statText);

        // A blocked player's global messages stay out of our chat.
        MessageManager.SetBlockedUser(owner.UserId, true, null);
        Assert.True(GameSession.RunUntil(() => MailStore.Instance.blockedUserIdList.Contains(owner.UserId), 20));
        As(session, owner, "game/message/send_global_message/", ("message", "buy my wares"));
        Account other = session.Server.State.CreateAccount("Other");
        As(session, other, "game/message/send_global_message/", ("message", "hello all"));
        Assert.True(GameSession.RunUntil(() => ChatStore.Instance.globalMessages.Values.Any(m => m.message == "hello all"), 20));
        Assert.DoesNotContain(ChatStore.Instance.globalMessages.Values, m => m.message == "buy my wares");
        Assert.Empty(session.LoggedExceptions);
    }
}
