/*
 * Shows a clan's profile: icon, name, member count, privacy, description, power and leaderboard
 * rank, chest level and leader, plus the navigation and join buttons that fit the viewer. It runs
 * in two modes. SetupWithUserGroup follows the user's own clan through GroupStore observations
 * while enabled, and SetupWithOtherGroup shows a given group once. SetupGroupInfo fills the
 * synchronous parts at once and starts three server requests whose callbacks fill in power and
 * rank, chest level and leader later. Button handlers act on the group last passed to
 * SetupGroupInfo.
 */
using System.Collections.Generic;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClanHubInfoDialogController : MonoBehaviour
{
    [Header("Clan Info")]
    public GameObject clanInfoView;
    public Image clanIcon;
    public TextMeshProUGUI clanName;
    public TextMeshProUGUI memberCount;
    public TextMeshProUGUI power;
    public TextMeshProUGUI leaderboardRank;
    public TextMeshProUGUI clanLeader;
    public TextMeshProUGUI clanChestLevel;
    public TextMeshProUGUI clanPrivacy;
    public TextMeshProUGUI clanDescription;
    public GameObject clanDescriptionContainer;
    public GameObject diplomacyBoardBadgeContainer;

    [Header("Button")]
    public GameObject joinButton;
    public GameObject applyButton;
    public GameObject requestedButton;
    public GameObject messageLeaderButton;
    public GameObject timerHelpButton;
    public GameObject diplomacyBoardButton;
    public GameObject settingButton;
    public GameObject requestsButton;

    /// <summary>
    /// Texts for the confirmation shown when the user already has a pending request to a different
    /// clan.
    /// </summary>
    public string joinConfirmationTitle;
    public string joinConfirmationDescription;
    public string clanIsPublicText;
    public string clanIsPrivateText;

    private Group group;
    /// <summary>
    /// Replaced wholesale by each members response; it starts empty, so the leader lookup returns
    /// an empty string until members arrive.
    /// </summary>
    private List<GroupMember> members = new List<GroupMember>();
    private bool isUserGroup;
    private LeaderboardGroup groupPowerLeaderboardInfo;
    /// <summary>
    /// Reused buffer for the group power leaderboard, cleared on each response.
    /// </summary>
    private readonly List<LeaderboardGroup> groups = new List<LeaderboardGroup>();
    private ClanChestRewardStats rewardStats;

    /// <summary>
    /// When the component is already enabled, Unity will not call OnEnable again, so it is called
    /// by hand to start observing now; when disabled, the next enable does it.
    /// </summary>
    public void SetupWithUserGroup()
    {
        isUserGroup = true;
        if (enabled)
        {
            OnEnable();
        }
    }

    /// <summary>
    /// The group is drawn immediately; the OnEnable call then adds nothing because isUserGroup is
    /// false.
    /// </summary>
    public void SetupWithOtherGroup(Group group)
    {
        isUserGroup = false;
        SetupGroupInfo(group);
        if (enabled)
        {
            OnEnable();
        }
    }

    private void OnEnable()
    {
        if (isUserGroup)
        {
            var groupStore = Singleton<GroupStore>.Instance;
            groupStore.group.Observe(OnGroupUpdate);
            groupStore.groupInfo.Observe(OnGroupInfoUpdate);
            OnGroupInfoUpdate();
        }
    }

    private void OnDisable()
    {
        // Drops pending icon lookups owned by this object and removes both observations in either
        // mode, including the other-group mode, which never added them.
        AssetStore.Instance.ClearQueriedAssets(this);
        var groupStore = Singleton<GroupStore>.Instance;
        groupStore.groupInfo.RemoveObservation(OnGroupInfoUpdate);
        groupStore.group.RemoveObservation(OnGroupUpdate);
    }

    private void OnGroupInfoUpdate()
    {
        var groupStore = Singleton<GroupStore>.Instance;
        // If the user is in a clan but no group has been drawn yet, the user's group status is
        // refreshed instead of drawing now; drawing is then left to OnGroupUpdate, which OnEnable
        // registered on the group value.
        if (groupStore.isInGroup && group == null)
        {
            GroupService.RefreshUserGroupStatus();
        }
        else
        {
            OnGroupUpdate();
        }
    }

    private void OnGroupUpdate()
    {
        var groupStore = Singleton<GroupStore>.Instance;
        if (groupStore.isInGroup)
        {
            SetupGroupInfo(groupStore.group.val);
        }
        else
        {
            // Outside a clan, a null group hides the info view.
            SetupGroupInfo(null);
        }
    }

    /*
     * Setup group information
     */
    private void SetupGroupInfo(Group group)
    {
        this.group = group;
        if (group != null)
        {
            if (clanInfoView != null)
            {
                clanInfoView.SetActive(true);
            }

            SetupHeader(group);
            SetupNavigation(group);
            SetupActions(group);

            // description
            if (clanDescriptionContainer != null)
            {
                // A null or empty description hides the whole container rather than leaving a
                // blank box.
                if (!string.IsNullOrEmpty(group.description))
                {
                    clanDescription.text = group.description;
                    clanDescriptionContainer.SetActive(true);
                }
                else
                {
                    clanDescriptionContainer.SetActive(false);
                }
            }

            // async group power & rank
            power.text = string.Empty;
            leaderboardRank.text = string.Empty;
            LeaderboardManager.GetGroupPowerLeaderboard(OnSuccessGroupPower, KrakenUtility.GetDefaultFailureCallback(gameObject), true);

            // async chest
            ClanRewardManager.GetClanChestRewardStatsForGroup(group.id, OnSuccessChestStats, KrakenUtility.GetDefaultFailureCallback(gameObject), true);

            // async members
            GroupManager.GetMembers(group.id, OnSuccessGetGroup, KrakenUtility.GetDefaultFailureCallback(gameObject), true);
        }
        else
        {
            if (clanInfoView != null)
            {
                clanInfoView.SetActive(false);
            }
        }
    }

    /*
     * Button actions
     */
    public void ShowClanSettings()
    {
        if (group != null)
        {
            KrakenScreenController.Instance.ShowDialog<ClanSettingDialogController>(group);
        }
    }

    public void ShowDiplomacyBoard()
    {
        if (group != null)
        {
            ChatService.DiplomacyBoardLink(group.id);
        }
    }

    public void ShowRequests()
    {
        KrakenScreenController.Instance.ShowDialog<ClanJoinRequestDialog>();
    }

    public void ShowMemberList()
    {
        if (group != null)
        {
            KrakenScreenController.Instance.ShowDialog<ClanMemberListDialogController>(group);
        }
    }

    public void ShowTimerHelps()
    {
        KrakenScreenController.Instance.ShowDialog<ClanHelpRequestDialogController>();
    }

    public void ShowInbox()
    {
        KrakenScreenController.Instance.ShowModal<InboxComposeModalController>(GetLeaderUsername());
    }

    public void RequestJoinGroup()
    {
        System.Action ok = () =>
        {
            ActivityIndicatorController.StartActivityIndicator(gameObject);
            GroupManager.RequestJoin(group.id, data => RequestJoinSuccess(data, group), KrakenUtility.GetDefaultFailureCallback(gameObject), true);
        };

        // Confirmation is needed only when the user's pending request points at another clan; with
        // no pending request, or one to this same clan, the join request is sent straight away.
        if (Singleton<GroupStore>.Instance.requestedGroupId.HasValue && Singleton<GroupStore>.Instance.requestedGroupId != group.id)
        {
            KrakenScreenController.Instance.ShowConfirmationModal(joinConfirmationTitle, joinConfirmationDescription, null, ok, null);
        }
        else
        {
            ok();
        }
    }

    private void OnSuccessGroupPower(LeaderboardPacket leaderboardPacket)
    {
        groups.Clear();
        groups.AddRange(leaderboardPacket.groupPowerLeaderboardLeaders);
        // Scans the whole leader list; if the clan is not among the leaders, power and rank stay
        // blank, and if its id appeared twice the last match would win.
        for (var i = 0; i < groups.Count; i++)
        {
            if (groups[i].groupId == group.id)
            {
                power.text = KrakenUtility.FormatDecimal(groups[i].score, KrakenUtility.NameOfNumber.NONE);
                leaderboardRank.text = groups[i].rank.ToString();
            }
        }
    }

    private void OnSuccessChestStats(ClanChestRewardStats stats)
    {
        clanChestLevel.text = string.Format(new LocalizedString("LV {0}"), stats.level);
        clanChestLevel.color = AssetContainerController.Instance.colorAsset.textClan;
    }

    private void OnSuccessGetGroup(GroupMembersPacket packet)
    {
        members = packet.groupMembers;
        clanLeader.text = GetLeaderUsername();
    }

    private string GetLeaderUsername()
    {
        // Returns the first member with the owner role, or an empty string when there is none or
        // members have not loaded.
        for (var i = 0; i < members.Count; i++)
        {
            if (members[i].role == Role.OWNER)
            {
                return members[i].username;
            }
        }
        return string.Empty;
    }

    private void SetupHeader(Group group)
    {
        var color = AssetContainerController.Instance.colorAsset;
        // Clans without an avatar id get the default group sprite.
        if (group.groupAvatarId.HasValue)
        {
            AssetStore.Instance.GetGroupSpriteAsync(this, group.groupAvatarId.Value, delegate (Sprite sprite)
            {
                clanIcon.sprite = sprite;
            });
        }
        else
        {
            AssetStore.Instance.GetDefaultGroupSprite(this, delegate (Sprite sprite)
            {
                clanIcon.sprite = sprite;
            });
        }

        clanName.text = KrakenUtility.FormatUsernameWithColor(group.name, group.id, group.tag, Color.white, color.textClan, color.textOther);
        // With a limit the count reads like 12/30; without one only the member count is shown.
        if (group.memberLimit.HasValue)
        {
            memberCount.text = string.Format(new LocalizedString("{0}/{1}"), group.memberCount, group.memberLimit);
        }
        else
        {
            memberCount.text = string.Format("{0}", group.memberCount);
        }

        // autoAcceptJoin decides public versus private, which sets both the text and its color.
        var isPublicClan = group.autoAcceptJoin;
        if (isPublicClan)
        {
            clanPrivacy.text = clanIsPublicText;
            clanPrivacy.color = color.textPublicClan;
        }
        else
        {
            clanPrivacy.text = clanIsPrivateText;
            clanPrivacy.color = color.textOther;
        }
    }

    private void SetupNavigation(Group group)
    {
        bool isInCurrentGroup;
        {
            var groupStore = Singleton<GroupStore>.Instance;
            // Only the user's own clan gets the timer help, settings and diplomacy badge views,
            // and only other clans get the message-leader button. Requests also needs admin
            // rights, and timer help also needs TimerService.CanSendHelp.
            isInCurrentGroup = groupStore.groupId == group.id;
        }
        if (messageLeaderButton != null)
        {
            messageLeaderButton.SetActive(!isInCurrentGroup);
        }
        if (timerHelpButton != null)
        {
            timerHelpButton.SetActive(isInCurrentGroup && TimerService.CanSendHelp());
        }
        if (requestsButton != null)
        {
            requestsButton.SetActive(isInCurrentGroup && Singleton<GroupStore>.Instance.isAdminInGroup);
        }
        if (settingButton != null)
        {
            settingButton.SetActive(isInCurrentGroup);
        }
        if (diplomacyBoardButton != null)
        {
            // The diplomacy board button is shown for every clan.
            diplomacyBoardButton.SetActive(true);
        }
        if (diplomacyBoardBadgeContainer != null)
        {
            diplomacyBoardBadgeContainer.SetActive(isInCurrentGroup);
        }
    }

    private void SetupActions(Group group)
    {
        // Members of any clan see none of the three join buttons. Otherwise, a clan the user has
        // not requested shows Join when it allows joining and auto-accepts, or Apply when it
        // allows joining but needs approval. A clan the user has already requested shows only
        // Requested.
        if (Singleton<GroupStore>.Instance.isInGroup)
        {
            if (joinButton != null)
            {
                joinButton.SetActive(false);
            }
            if (applyButton != null)
            {
                applyButton.SetActive(false);
            }
            if (requestedButton != null)
            {
                requestedButton.SetActive(false);
            }
        }
        else if (Singleton<GroupStore>.Instance.requestedGroupId != group.id)
        {
            var canEnterClan = group.allowJoin;
            var isPublicClan = group.autoAcceptJoin;
            if (joinButton != null)
            {
                joinButton.SetActive(canEnterClan && isPublicClan);
            }
            if (applyButton != null)
            {
                applyButton.SetActive(canEnterClan && !isPublicClan);
            }
            if (requestedButton != null)
            {
                requestedButton.SetActive(false);
            }
        }
        else
        {
            if (joinButton != null)
            {
                joinButton.SetActive(false);
            }
            if (applyButton != null)
            {
                applyButton.SetActive(false);
            }
            if (requestedButton != null)
            {
                requestedButton.SetActive(true);
            }
        }
    }

    private void RequestJoinSuccess(GroupInfoPacket data, Group group)
    {
        ActivityIndicatorController.StopActivityIndicator(gameObject);
        AudioController.Instance.PlayInterfaceGroupJoinFinished();

        SetupActions(group);
        // For an auto-accept clan, all dialogs are closed and the clan hub is reopened; for other
        // clans only the buttons refreshed above change.
        if (group.autoAcceptJoin)
        {
            KrakenScreenController.Instance.HideDialogs();
            KrakenScreenController.Instance.ShowDialog<ClanHubDialogController>();
        }
    }
}
