/*
 * Shows the details of one competition instance in a dialog with up to three tabs: an info tab, an
 * optional clan contribution leaderboard and an optional top leaderboard. The info tab is a
 * rewards table made of an overview cell, fixed reward tiers in rows of three and leaderboard
 * reward tiers one per row. The controller is the data source for all three table views and tells
 * them apart by reference. Setup reads the instance and the user's progress from CompetitionStore
 * and rebuilds the tier lists. OnShow then builds the tabs and views, and OnPush and OnPop add and
 * remove an observer on that instance's progress. Setup has to run before OnPush and OnShow, since
 * both read competitionInstance.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Utility;

using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Tacticsoft;

public class CompetitionDetailDialogController : KrakenDialogController, ITableViewDataSource
{
    [Header("Tab views and table views")]
    public TableView rewardsTableView;
    public TableView clanLeaderboardTableView;
    public TableView leaderboardTableView;
    public GameObject infoView;
    public GameObject clanLeaderboardView;
    public GameObject leaderboardView;

    [Header("Tabs")]
    public GameObject tabBar;
    public Toggle infoTab;
    public Toggle clanTab;
    public Toggle leaderboardTab;
    public TextMeshProUGUI leaderboardTabText;

    [Header("Content size templates")]
    public RectTransform noTabSizeTemplate;
    public RectTransform tabSizeTemplate;

    [Header("Header")]
    public TextMeshProUGUI title;

    [Header("Default content")]
    public GameObject joinClanView;
    public GameObject nonParticipantView;
    public GameObject leaderboardIneligibleView;
    public GameObject leaderboardEmptyView;
    public GameObject clanLeaderboardEmptyView;

    [Header("Detail tab prefabs")]
    public CompetitionDetailOverviewController overviewPrefab;
    public TableViewCell tierRewardsHeaderPrefab;
    public TableViewCell leaderboardRewardsHeaderPrefab;
    public CompetitionDetailTierRewardsRowController tierRewardRowPrefab;
    public CompetitionDetailLeaderboardsRewardsRowController leaderboardRewardRowPrefab;

    [Header("Leaderboard tab prefabs")]
    public BaseLeaderboardItemController leaderboardItemControllerPrefab;

    /// <summary>
    /// Kinds of rows in the rewards table below the overview row. Header rows carry no rewards, so
    /// their tuple's second item is null.
    /// </summary>
    private enum RewardTableRowType
    {
        FIXED_TIER_HEADER,
        FIXED_TIER_ROW,
        LEADERBOARD_TIER_HEADER,
        LEADERBOARD_TIER_ROW
    }

    /// <summary>
    /// Set by Setup from the instance id argument; OnPush, OnPop and the leaderboard requests all
    /// read its instanceId.
    /// </summary>
    private CompetitionInstance competitionInstance;
    /// <summary>
    /// Null when the store has no progress for the instance. Every table then reports zero rows and
    /// the clan tab stays hidden.
    /// </summary>
    private UserCompetition competitionProgress;

    /// <summary>
    /// Filled by GetCompetitionRewardTiers. fixedTiers also goes to the overview cell, and
    /// leaderboardTiers supplies the rank icon on leaderboard rows.
    /// </summary>
    private List<CompetitionReward> fixedTiers = new List<CompetitionReward>();
    private List<CompetitionReward> leaderboardTiers = new List<CompetitionReward>();
    /// <summary>
    /// One entry per rewards table row after the overview, so table row n reads rewardTableRows[n -
    /// 1].
    /// </summary>
    private List<Tuple<RewardTableRowType, IEnumerable<CompetitionReward>>> rewardTableRows = new List<Tuple<RewardTableRowType, IEnumerable<CompetitionReward>>>();

    [Header("Reward Object Pool")]
    public ObjectPool rewardObjectPool;

    private CompetitionDetailOverviewController overviewInstance;
    /// <summary>
    /// Score threshold from GetCompetitionRewardTiers, written only when progress exists. Reaching
    /// it adds the rank to the leaderboard tab label and makes the leaderboard viewable.
    /// </summary>
    private int maxFixedTierScore;

    /// <summary>
    /// Cached leaderboard responses, where null means not fetched yet. The tabs fetch them on first
    /// show, and they are cleared when the instance id changes and on every SetupDialog.
    /// </summary>
    private CompetitionLeaderboard competitionLeaderboard;
    private CompetitionParticipantContributionLeaderboard clanLeaderboard;

    /// <summary>
    /// Latest icon request per leaderboard cell, so a late icon only lands on the cell it was asked for.
    /// </summary>
    private Dictionary<BaseLeaderboardItemController, object> cellIconRequests = new Dictionary<BaseLeaderboardItemController, object>();

    /// <summary>
    /// Produces a fixed header, then fixed tiers in chunks of three, then a leaderboard header,
    /// then the leaderboard tiers one per row in reverse. With 7 fixed tiers and 2 leaderboard
    /// tiers that gives header, [0..2], [3..5], [6], header, [1], [0], which is 7 rows. The
    /// Skip/Take sequences are deferred, so they read the lists at the time a cell enumerates them.
    /// </summary>
    private void BuildRewardTableRowsHelper()
    {
        // Cleared first so that a progress update rebuilds the rows rather than appending to them.
        rewardTableRows.Clear();
        if (fixedTiers.Count > 0)
        {
            rewardTableRows.Add(new Tuple<RewardTableRowType, IEnumerable<CompetitionReward>>(RewardTableRowType.FIXED_TIER_HEADER, null));
            // Steps by three. The last chunk holds whatever remains, so 7 tiers end with a
            // single-item row.
            for (int i = 0; i < fixedTiers.Count; i += 3)
                rewardTableRows.Add(new Tuple<RewardTableRowType, IEnumerable<CompetitionReward>>(RewardTableRowType.FIXED_TIER_ROW, fixedTiers.Skip(i).Take(3)));
        }
        if (leaderboardTiers.Count > 0)
        {
            rewardTableRows.Add(new Tuple<RewardTableRowType, IEnumerable<CompetitionReward>>(RewardTableRowType.LEADERBOARD_TIER_HEADER, null));
            
            // add in reverse order so that the first place is the first to display and the following are below
            for (int i = leaderboardTiers.Count -1; i >= 0; i--)
                rewardTableRows.Add(new Tuple<RewardTableRowType, IEnumerable<CompetitionReward>>(RewardTableRowType.LEADERBOARD_TIER_ROW, leaderboardTiers.Skip(i).Take(1)));
        }
    }

    /// <summary>
    /// One controller serves all three tables, and every data source callback compares the
    /// tableView argument to decide which data to use.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        rewardsTableView.dataSource = this;
        clanLeaderboardTableView.dataSource = this;
        leaderboardTableView.dataSource = this;
    }

    /// <summary>
    /// Expects exactly one argument, the competition instance id as a boxed int. Any other count is
    /// logged and ignored.
    /// </summary>
    public override void Setup(params object[] args)
    {
        if (args.Length != 1)
        {
            Logging.LogError(string.Format("{0}: 1 parameter expected [(int) competitionInstanceId], got {1}", GetType().Name, args.Length));
            return;
        }

        // -1 stands for no previous instance, so the first Setup always clears the leaderboard
        // caches.
        int oldInstanceId = competitionInstance == null ? -1 : competitionInstance.instanceId;

        competitionInstance = Singleton<CompetitionStore>.Instance.competitionInstances[(int)args[0]];
        // When the store has no entry, competitionProgress is left null, which the rest of the
        // dialog treats as not participating.
        Singleton<CompetitionStore>.Instance.competitionProgresses.TryGetValue((int)args[0], out competitionProgress);

        // The cached leaderboards belong to one instance, so they are dropped only when the id
        // changes.
        if (oldInstanceId != (int)args[0])
        {
            competitionLeaderboard = null;
            clanLeaderboard = null;
        }

        SetupHelperData();
    }

    /// <summary>
    /// Recomputes the tier lists and reward rows. Without progress both lists stay empty, so only
    /// headerless empty rows remain and the reward tiers section disappears.
    /// </summary>
    private void SetupHelperData()
    {
        fixedTiers.Clear();
        leaderboardTiers.Clear();

        if (competitionProgress != null)
        {
            competitionInstance.GetCompetitionRewardTiers(competitionProgress, out maxFixedTierScore, fixedTiers, leaderboardTiers);
        }
        BuildRewardTableRowsHelper();
    }

    /// <summary>
    /// Resets the dialog to the info tab and counts the visible tabs. The clan tab needs a group
    /// competition and existing progress. Each TOP leaderboard entry shows the leaderboard tab and
    /// adds one to the count, so with several TOP entries the label comes from the last one.
    /// </summary>
    private void SetupTabs()
    {
        int totalTabs = 1;
        infoTab.isOn = true;
        clanTab.isOn = false;
        leaderboardTab.isOn = false;
        // With infoTab on, this shows the info view and hides the other two.
        OnTabClicked(true);
        clanTab.gameObject.SetActive(false);
        if (competitionInstance.competition.isGroupCompetition && competitionProgress != null)
        {
            clanTab.gameObject.SetActive(true);
            ++totalTabs;
        }
        leaderboardTab.gameObject.SetActive(false);
        if (competitionInstance.competition.properties.leaderboards != null)
        {
            foreach (Competition.LeaderboardTypeInfo leaderboardInfo in competitionInstance.competition.properties.leaderboards)
            {
                if (leaderboardInfo.type == Competition.LeaderboardType.TOP)
                {
                    leaderboardTab.gameObject.SetActive(true);
                    // The rank is shown only after the score reaches maxFixedTierScore and a rank
                    // is known. A TOP leaderboard named "Top" with rank 12 is labelled "Top
                    // (#12)".
                    if (competitionProgress != null && competitionProgress.score >= maxFixedTierScore)
                    {
                        if (competitionProgress.rank != null)
                            leaderboardTabText.text = string.Format((string)new LocalizedString("{0} (#{1})"), leaderboardInfo.name, (int)competitionProgress.rank);
                        else
                            leaderboardTabText.text = leaderboardInfo.name;
                    }
                    else
                        leaderboardTabText.text = leaderboardInfo.name;
                    ++totalTabs;
                }
            }
        }

        GameObject[] tabs = new GameObject[] { infoView, clanLeaderboardView, leaderboardView };
        // The tab bar appears only when at least one tab besides info is visible.
        tabBar.SetActive(totalTabs > 1);
        foreach (GameObject tab in tabs)
        {
            RectTransform rect = tab.GetComponent<RectTransform>();
            // Every content view copies its placement from one of two templates. One is for a
            // layout with no tab bar and the other is for a layout with the bar shown.
            if (totalTabs == 1)
            {
                rect.anchoredPosition = noTabSizeTemplate.anchoredPosition;
                rect.position = noTabSizeTemplate.position;
                rect.localPosition = noTabSizeTemplate.localPosition;
                rect.sizeDelta = noTabSizeTemplate.sizeDelta;
            }
            else
            {
                rect.anchoredPosition = tabSizeTemplate.anchoredPosition;
                rect.position = tabSizeTemplate.position;
                rect.localPosition = tabSizeTemplate.localPosition;
                rect.sizeDelta = tabSizeTemplate.sizeDelta;
            }
        }
    }

    /// <summary>
    /// Rebuilds the visible state on each show. The title falls back to the default task title when
    /// the competition has none.
    /// </summary>
    private void SetupDialog()
    {
        if (competitionInstance.competition.properties.taskTypeTitle != null)
            title.text = competitionInstance.competition.properties.taskTypeTitle;
        else
            title.text = SingletonBehaviour<StringContainerController>.Instance.taskStringContainer.GetTaskStrings(competitionInstance).taskDefaultTitle;

        SetupTabs();

        rewardsTableView.gameObject.SetActive(false);
        joinClanView.SetActive(false);
        nonParticipantView.SetActive(false);
        // The rewards table appears only for UNLOCKED progress. Anyone else sees the join clan
        // prompt for group competitions or the non-participant view otherwise.
        if (competitionProgress != null && competitionProgress.state == UserCompetition.State.UNLOCKED)
        {
            rewardsTableView.gameObject.SetActive(true);
            rewardsTableView.ReloadData();
        }
        else
        {
            if (competitionInstance.competition.isGroupCompetition)
                joinClanView.SetActive(true);
            else
                nonParticipantView.SetActive(true);
        }

        // Dropping both caches and reloading leaves the leaderboard tables empty until their tab
        // is shown and fetches fresh data.
        clanLeaderboard = null;
        clanLeaderboardTableView.ReloadData();
        competitionLeaderboard = null;
        leaderboardTableView.ReloadData();
    }

    public override void OnPush()
    {
        base.OnPush();

        // The observer is keyed by instance id and is removed in OnPop with the same delegate, so
        // Setup must not switch instances between push and pop.
        Singleton<CompetitionStore>.Instance.competitionProgresses.ObserveKey(competitionInstance.instanceId, OnCompetitionProgressUpdate);

        // Scroll positions are reset only on push, not on every show.
        rewardsTableView.scrollY = 0.0f;
        clanLeaderboardTableView.scrollY = 0.0f;
        leaderboardTableView.scrollY = 0.0f;
    }

    public override void OnShow()
    {
        base.OnShow();

        SetupDialog();
    }

    public override void OnPop()
    {
        // Releases assets that were queried with this dialog as owner, which includes the rank
        // icons requested in SetupLeaderboardItem.
        AssetStore.Instance.ClearQueriedAssets(this);
        Singleton<CompetitionStore>.Instance.competitionProgresses.RemoveObservationOnKey(competitionInstance.instanceId, OnCompetitionProgressUpdate);

        rewardsTableView.Clean();
        clanLeaderboardTableView.Clean();
        leaderboardTableView.Clean();

        base.OnPop();
    }

    /// <summary>
    /// The tier lists and reward rows are rebuilt from the new progress and the rewards table is
    /// reloaded.
    /// </summary>
    public void OnCompetitionProgressUpdate(UserCompetition oldProgress, UserCompetition newProgress)
    {
        competitionProgress = newProgress;
        SetupHelperData();
        rewardsTableView.ReloadData();
        // The overview cell is refreshed directly. GetCellAtRow(0) yields nothing usable when the
        // cell is not a live overview, and in that case the update is skipped.
        if (newProgress != null)
        {
            CompetitionDetailOverviewController overview = rewardsTableView.GetCellAtRow(0) as CompetitionDetailOverviewController;
            if (overview != null)
                overview.UpdateWithInfo(competitionInstance, competitionProgress, fixedTiers);
        }
    }

    /// <summary>
    /// A table with no progress has no rows at all. The leaderboard tables have no rows until their
    /// data has been fetched.
    /// </summary>
    public int GetNumberOfRowsForTableView(TableView tableView)
    {
        if (competitionProgress != null)
        {
            if (tableView == rewardsTableView)
                return rewardTableRows.Count + 1;       // +1 for the "overview" at the top
            else if (tableView == leaderboardTableView)
            {
                if (competitionLeaderboard != null)
                    return competitionLeaderboard.leaderboard.Count;
            }
            else if (tableView == clanLeaderboardTableView)
            {
                if (clanLeaderboard != null)
                    return clanLeaderboard.leaderboard.Count;
            }
        }

        return 0;
    }

    /// <summary>
    /// Row 0 is measured from the live overview when one exists. Its LayoutElement is turned off so
    /// the ContentSizeFitter reports the content's natural height, then turned back on. Before the
    /// first overview exists, a static estimate from the instance is used.
    /// </summary>
    public float GetHeightForRowInTableView(TableView tableView, int row)
    {
        if (tableView == rewardsTableView)
        {
            if (row == 0)
            {
                if (overviewInstance != null)
                {
                    overviewInstance.GetComponent<LayoutElement>().enabled = false;
                    overviewInstance.GetComponent<ContentSizeFitter>().SetLayoutVertical();
                    float h = overviewInstance.GetComponent<RectTransform>().rect.height;
                    overviewInstance.GetComponent<LayoutElement>().enabled = true;
                    return h;
                }
                else
                    return CompetitionDetailOverviewController.GetHeight(competitionInstance);
            }
            // Shifts past the overview row so the index matches rewardTableRows.
            --row;

            switch (rewardTableRows[row].First)
            {
                case RewardTableRowType.FIXED_TIER_HEADER:
                    return (tierRewardsHeaderPrefab.transform as RectTransform).rect.height;
                case RewardTableRowType.FIXED_TIER_ROW:
                    // The height of a fixed tier row depends on the up to three rewards it holds.
                    return CompetitionDetailTierRewardsRowController.GetHeight(rewardTableRows[row].Second);

                case RewardTableRowType.LEADERBOARD_TIER_HEADER:
                    return (leaderboardRewardsHeaderPrefab.transform as RectTransform).rect.height;
                case RewardTableRowType.LEADERBOARD_TIER_ROW:
                    return CompetitionDetailLeaderboardsRewardsRowController.GetHeight(rewardTableRows[row].Second.First());
            }
        }
        else if (tableView == leaderboardTableView || tableView == clanLeaderboardTableView)
        {
            // Both leaderboard tables share one prefab, so every row has the prefab's height.
            return (leaderboardItemControllerPrefab.transform as RectTransform).rect.height;
        }

        return 0.0f;
    }

    /// <summary>
    /// Cells come from the table's reuse pool by identifier, or a new one is instantiated when the
    /// pool is empty. The overview is the exception: it is a single instance kept in
    /// overviewInstance and refreshed each time row 0 is requested.
    /// </summary>
    public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
    {
        if (tableView == rewardsTableView)
        {
            if (row == 0)
            {
                var cell = overviewInstance;
                if (cell == null) 
                {
                    cell = Instantiate(overviewPrefab);
                    cell.name = "CompetitionDetailOverviewController";
                    overviewInstance = cell;
                }
                cell.UpdateWithInfo(competitionInstance, competitionProgress, fixedTiers);
                // The overview's height is known only after layout has run. The coroutine
                // therefore tells the table at the end of the frame that row 0 changed, and the
                // table measures it again in GetHeightForRowInTableView.
                StartCoroutine(DelayedUpdateTableLayout());

                return cell;
            }
            --row;

            switch (rewardTableRows[row].First)
            {
                case RewardTableRowType.FIXED_TIER_HEADER:
                {
                    TableViewCell cell = tableView.GetReusableCell(tierRewardsHeaderPrefab.reuseIdentifier);
                    if (cell == null)
                    {
                        cell = Instantiate(tierRewardsHeaderPrefab);
                        cell.name = "CompetitionDetailInfoTierRewardsHeader";
                    }
                    return cell;
                }
                case RewardTableRowType.FIXED_TIER_ROW:
                {
                    IEnumerable<CompetitionReward> rewards = rewardTableRows[row].Second;
                    CompetitionDetailTierRewardsRowController cell = (CompetitionDetailTierRewardsRowController)tableView.GetReusableCell(tierRewardRowPrefab.reuseIdentifier);
                    if (cell == null)
                    {
                        cell = Instantiate(tierRewardRowPrefab);
                        cell.name = "CompetitionDetailTierRewardsRowController";
                        // Only newly instantiated cells get the pool. Reused cells already hold it
                        // from their creation.
                        cell.Setup(rewardObjectPool);
                    }
                    cell.UpdateWithRewards(rewards, competitionProgress);
                    return cell;
                }

                case RewardTableRowType.LEADERBOARD_TIER_HEADER:
                {
                    TableViewCell cell = tableView.GetReusableCell(leaderboardRewardsHeaderPrefab.reuseIdentifier);
                    if (cell == null)
                    {
                        cell = Instantiate(leaderboardRewardsHeaderPrefab);
                        cell.name = "CompetitionDetailInfoLeaderboardRewardsHeader";
                    }
                    return cell;
                }
                case RewardTableRowType.LEADERBOARD_TIER_ROW:
                {
                    // Leaderboard tier rows always hold exactly one reward, so First() picks it.
                    CompetitionReward reward = rewardTableRows[row].Second.First();
                    CompetitionDetailLeaderboardsRewardsRowController cell = (CompetitionDetailLeaderboardsRewardsRowController)tableView.GetReusableCell(leaderboardRewardRowPrefab.reuseIdentifier);
                    if (cell == null)
                    {
                        cell = Instantiate(leaderboardRewardRowPrefab);
                        cell.Setup(rewardObjectPool);
                        cell.name = "CompetitionDetailLeaderboardsRewardsRowController";
                    }
                    cell.UpdateWithInfo(reward);
                    return cell;
                }
            }
        }
        else if (tableView == leaderboardTableView)
        {
            BaseLeaderboardItemController cell = (BaseLeaderboardItemController)tableView.GetReusableCell(leaderboardItemControllerPrefab.reuseIdentifier);
            if (cell == null)
            {
                cell = Instantiate(leaderboardItemControllerPrefab);
                cell.name = "CompetitionDetailLeaderboardItem";
            }
            // The row count came from this same leaderboard, so the row indexes it directly.
            CompetitionLeaderboardItem leaderboardItem = competitionLeaderboard.leaderboard[row];
            SetupLeaderboardItem(cell, competitionInstance.competition.participantType, leaderboardItem);
            return cell;
        }
        else if (tableView == clanLeaderboardTableView)
        {
            BaseLeaderboardItemController cell = (BaseLeaderboardItemController)tableView.GetReusableCell(leaderboardItemControllerPrefab.reuseIdentifier);
            if (cell == null)
            {
                cell = Instantiate(leaderboardItemControllerPrefab);
                cell.name = "CompetitionDetailLeaderboardItem";
            }
            CompetitionParticipantContributionLeaderboardItem contributionItem = clanLeaderboard.leaderboard[row];
            SetupLeaderboardItem(cell, contributionItem);
            return cell;
        }

        return null;
    }

    /// <summary>
    /// Maps a participant leaderboard entry to a view item. Groups and users get different title
    /// formatting. The right icon comes from the first leaderboard tier, in list order, whose rank
    /// range contains the entry's rank, and a null thresholdMax means the range has no upper end.
    /// With tiers [1..1], [2..10] and [11..null], rank 15 gets the third tier's icon.
    /// </summary>
    private void SetupLeaderboardItem(BaseLeaderboardItemController cell, Competition.ParticipantType participantType, CompetitionLeaderboardItem leaderboardItem)
    {
        BaseLeaderboardItemController.LeaderboardViewItem viewItem = new BaseLeaderboardItemController.LeaderboardViewItem();

        // A null flag counts as not the user's own entry.
        viewItem.ownItem = leaderboardItem.isOwnParticipant.GetValueOrDefault();
        viewItem.rank = leaderboardItem.rank;
        if (participantType == Competition.ParticipantType.GROUP)
        {
            viewItem.title = BaseLeaderboardItemController.FormatGroupName(leaderboardItem.participantName, leaderboardItem.participantId, leaderboardItem.groupTag);
            viewItem.detailType = BaseLeaderboardItemController.DetailType.GROUP;
        }
        else
        {
            viewItem.title = BaseLeaderboardItemController.FormatUserName(leaderboardItem.participantName, leaderboardItem.groupId, leaderboardItem.groupTag);
            viewItem.detailType = BaseLeaderboardItemController.DetailType.USER;
        }

        viewItem.subtitle = string.Format((string)new LocalizedString("Pts: {0}"), KrakenUtility.FormatDecimal(leaderboardItem.score, false, false));
        viewItem.leftIcon = null;
        viewItem.rightIcon = null;
        viewItem.detailId = leaderboardItem.participantId;

        string rightIconPath = null;
        foreach (CompetitionReward leaderboardTier in leaderboardTiers)
        {
            if (leaderboardTier.thresholdMin <= leaderboardItem.rank && (leaderboardTier.thresholdMax == null || leaderboardTier.thresholdMax >= leaderboardItem.rank))
            {
                rightIconPath = leaderboardTier.properties.assetName;
                break;
            }
        }
        // Any pending request for this cell is invalidated first. A reused cell whose new row has
        // no icon then cannot receive an icon from its old row.
        cellIconRequests.Remove(cell);
        if (rightIconPath != null)
        {
            // Loads asynchronously. The cell is drawn first without an icon and updated again when
            // the asset arrives. If the cell has been reused by then, the late result is dropped.
            object request = new object();
            cellIconRequests[cell] = request;
            AssetBundleService.GetQuestRewardTierDialogAssetAsync(this, rightIconPath, tierConfig =>
            {
                object current;
                if (tierConfig != null && cellIconRequests.TryGetValue(cell, out current) && current == request)
                {
                    viewItem.rightIcon = tierConfig.leaderboardUserIcon;
                    cell.UpdateWithInfo(viewItem);
                }
            }, false);
        }

        // Draws the row at once without the icon. The callback draws it again when the asset
        // arrives.
        cell.UpdateWithInfo(viewItem);
    }

    /// <summary>
    /// Entries in the clan contribution leaderboard are always shown as users with no icons, and
    /// each links to its contribution id.
    /// </summary>
    private void SetupLeaderboardItem(BaseLeaderboardItemController cell, CompetitionParticipantContributionLeaderboardItem contributionItem)
    {
        BaseLeaderboardItemController.LeaderboardViewItem viewItem = new BaseLeaderboardItemController.LeaderboardViewItem();

        viewItem.ownItem = contributionItem.isOwnContribution.GetValueOrDefault();
        viewItem.rank = contributionItem.rank;
        viewItem.title = BaseLeaderboardItemController.FormatUserName(contributionItem.name, contributionItem.groupId, contributionItem.groupTag);
        viewItem.subtitle = string.Format((string)new LocalizedString("Pts: {0}"), KrakenUtility.FormatDecimal(contributionItem.amount, false, false));
        viewItem.leftIcon = null;
        viewItem.rightIcon = null;
        viewItem.detailType = BaseLeaderboardItemController.DetailType.USER;
        viewItem.detailId = contributionItem.contributionId;

        cell.UpdateWithInfo(viewItem);
    }

    /// <summary>
    /// Toggle callback. It acts only when a toggle turns on, ignoring the matching turn-off event.
    /// Info wins over clan, and clan wins over leaderboard. Setting all three flags and views
    /// explicitly keeps exactly one tab and one view active.
    /// </summary>
    public void OnTabClicked(bool active)
    {
        if (active)
        {
            if (infoTab.isOn)
            {
                infoTab.isOn = true;
                clanTab.isOn = false;
                leaderboardTab.isOn = false;

                infoView.gameObject.SetActive(true);
                clanLeaderboardView.gameObject.SetActive(false);
                leaderboardView.gameObject.SetActive(false);

                OnShowInfoTab();
            }
            else if (clanTab.isOn)
            {
                infoTab.isOn = false;
                clanTab.isOn = true;
                leaderboardTab.isOn = false;

                infoView.gameObject.SetActive(false);
                clanLeaderboardView.gameObject.SetActive(true);
                leaderboardView.gameObject.SetActive(false);

                OnShowClanLeaderboardTab();
            }
            else
            {
                infoTab.isOn = false;
                clanTab.isOn = false;
                leaderboardTab.isOn = true;

                infoView.gameObject.SetActive(false);
                clanLeaderboardView.gameObject.SetActive(false);
                leaderboardView.gameObject.SetActive(true);

                OnShowLeaderboardTab();
            }
        }
    }

    /// <summary>
    /// Has nothing to load, because SetupDialog fills the info view.
    /// </summary>
    public void OnShowInfoTab()
    {
    }

    /// <summary>
    /// The first show requests contributions for the user's participant and shows an activity
    /// indicator until the response arrives. Later shows reuse the cache. The empty view appears
    /// when the list has no entries.
    /// </summary>
    public void OnShowClanLeaderboardTab()
    {
        clanLeaderboardTableView.gameObject.SetActive(true);
        clanLeaderboardEmptyView.gameObject.SetActive(false);
        if (clanLeaderboard == null)
        {
            ActivityIndicatorController.StartActivityIndicator(gameObject, true);
            // participantId.Value requires progress with a participant id, and the clan tab is
            // only shown when progress exists.
            CompetitionManager.GetParticipantContributions(competitionInstance.instanceId, competitionProgress.participantId.Value, 0, leaderboard =>
            {
                ActivityIndicatorController.StopActivityIndicator(gameObject);
                clanLeaderboard = leaderboard;
                clanLeaderboardTableView.ReloadData();

                clanLeaderboardEmptyView.gameObject.SetActive(leaderboard.leaderboard.Count == 0);
            }, KrakenUtility.GetDefaultFailureCallback(gameObject, null, null, false), true);
        }
        else
        {
            clanLeaderboardEmptyView.gameObject.SetActive(clanLeaderboard.leaderboard.Count == 0);
        }
    }

    public void OnShowLeaderboardTab()
    {
        leaderboardTableView.gameObject.SetActive(true);
        leaderboardIneligibleView.gameObject.SetActive(false);
        leaderboardEmptyView.gameObject.SetActive(false);
        // The leaderboard stays hidden without progress, or while the score is below
        // maxFixedTierScore and the instance is not completed. With a threshold of 500 and a score
        // of 320, the ineligible view shows until the instance completes.
        if (competitionProgress == null || (competitionProgress.score < maxFixedTierScore && !competitionInstance.completed))
        {
            leaderboardTableView.gameObject.SetActive(false);
            leaderboardIneligibleView.gameObject.SetActive(true);
        }
        else if (competitionLeaderboard == null)
        {
            ActivityIndicatorController.StartActivityIndicator(gameObject, true);
            // Fetched for the class and division recorded in the user's progress.
            CompetitionManager.GetLeaderboard(competitionInstance.instanceId, competitionProgress.classId, competitionProgress.divisionId, 0, response =>
            {
                CompetitionLeaderboard leaderboard = response.response;
                ActivityIndicatorController.StopActivityIndicator(gameObject);
                competitionLeaderboard = leaderboard;
                leaderboardTableView.ReloadData();

                leaderboardEmptyView.gameObject.SetActive(leaderboard.leaderboard.Count == 0);
            }, KrakenUtility.GetDefaultFailureCallback(gameObject, null, null, false), true);
        }
        else
        {
            leaderboardEmptyView.gameObject.SetActive(competitionLeaderboard.leaderboard.Count == 0);
        }
    }

    /// <summary>
    /// Waits for the end of the frame so layout has sized the overview before row 0 is measured
    /// again.
    /// </summary>
    private IEnumerator DelayedUpdateTableLayout()
    {
        yield return new WaitForEndOfFrame();
        rewardsTableView.NotifyCellDimensionsChanged(0);
    }
}
