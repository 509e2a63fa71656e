/*
 * Shows three leaderboards (user power, group power and user troop kills) as tabs, with one
 * controller acting as the data source for all three table views and telling them apart by table
 * view reference. OnPush clears the per-tab loaded flags and starts loading the trophy asset.
 * OnShow and tab clicks then fetch only the visible tab's board, once per push. Each success
 * callback refills that tab's list and stores the player's own entry. ReloadTab and
 * GetNumberOfRowsForTableView apply the same rule to decide whether that own entry is appended as
 * an extra last row, and then scroll to it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Extension;
using JALMELIO.UI;
using JALMELIO.Utility;
using Newtonsoft.Json;

public class LeaderboardDialogController : KrakenDialogController, Tacticsoft.ITableViewDataSource
{
    public BaseLeaderboardItemController leaderboardItemPrefab;
    public Button backButton;
    public TableViewTabController userPowerTab;
    public TableViewTabController groupPowerTab;
    public TableViewTabController userTroopKillTab;
    /// <summary>
    /// Set true as soon as a request is sent, not when it succeeds, so a tab is fetched at most
    /// once between pushes.
    /// </summary>
    bool groupPowerLeaderboardLoaded;
    bool userPowerLeaderboardLoaded;
    bool userTroopKillLeaderboardLoaded;
    /// <summary>
    /// The player's own entry from the packet; it is shown as an extra row only when it ranks below
    /// the last listed leader.
    /// </summary>
    LeaderboardUser ownPowerLeaderboardUser;
    LeaderboardUser ownTroopKillLeaderboardUser;
    LeaderboardGroup ownPowerLeaderboardGroup;
    readonly List<LeaderboardUser> powerLeaderboardUsers = new List<LeaderboardUser>();
    readonly List<LeaderboardUser> troopKillLeaderboardUsers = new List<LeaderboardUser>();
    readonly List<LeaderboardGroup> powerLeaderboardGroups = new List<LeaderboardGroup>();
    /// <summary>
    /// Holds the trophy sprites; it stays null until the async load in OnPush finishes and again
    /// after OnPop, and while null no trophies are drawn.
    /// </summary>
    LeaderboardAssetContainer leaderboardAsset;

    #region UIDialogController Overrides

    protected override void Awake()
    {
        base.Awake();
        // All three tables share this data source, so each ITableViewDataSource method branches on
        // which table is asking.
        userPowerTab.tableView.dataSource = this;
        groupPowerTab.tableView.dataSource = this;
        userTroopKillTab.tableView.dataSource = this;
    }

    public override void Setup(params object[] args)
    {
        // Exactly one argument is required; on a mismatch the back button and tab state are left
        // as they were.
        if (args.Length != 1)
        {
            Logging.LogError("{0}: 1 parameter expected [bool showBackButton], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }

        bool showBackButton = Convert.ToBoolean(args[0]);
        backButton.gameObject.SetActive(showBackButton);
        // The user power tab is selected by default, so OnShow's fetch goes to that board first.
        userPowerTab.isOn = true;
        groupPowerTab.isOn = false;
        userTroopKillTab.isOn = false;
    }

    public override void OnPush()
    {
        base.OnPush();

        // Clearing the flags makes the next OnTabClicked fetch fresh data for whichever tab is
        // active.
        userPowerLeaderboardLoaded = false;
        groupPowerLeaderboardLoaded = false;
        userTroopKillLeaderboardLoaded = false;
        groupPowerTab.RefreshTableView(true);
        userPowerTab.RefreshTableView(true);
        userTroopKillTab.RefreshTableView(true);

        // When the trophy asset arrives, the tables are refreshed so that rows already built pick
        // up trophy icons, and group avatars too.
        AssetStore.Instance.GetAssetAsync<LeaderboardAssetContainer>(this, AssetStore.GetAssetName(AssetChannel.UI, "LeaderboardAsset"), (LeaderboardAssetContainer obj) =>
        {
            leaderboardAsset = obj;
            userPowerTab.RefreshTableView();
            groupPowerTab.RefreshTableView();
            userTroopKillTab.RefreshTableView();
        });
    }

    public override void OnPop()
    {
        base.OnPop();
        // Dropping the asset makes GetLeaderboardViewItem skip trophy and group-avatar lookups
        // until the next push reloads it.
        leaderboardAsset = null;
    }

    public override void OnShow()
    {
        // Reuses the tab-click path to fetch the currently selected tab when the dialog appears.
        OnTabClicked(true);
    }

    #endregion 

    #region Callbacks

    void OnSuccessUserPower(LeaderboardPacket leaderboardPacket)
    {
        // Clear then AddRange keeps the same readonly list instance that the row callbacks read.
        powerLeaderboardUsers.Clear();
        powerLeaderboardUsers.AddRange(leaderboardPacket.userPowerLeaderboardLeaders);
        ownPowerLeaderboardUser = leaderboardPacket.userPowerLeaderboardUserInfo;

        ReloadTab(userPowerTab, powerLeaderboardUsers, ownPowerLeaderboardUser);

        // Stops the indicator started in OnTabClicked for this request.
        ActivityIndicatorController.StopActivityIndicator(gameObject);
    }

    void OnSuccessUserTroopKill(LeaderboardPacket leaderboardPacket)
    {
        troopKillLeaderboardUsers.Clear();
        troopKillLeaderboardUsers.AddRange(leaderboardPacket.userTroopkillLeaderboardLeaders);
        ownTroopKillLeaderboardUser = leaderboardPacket.userTroopkillLeaderboardUserInfo;

        ReloadTab(userTroopKillTab, troopKillLeaderboardUsers, ownTroopKillLeaderboardUser);

        ActivityIndicatorController.StopActivityIndicator(gameObject);
    }

    void OnSuccessGroupPower(LeaderboardPacket leaderboardPacket)
    {
        powerLeaderboardGroups.Clear();
        powerLeaderboardGroups.AddRange(leaderboardPacket.groupPowerLeaderboardLeaders);
        ownPowerLeaderboardGroup = leaderboardPacket.groupPowerLeaderboardUserInfo;

        ReloadTab(groupPowerTab, powerLeaderboardGroups, ownPowerLeaderboardGroup);

        ActivityIndicatorController.StopActivityIndicator(gameObject);
    }

    #endregion
    
    #region Helpers
    /// <summary>
    /// Refreshes the tab and scrolls so the player's own row sits about three rows below the top.
    /// The own row is either the appended extra row at index Count, chosen when the own rank is
    /// beyond the last leader's rank or the list is empty, or the index of a leader whose userId
    /// matches the current user. For example, own row 10 scrolls to row 7 and own row 2 scrolls to
    /// row 0. With no own row the tab scrolls to the top.
    /// </summary>
    void ReloadTab(TableViewTabController tab, List<LeaderboardUser> dataSource, LeaderboardUser ownUser)
    {
        tab.RefreshTableView();

        // calculate the row that represents own item
        int? ownItemRow = null;
        if (ownUser != null)
        {
            // Ranks are nullable, so if either rank is null the comparison is false and the own
            // entry is not appended, unless the list is empty.
            if (dataSource.Count == 0 || ownUser.rank > dataSource[dataSource.Count - 1].rank)
            {
                ownItemRow = dataSource.Count;
            }
        }

        if (ownItemRow == null)
        {
            for (int i = 0; i < dataSource.Count; i++)
            {
                if (dataSource[i].userId == UserStore.Instance.gameUser.userId)
                {
                    ownItemRow = i;
                    break;
                }
            }
        }

        if (ownItemRow != null)
        {
            int row = Mathf.Max(0, ownItemRow.Value - 3);
            tab.tableView.scrollY = tab.tableView.GetScrollYForRow(row);
        }
        else
        {
            tab.tableView.scrollY = 0;
        }
    }

    /// <summary>
    /// Same steps as the user overload, matching on groupId against the player's current group
    /// instead of userId.
    /// </summary>
    void ReloadTab(TableViewTabController tab, List<LeaderboardGroup> dataSource, LeaderboardGroup ownUser)
    {
        tab.RefreshTableView();

        // calculate the row that represents own item
        int? ownItemRow = null;
        if (ownUser != null)
        {
            if (dataSource.Count == 0 || ownUser.rank > dataSource[dataSource.Count - 1].rank)
            {
                ownItemRow = dataSource.Count;
            }
        }

        if (ownItemRow == null)
        {
            for (int i = 0; i < dataSource.Count; i++)
            {
                if (dataSource[i].groupId == GroupStore.Instance.groupId)
                {
                    ownItemRow = i;
                    break;
                }
            }
        }

        if (ownItemRow != null)
        {
            int row = Mathf.Max(0, ownItemRow.Value - 3);
            tab.tableView.scrollY = tab.tableView.GetScrollYForRow(row);
        }
        else
        {
            tab.tableView.scrollY = 0;
        }
    }

    #endregion

    #region TableView functions
    /// <summary>
    /// The count must follow the same append rule as ReloadTab and GetCellForRowInTableView, so
    /// that the extra own row exists exactly when those methods expect index Count. An unknown
    /// table gets 0 rows.
    /// </summary>
    public int GetNumberOfRowsForTableView(Tacticsoft.TableView tableView)
    {
        if (tableView == userPowerTab.tableView)
		{
            int count = powerLeaderboardUsers.Count;

            if (ownPowerLeaderboardUser != null)
            {
                if (count == 0 || ownPowerLeaderboardUser.rank > powerLeaderboardUsers[count - 1].rank) // only add own result if outside current list
                {
                    count += 1;
                }
            }

            return count;
        }
        if (tableView == groupPowerTab.tableView)
		{
            int count = powerLeaderboardGroups.Count;

            if (ownPowerLeaderboardGroup != null)
            {
                if (count == 0 || ownPowerLeaderboardGroup.rank > powerLeaderboardGroups[count - 1].rank) // only add own result if outside current list
                {
                    count += 1;
                }
            }

            return count;
		}
        if (tableView == userTroopKillTab.tableView)
		{
            int count = troopKillLeaderboardUsers.Count;

            if (ownTroopKillLeaderboardUser != null)
            {
                if (count == 0 || ownTroopKillLeaderboardUser.rank > troopKillLeaderboardUsers[count - 1].rank) // only add own result if outside current list
                {
                    count += 1;
                }
            }

            return count;
		}

		return 0;
    }

    public float GetHeightForRowInTableView(Tacticsoft.TableView tableView, int row)
    {
        // Every row uses the item prefab's height, so all three tables have uniform rows.
        return (leaderboardItemPrefab.transform as RectTransform).rect.height;
    }

    public Tacticsoft.TableViewCell GetCellForRowInTableView(Tacticsoft.TableView tableView, int row)
    {
        // Reuses a pooled cell by the prefab's reuse identifier and instantiates a new one only
        // when the pool is empty.
        BaseLeaderboardItemController cell =
            tableView.GetReusableCell(leaderboardItemPrefab.reuseIdentifier) as BaseLeaderboardItemController;

        if (cell == null)
        {
            cell = Instantiate(leaderboardItemPrefab);
        }

        if (tableView == userPowerTab.tableView)
        {
            // Any row at or past the list count is the appended own row that
            // GetNumberOfRowsForTableView added.
            LeaderboardUser leaderboardItem = row < powerLeaderboardUsers.Count ? powerLeaderboardUsers[row] : ownPowerLeaderboardUser;
            cell.UpdateWithInfo(GetLeaderboardViewItem(leaderboardItem, new LocalizedString("Might")));
        }
        else if (tableView == groupPowerTab.tableView)
        {
            LeaderboardGroup leaderboardItem = row < powerLeaderboardGroups.Count ? powerLeaderboardGroups[row] : ownPowerLeaderboardGroup;
            cell.UpdateWithInfo(GetLeaderboardViewItem(leaderboardItem));
        }
        else if (tableView == userTroopKillTab.tableView)
        {
            LeaderboardUser leaderboardItem = row < troopKillLeaderboardUsers.Count ? troopKillLeaderboardUsers[row] : ownTroopKillLeaderboardUser;
            cell.UpdateWithInfo(GetLeaderboardViewItem(leaderboardItem, new LocalizedString("Troop Kills")));
        }

        return cell;
    }
    
    /// <summary>
    /// Builds the display data for one user row; the left icon is filled in later by the async
    /// avatar callback.
    /// </summary>
    BaseLeaderboardItemController.LeaderboardViewItem GetLeaderboardViewItem(LeaderboardUser leaderboardItem, string subtitle)
    {
        BaseLeaderboardItemController.LeaderboardViewItem viewItem = new BaseLeaderboardItemController.LeaderboardViewItem();
        // Marks the row as the current player's so the cell can highlight it.
        viewItem.ownItem = leaderboardItem.userId == UserStore.Instance.gameUser.userId;
        viewItem.rank = leaderboardItem.rank;
        viewItem.title = BaseLeaderboardItemController.FormatUserName(leaderboardItem.username, leaderboardItem.groupId, leaderboardItem.groupTag);
        // The subtitle pairs the caller's label with the formatted score, e.g. label and score
        // joined as "{0}: {1}".
        viewItem.subtitle = string.Format(new LocalizedString("{0}: {1}"), subtitle, leaderboardItem.score.FormatDecimal());
        // Only ITEM avatars show their own avatarId. All others request id 0 with the
        // "Default_Avatar" fallback.
        int avatarId = (leaderboardItem.avatarType == (int)AvatarType.ITEM) ? leaderboardItem.avatarId : 0; 
        
        AssetStore.Instance.GetItemAssetAsync(this, avatarId, sprite => viewItem.leftIcon = sprite, "Default_Avatar");
        // Trophies apply to ranks 1 through trophies.Length, and rank r uses trophies[r - 1]; with
        // three trophies, rank 2 gets trophies[1] and rank 4 gets none.
        if (leaderboardAsset != null)
        {
            if (leaderboardItem.rank != null && leaderboardItem.rank <= leaderboardAsset.trophies.Length)
            {
                viewItem.rightIcon = leaderboardAsset.trophies[leaderboardItem.rank.Value - 1];
            }
        }

        viewItem.detailType = BaseLeaderboardItemController.DetailType.USER;
        viewItem.detailId = leaderboardItem.userId;

        return viewItem;
    }

    BaseLeaderboardItemController.LeaderboardViewItem GetLeaderboardViewItem(LeaderboardGroup leaderboardItem)
    {
        BaseLeaderboardItemController.LeaderboardViewItem viewItem = new BaseLeaderboardItemController.LeaderboardViewItem();
        // Own-group test compares against the player's current group id rather than a user id.
        viewItem.ownItem = leaderboardItem.groupId == GroupStore.Instance.groupId;
        viewItem.rank = leaderboardItem.rank;
        viewItem.title = BaseLeaderboardItemController.FormatUserName(leaderboardItem.groupName, leaderboardItem.groupId, leaderboardItem.groupTag);
        viewItem.subtitle = string.Format(new LocalizedString("{0}: {1}"), new LocalizedString("Might"), leaderboardItem.score.FormatDecimal());

        // Unlike user rows, the group avatar is requested only while the leaderboard asset is
        // loaded.
        if (leaderboardAsset != null)
        {
            if (leaderboardItem.groupAvatarId != null)
            {
                AssetStore.Instance.GetGroupSpriteAsync(this, leaderboardItem.groupAvatarId.Value, sprite => viewItem.leftIcon = sprite);
            }
            else
            {
                AssetStore.Instance.GetDefaultGroupSprite(this, sprite => viewItem.leftIcon = sprite);
            }

            if (leaderboardItem.rank != null && leaderboardItem.rank <= leaderboardAsset.trophies.Length)
            {
                viewItem.rightIcon = leaderboardAsset.trophies[leaderboardItem.rank.Value - 1];
            }
        }

        // A null groupId maps to NONE with detailId 0, so the row has no detail. Any other value maps to GROUP.
        viewItem.detailType = leaderboardItem.groupId == null ? BaseLeaderboardItemController.DetailType.NONE : BaseLeaderboardItemController.DetailType.GROUP;
        viewItem.detailId = leaderboardItem.groupId ?? 0;

        return viewItem;
    }
    #endregion

    #region Button Events
    /// <summary>
    /// Refreshes every tab's visuals, then requests the active tab's board if it has not been
    /// requested since the last push. Only one request is sent per call because the branches are
    /// exclusive. A failed request leaves its flag set, so that board is not requested again until
    /// OnPush clears the flags.
    /// </summary>
    public void OnTabClicked(bool active)
    {
        if (active)
        {
            groupPowerTab.RefreshTab();
            userPowerTab.RefreshTab();
            userTroopKillTab.RefreshTab();

            if (userPowerTab.isOn && !userPowerLeaderboardLoaded)
            {
                ActivityIndicatorController.StartActivityIndicator(gameObject);
                LeaderboardManager.GetUserPowerLeaderboard(
                                     new RemoteSuccessCallback<LeaderboardPacket>(OnSuccessUserPower),
                                     KrakenUtility.GetDefaultFailureCallback(gameObject));
                userPowerLeaderboardLoaded = true;
            }
            else if (groupPowerTab.isOn && !groupPowerLeaderboardLoaded)
            {
                ActivityIndicatorController.StartActivityIndicator(gameObject);
                LeaderboardManager.GetGroupPowerLeaderboard(
                                     new RemoteSuccessCallback<LeaderboardPacket>(OnSuccessGroupPower),
                                     KrakenUtility.GetDefaultFailureCallback(gameObject));
                groupPowerLeaderboardLoaded = true;
            }
            else if (userTroopKillTab.isOn && !userTroopKillLeaderboardLoaded)
            {
                ActivityIndicatorController.StartActivityIndicator(gameObject);
                LeaderboardManager.GetUserTroopkillLeaderboard(
                                     new RemoteSuccessCallback<LeaderboardPacket>(OnSuccessUserTroopKill),
                                     KrakenUtility.GetDefaultFailureCallback(gameObject));
                userTroopKillLeaderboardLoaded = true;
            }
        }
    }
    #endregion
}
