/*
 * Feeds a Tacticsoft table of pending clan join requests and handles the accept, reject and
 * profile actions from its rows. While observing, each change to GroupStore's join requests is
 * copied into a local list and the table is reloaded. Row 0 is a header with the request count and
 * each later row is one user. Accept and reject call the server for the user's current clan and
 * pass the results back to GroupStore.
 */
using System.Collections.Generic;
using JALMELIO.Observation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Tacticsoft;

internal class ClanJoinRequestTableViewSource : ITableViewDataSource, IClanJoinRequestUserViewDelegate
{
    private ClanJoinRequestDialog controller;
    private GameObject caller;
    private TableView tableView;
    private Transform mount;
    private ClanJoinRequestListHeaderViewController headerPrefab;
    private ClanJoinRequestListItemViewController itemPrefab;
    private float headerPrefabPreferredHeight;
    private float itemPrefabPreferredHeight;
    private List<User> joinRequests = new List<User>();

    public ClanJoinRequestTableViewSource(ClanJoinRequestDialog controller, TableView tableView, Transform mount, ClanJoinRequestListHeaderViewController headerPrefab, ClanJoinRequestListItemViewController itemPrefab)
    {
        this.controller = controller;
        caller = controller.gameObject;
        this.tableView = tableView;
        this.mount = mount;
        this.headerPrefab = headerPrefab;
        this.itemPrefab = itemPrefab;
        // Row heights are read once from the prefabs' LayoutElement preferred heights, so both
        // prefabs must carry that component.
        headerPrefabPreferredHeight = headerPrefab.GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight;
        itemPrefabPreferredHeight = itemPrefab.GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight;

        tableView.dataSource = this;
    }

    public void StartObservation()
    {
        Singleton<GroupStore>.Instance.joinRequests.Observe(OnJoinRequestUpdate);
        // Loads the current requests immediately rather than waiting for the first change.
        OnJoinRequestUpdate();
    }

    public void StopObservation()
    {
        Singleton<GroupStore>.Instance.joinRequests.RemoveObservation(OnJoinRequestUpdate);
    }

    private void OnJoinRequestUpdate()
    {
        joinRequests.Clear();
        // Copying into a list gives rows stable indexes; the order follows the store's Values.
        joinRequests.AddRange(Singleton<GroupStore>.Instance.joinRequests.Values);
        tableView.ReloadData();
    }

    void IClanJoinRequestUserViewDelegate.ViewUser(User user)
    {
        ProfileService.ProfileLink(user.userId);
    }

    void IClanJoinRequestUserViewDelegate.Reject(User user)
    {
        var caller = controller.gameObject;
        ActivityIndicatorController.StartActivityIndicator(caller);
        // groupId.Value assumes the user is in a clan. The indicator stops only in the success
        // callback; failures go to the default failure callback.
        GroupManager.RejectJoin(Singleton<GroupStore>.Instance.groupId.Value, user.userId, delegate(JObject data)
        {
            ActivityIndicatorController.StopActivityIndicator(caller);
            Singleton<GroupStore>.Instance.HandleRejectingMember(user);
        }, KrakenUtility.GetDefaultFailureCallback(caller), true);
    }

    void IClanJoinRequestUserViewDelegate.Accept(User user)
    {
        ActivityIndicatorController.StartActivityIndicator(caller);
        GroupManager.AcceptJoin(Singleton<GroupStore>.Instance.groupId.Value, user.userId, delegate(GroupMember member)
        {
            ActivityIndicatorController.StopActivityIndicator(caller);
            Singleton<GroupStore>.Instance.HandleUpdateMember(member);
        }, KrakenUtility.GetDefaultFailureCallback(caller), true);
    }

    int ITableViewDataSource.GetNumberOfRowsForTableView(TableView tableView)
    {
        if (joinRequests.Count == 0)
        {
            return 0;
        }
        // For example, three requests give four rows, a header plus three users; no requests give
        // no rows rather than a lone header.
        return joinRequests.Count + 1;
    }

    float ITableViewDataSource.GetHeightForRowInTableView(TableView tableView, int row)
    {
        if (row == 0)
        {
            return headerPrefabPreferredHeight;
        }

        return itemPrefabPreferredHeight;
    }

    TableViewCell ITableViewDataSource.GetCellForRowInTableView(TableView tableView, int row)
    {
        TableViewCell cell = null;
        if (row == 0)
        {
            ClanJoinRequestListHeaderViewController viewController;
            // Cells come from the table's pool by reuse identifier, so each one is fully set up
            // again here.
            cell = tableView.GetOrCreateCell(headerPrefab, mount, headerPrefab.reuseIdentifier, out viewController);
            viewController.SetupWithRequestCount(joinRequests.Count);
        }
        else
        {
            ClanJoinRequestListItemViewController viewController;
            cell = tableView.GetOrCreateCell(itemPrefab, mount, itemPrefab.reuseIdentifier, out viewController);
            // Row 1 maps to joinRequests[0], since row 0 is the header.
            var index = row - 1;
            viewController.SetupWithUser(this, joinRequests[index]);
        }
        return cell;
    }
}
