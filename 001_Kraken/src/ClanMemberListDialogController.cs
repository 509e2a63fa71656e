/*
 * Lists a group's members in one table grouped under rank headers. Setup receives the group, and
 * OnShow fetches its members. ReloadData then sorts them and builds three maps from table row to
 * content: header rows to a role key, placeholder rows for ranks with no members, and member rows
 * to an index in the sorted list. The table data source methods read only those maps. A row in
 * neither the header map nor the empty map is treated as a member row.
 */
using JALMELIO;
using JALMELIO.Utility;
using System.Collections.Generic;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class ClanMemberListDialogController : KrakenDialogController, ITableViewDataSource, IClanMemberViewDelegate {
    [Header("View Mount and Prefabs")]
    public Transform viewMount;
    public ClanMemberViewController memberPrefab;
    public ClanMemberRankHeaderController headerPrefab;
    public TableViewCell noRankPrefab;

    [Header("Clan Member List")]
    public GameObject memberListView;
    public TableView memberTableView;

    /// <summary>
    /// Row heights are cached in Awake from each prefab's LayoutElement, so a height query does not
    /// touch components.
    /// </summary>
    float memberPrefabPreferredHeight;
    float headerPrefabPreferredHeight;
    float noRankPrefabPreferredHeight;

    private ClanMemberViewController memberListController;

    private Group group;
    private List<GroupMember> members = new List<GroupMember>();
    private Queue<Role> rolesQueue;

    /// <summary>
    /// Each map uses the table row as its key. The header and empty maps hold a role key, and the
    /// member map holds an index into members.
    /// </summary>
    private Dictionary<int, int> headerRowIndexMap = new Dictionary<int, int>();
    private Dictionary<int, int> emptyRowIndexMap = new Dictionary<int, int>();
    private Dictionary<int, int> memberIndexMap = new Dictionary<int, int>();

    private RoleStringContainer roleStrings;

    #region ITableViewDataSource implementation

    /// <summary>
    /// With no members the table is empty, even though ReloadData still builds header and
    /// placeholder rows. Otherwise the count is one row per member, one per role header, and one
    /// per memberless rank.
    /// </summary>
    public int GetNumberOfRowsForTableView(TableView tableView) {
        if (members.Count == 0) {
            return 0;
        }
        return members.Count + TechTreeStore.Instance.GetRoles().Count + emptyRowIndexMap.Count;
    }

    public float GetHeightForRowInTableView(TableView tableView, int row) {
        if (headerRowIndexMap.ContainsKey(row)) {
            return headerPrefabPreferredHeight;
        } else if (emptyRowIndexMap.ContainsKey(row)) {
            return noRankPrefabPreferredHeight;
        } else {
            return memberPrefabPreferredHeight;
        }
    }

    public TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
        TableViewCell cell = null;

        // The header map is checked before the empty map, and any other row is treated as a member
        // row.
        if (headerRowIndexMap.ContainsKey(row)) {
            ClanMemberRankHeaderController headerCell;
            cell = tableView.GetOrCreateCell(headerPrefab, viewMount, headerPrefab.reuseIdentifier, out headerCell);
            headerCell.Setup(headerRowIndexMap[row]);
        } else if (emptyRowIndexMap.ContainsKey(row)) {
            TableViewCell emptyCell;
            cell = tableView.GetOrCreateCell(noRankPrefab, viewMount, noRankPrefab.reuseIdentifier, out emptyCell);
        } else {
            ClanMemberViewController memberCell;
            cell = tableView.GetOrCreateCell(memberPrefab, viewMount, memberPrefab.reuseIdentifier, out memberCell);

            int indexForMemberInfo;
            if (!memberIndexMap.TryGetValue(row, out indexForMemberInfo)) {
                Logging.LogError("{0}: Tried to get member information for a row that's not suppose to be member! The row is: {1}", this.GetLogPrefix(), row);
            }

            var member = members[indexForMemberInfo];
            var roleInfo = roleStrings.getRoleInfo((int)member.role);
            memberCell.Setup(this, members[indexForMemberInfo], roleInfo);
        }

        return cell;
    }

    #endregion ITableViewDataSource implementation

    #region IClanMemberViewDelegate

    public void ViewGroupMember(GroupMember group) {
        ProfileService.ProfileLink(group.userId);
    }

    #endregion IClanMemberViewDelegate

    #region UIEvents

    protected override void Awake() {
        base.Awake();
        memberTableView.dataSource = this;

        memberPrefabPreferredHeight = memberPrefab.GetComponent<LayoutElement>().preferredHeight;
        headerPrefabPreferredHeight = headerPrefab.GetComponent<LayoutElement>().preferredHeight;
        noRankPrefabPreferredHeight = noRankPrefab.GetComponent<LayoutElement>().preferredHeight;

        roleStrings = AssetStore.Instance.GetRolePermissionStrings(this);
    }

    /// <summary>
    /// Setup expects exactly one argument. With any other count it logs an error and keeps the
    /// previously set group.
    /// </summary>
    public override void Setup(params object[] args) {
        if (args.Length != 1) {
            Logging.LogError("{0}: 1 parameter expected [(Group) group], got {1}", this.GetLogPrefix(), args.Length);
            return;
        }

        var newGroup = args[0] as Group;

        // Don't refresh if the user is browsing within the same group
        var sameGroup = (group != null) && (group.id == newGroup.id);
        // Scrolling resets only when switching from one group to a different one. The first Setup
        // and a repeat of the same group keep the current scroll position.
        if (group != null && !sameGroup) {
            // New group logo wouldn't appear, if we don't reset the scroll
            memberTableView.scrollY = 0;
        }
        group = newGroup;
    }

    /// <summary>
    /// The member list is fetched again on every show, not only when the group changes.
    /// </summary>
    public override void OnShow() {
        RefreshWithGroup(group);
    }

    void RefreshWithGroup(Group group) {
        GroupManager.GetMembers(group.id,
            (GroupMembersPacket data) => {
                ReloadData(data.groupMembers);
            }, KrakenUtility.GetDefaultFailureCallback(memberListView));
    }

    /// <summary>
    /// All three maps are cleared together with members, because row numbers are only valid for one
    /// build.
    /// </summary>
    void ReloadData(ICollection<GroupMember> groupMembers) {
        var roles = TechTreeStore.Instance.GetSortedRoles();
        rolesQueue = new Queue<Role>(roles);

        members.Clear();
        headerRowIndexMap.Clear();
        emptyRowIndexMap.Clear();
        memberIndexMap.Clear();

        if (groupMembers != null) {
            members.AddRange(groupMembers);
            // Members are sorted by role enum value ascending, then by power descending.
            // A member with no power value is sorted as if its power were zero.
            members.Sort((gm1, gm2) => {
                // Sort by rank
                int rankCompare = gm1.role.CompareTo(gm2.role);
                if (rankCompare != 0) {
                    return rankCompare;
                }

                // Sort by descending power
                return ((int)gm2.power.GetValueOrDefault()).CompareTo((int)gm1.power.GetValueOrDefault());
            });
        }

        // Rows are assigned by walking the sorted members while roles are taken one at a time from
        // the front of the queue. The walk therefore expects the queue's role order to match the
        // member sort order. Example with sorted roles R1, R2, R3 and members A(R1), B(R1), C(R3):
        // row 0 is the R1 header, rows 1 and 2 are A and B, row 3 is the R2 header, row 4 is the
        // R2 placeholder, row 5 is the R3 header and row 6 is C. That gives 7 rows in total.
        for (int i = 0; i < members.Count; i++) {
            // Put all rank that skipped to get here until the current one
            while (rolesQueue.Count != 0 && rolesQueue.Peek() != members[i].role && (i == 0 || members[i - 1].role != members[i].role)) {
                // Each row number is the count of members placed so far plus the header and
                // placeholder rows already added.
                var nextHeaderRow = i + headerRowIndexMap.Count + emptyRowIndexMap.Count;
                var rank = (int)rolesQueue.Dequeue();

                headerRowIndexMap.Add(nextHeaderRow, rank);
                emptyRowIndexMap.Add(nextHeaderRow + 1, rank);
            }

            // Put the rank of the current member if it's there
            if (rolesQueue.Count != 0 && rolesQueue.Peek() == members[i].role) {
                var nextHeaderRow = i + headerRowIndexMap.Count + emptyRowIndexMap.Count;
                headerRowIndexMap.Add(nextHeaderRow, (int)rolesQueue.Dequeue());
            }

            // Each member's row is offset by every header and placeholder row added so far,
            // including any added for this member's own rank.
            memberIndexMap.Add(headerRowIndexMap.Count + emptyRowIndexMap.Count + i, i);
        }

        // There are still some rank that has no member
        while (rolesQueue.Count != 0) {
            var nextHeaderRow = memberIndexMap.Count + headerRowIndexMap.Count + emptyRowIndexMap.Count;
            var rank = (int)rolesQueue.Dequeue();

            headerRowIndexMap.Add(nextHeaderRow, rank);
            emptyRowIndexMap.Add(nextHeaderRow + 1, rank);
        }

        memberTableView.ReloadData();
    }

    public void showRankPermissions() {
        KrakenScreenController.Instance.ShowDialog<ClanRankPermissionDialogController>();
    }

    /// <summary>
    /// Assets requested with this dialog as owner are released when the dialog is disabled.
    /// </summary>
    protected override void OnDisable() {
        base.OnDisable();

        AssetStore.Instance.ClearQueriedAssets(this);
    }

    #endregion UIEvents
}
