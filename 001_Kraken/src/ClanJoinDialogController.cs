using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Tacticsoft;
using TMPro;
using UnityEngine;

/// <summary>
/// Dialog for a player without a clan to find one: it lists the server's recommended clans, or the
/// clans whose name matches the search field, one ClanSummaryViewController row each. A row opens
/// the clan's info or asks to join it; a public clan takes the player in at once and the clan hub
/// opens.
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

    [Header("Join Confirmation")]
    public LocalizedString joinConfirmationTitle = "Join Clan?";
    public LocalizedString joinConfirmationDescription = "Joining this clan cancels your request to join another clan.";

    private readonly List<Group> groups = new List<Group>();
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
        Singleton<GroupStore>.Instance.groupInfo.Observe(OnGroupStatusUpdate);
        if (searchInput != null)
        {
            searchInput.text = string.Empty;
        }
        LoadRecommendedGroups();
    }

    public override void OnHide()
    {
        Singleton<GroupStore>.Instance.groupInfo.RemoveObservation(OnGroupStatusUpdate);
        base.OnHide();
    }

    private void LoadRecommendedGroups()
    {
        ActivityIndicatorController.StartActivityIndicator(gameObject, true);
        GroupManager.GetRecommendedGroups(OnGroupsLoaded, KrakenUtility.GetDefaultFailureCallback(gameObject), true);
    }

    /// <summary>
    /// Searches clans by the name typed; an empty search shows the recommended clans again.
    /// </summary>
    public void Search()
    {
        string name = searchInput != null ? searchInput.text.Trim() : string.Empty;
        if (string.IsNullOrEmpty(name))
        {
            LoadRecommendedGroups();
            return;
        }
        ActivityIndicatorController.StartActivityIndicator(gameObject, true);
        GroupManager.SearchGroups(name, OnGroupsLoaded, KrakenUtility.GetDefaultFailureCallback(gameObject), true);
    }

    private void OnGroupsLoaded(GroupsPacket packet)
    {
        ActivityIndicatorController.StopActivityIndicator(gameObject);
        groups.Clear();
        if (packet != null && packet.groups != null)
        {
            groups.AddRange(packet.groups);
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
            GroupManager.RequestJoin(group.id, data => OnRequestJoinSuccess(group), KrakenUtility.GetDefaultFailureCallback(gameObject), true);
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

    private void OnRequestJoinSuccess(Group group)
    {
        ActivityIndicatorController.StopActivityIndicator(gameObject);
        AudioController.Instance.PlayInterfaceGroupJoinFinished();
        GroupService.RefreshUserGroupStatus();
        if (group.autoAcceptJoin)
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
