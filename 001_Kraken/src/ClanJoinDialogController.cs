using System.Collections.Generic;
using Tacticsoft;
using TMPro;
using UnityEngine;

/// <summary>
/// Dialog for a player without a clan to find one or found one. It lists the clans the server
/// recommends (GroupStore.recommendedGroups, refreshed with the player's clan status), or the clans
/// whose name matches the search field, one ClanSummaryViewController row each. A row opens the
/// clan's info or asks to join it; a public clan takes the player in at once and the clan hub
/// opens. The create form founds a clan for its price in resources or in jewels.
/// </summary>
public class ClanJoinDialogController : KrakenDialogController, ITableViewDataSource, IClanSummaryViewDelegate
{
    [Header("Clan List")]
    public TableView tableView;
    public Transform viewMount;
    public ClanSummaryViewController itemPrefab;
    public TMP_InputField searchInput;
    [Tooltip("Shown when no clan matches.")]
    public GameObject emptyView;

    [Header("Create Clan")]
    public TMP_InputField nameInput;
    public TMP_InputField tagInput;
    public TMP_InputField descriptionInput;
    [Tooltip("On: anyone may join at once. Off: join requests wait for an admin.")]
    public ToggleController publicToggle;
    public TMP_Text jewelCostText;

    [Header("Join Confirmation")]
    public LocalizedString joinConfirmationTitle = "Join Clan?";
    public LocalizedString joinConfirmationDescription = "Joining this clan cancels your request to join another clan.";

    private readonly List<Group> groups = new List<Group>();
    private bool showingSearch;
    private float itemPrefabPreferredHeight;

    protected override void Awake()
    {
        base.Awake();
        tableView.dataSource = this;
        // Row height comes from the prefab's LayoutElement.
        itemPrefabPreferredHeight = itemPrefab.GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight;
    }

    public override void OnShow()
    {
        base.OnShow();
        GroupStore groupStore = Singleton<GroupStore>.Instance;
        groupStore.groupInfo.Observe(OnGroupStatusUpdate);
        groupStore.recommendedGroups.Observe(OnRecommendedGroupsUpdate);

        if (searchInput != null)
        {
            searchInput.text = string.Empty;
        }
        if (jewelCostText != null)
        {
            jewelCostText.text = KrakenUtility.FormatDecimal(Singleton<ConfigStore>.Instance.createGroupPoint, true, true);
        }
        showingSearch = false;
        OnRecommendedGroupsUpdate();
        // The recommendations come with the player's clan status.
        GroupService.RefreshUserGroupStatus();
    }

    public override void OnHide()
    {
        GroupStore groupStore = Singleton<GroupStore>.Instance;
        groupStore.groupInfo.RemoveObservation(OnGroupStatusUpdate);
        groupStore.recommendedGroups.RemoveObservation(OnRecommendedGroupsUpdate);
        base.OnHide();
    }

    private void OnRecommendedGroupsUpdate()
    {
        if (!showingSearch)
        {
            ShowGroups(Singleton<GroupStore>.Instance.recommendedGroups);
        }
    }

    /// <summary>
    /// Searches clans by the name typed; an empty search shows the recommended clans again.
    /// </summary>
    public void Search()
    {
        string name = searchInput != null ? searchInput.text.Trim() : string.Empty;
        if (string.IsNullOrEmpty(name))
        {
            showingSearch = false;
            OnRecommendedGroupsUpdate();
            return;
        }
        showingSearch = true;
        ActivityIndicatorController.StartActivityIndicator(gameObject, true);
        GroupManager.SearchGroups(name, (GroupsPacket packet) =>
        {
            ActivityIndicatorController.StopActivityIndicator(gameObject);
            ShowGroups(packet != null ? packet.groups : null);
        }, KrakenUtility.GetDefaultFailureCallback(gameObject), true);
    }

    private void ShowGroups(IEnumerable<Group> shown)
    {
        groups.Clear();
        if (shown != null)
        {
            groups.AddRange(shown);
        }
        if (emptyView != null)
        {
            emptyView.SetActive(groups.Count == 0);
        }
        tableView.ReloadData();
    }

    /// <summary>
    /// Joining or requesting changes which action each row offers.
    /// </summary>
    private void OnGroupStatusUpdate()
    {
        tableView.ReloadData();
    }

    #region IClanSummaryViewDelegate
    public void ViewGroup(Group group)
    {
        KrakenScreenController.Instance.ShowDialog<ClanInfoDialogController>(group);
    }

    /// <summary>
    /// A pending request to another clan is replaced only after the player confirms.
    /// </summary>
    public void RequestJoinGroup(Group group)
    {
        System.Action join = () =>
        {
            ActivityIndicatorController.StartActivityIndicator(gameObject, true);
            GroupManager.RequestJoin(group.id, data => OnJoined(group.autoAcceptJoin), KrakenUtility.GetDefaultFailureCallback(gameObject), true);
        };

        int? requestedGroupId = Singleton<GroupStore>.Instance.requestedGroupId;
        if (requestedGroupId.HasValue && requestedGroupId.Value != group.id)
        {
            KrakenScreenController.Instance.ShowConfirmationModal(joinConfirmationTitle, joinConfirmationDescription, null, join, null);
        }
        else
        {
            join();
        }
    }
    #endregion

    #region Create Clan
    public void OnCreateWithResourcesClicked()
    {
        CreateGroup(false);
    }

    public void OnCreateWithJewelsClicked()
    {
        CreateGroup(true);
    }

    /// <summary>
    /// A clan needs a name and a tag; the server checks both and the price.
    /// </summary>
    private void CreateGroup(bool usePoints)
    {
        string name = nameInput.text.Trim();
        string tag = tagInput.text.Trim();
        string description = descriptionInput != null ? descriptionInput.text.Trim() : string.Empty;
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(tag))
        {
            KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Name Your Clan"),
                new LocalizedString("A clan needs a name and a tag."), null, null);
            return;
        }

        bool isPublic = publicToggle == null || publicToggle.isOn;
        ActivityIndicatorController.StartActivityIndicator(gameObject, true);
        GroupManager.CreateGroup(name, tag, description, isPublic, true, usePoints,
            data => OnJoined(true), KrakenUtility.GetDefaultFailureCallback(gameObject), true);
    }
    #endregion

    /// <summary>
    /// In a clan (founded, or joined at once) the player goes to the clan hub; a request that waits
    /// for an admin shows as requested in the list.
    /// </summary>
    private void OnJoined(bool member)
    {
        ActivityIndicatorController.StopActivityIndicator(gameObject);
        AudioController.Instance.PlayInterfaceGroupJoinFinished();
        GroupService.RefreshUserGroupStatus();
        if (member)
        {
            KrakenScreenController.Instance.HideDialogs();
            KrakenScreenController.Instance.ShowDialog<ClanHubDialogController>();
        }
        else
        {
            tableView.ReloadData();
        }
    }

    #region ITableViewDataSource
    int ITableViewDataSource.GetNumberOfRowsForTableView(TableView tableView)
    {
        return groups.Count;
    }

    float ITableViewDataSource.GetHeightForRowInTableView(TableView tableView, int row)
    {
        return itemPrefabPreferredHeight;
    }

    TableViewCell ITableViewDataSource.GetCellForRowInTableView(TableView tableView, int row)
    {
        ClanSummaryViewController viewController;
        TableViewCell cell = tableView.GetOrCreateCell(itemPrefab, viewMount, itemPrefab.reuseIdentifier, out viewController);
        viewController.Setup(this, groups[row]);
        return cell;
    }
    #endregion
}
