/*
 * Runs a three-tab ally dialog: a list of ally notices, the player's own allies, and an ally
 * search by cost range or by username. All three TableViews use this controller as their data
 * source, so row counts, prefab choice and cell setup all branch on which table is asking. The
 * notice and own tables reserve row 0 for a stats header, and the search table may end with a
 * load-more row. Setup picks the starting tab, OnPush resets scroll and loads the tab that is on,
 * OnShow subscribes to store observers and OnHide removes them. Server replies arrive in callbacks
 * that rebuild the backing lists before refreshing the tables.
 */
#pragma warning disable 0067
#pragma warning disable 0108
#pragma warning disable 0114
#pragma warning disable 0219
#pragma warning disable 0414
#pragma warning disable 0162

using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Tacticsoft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AllyDialogController : KrakenDialogController, ITableViewDataSource, ILoadMoreItemDelegate
{
	/// <summary>
	/// Passed as Setup's first argument, and to header cells to choose which stats they fill.
	/// </summary>
	public enum TabIndex
	{
		NoticeTab, OwnTab, SearchTab
	}

	public enum SearchMode
	{
		CostRange, Username
	}

	[Header("Notice Tab")]
	public TableViewTabController noticeTab;
	public GameObject emptyNoticeView;
	public AllyDialogStatsItemController noticeHeaderPrefab;
	public AllyDialogNoticeItemController noticePrefab;
	public AllyDialogProfitController noticeFooter;

	[Header("Own Tab")]
	public TableViewTabController ownTab;
	public GameObject emptyOwnView;
	public AllyDialogStatsItemController ownHeaderPrefab;
	public AllyDialogAllyItemController allyPrefab;

	[Header("Search Tab")]
	public TableViewTabController searchTab;
	public GameObject emptySearchView;
	public TMP_Text ownedCount;
	public GameObject costRangeContainer;
	public GameObject usernameContainer;
	public TMP_InputField minCostInput;
	public TMP_InputField maxCostInput;
	public MiniActivityIndicatorController searchIndicator;
	public LoadMoreItemController loadMorePrefab;
	
	[HideInInspector]
	public bool allyStatusLoaded = false;

	/// <summary>
	/// Tab to switch on at the next OnShow; it is cleared after use, so later shows keep whichever
	/// tab the user left on.
	/// </summary>
	private TableViewTabController startingTab;

	private SearchMode searchMode;
	/// <summary>
	/// Adds one trailing row to the search table. It is set when the last cost-range page returned
	/// at least one ally, and cleared by a username search.
	/// </summary>
	private bool showLoadMore = false;
	/// <summary>
	/// Passed to the load-more cell so a recycled cell keeps animating while a page is being
	/// fetched.
	/// </summary>
	private bool isLoadingMore = false;
	/// <summary>
	/// Range of the most recent cost search; replies for any other range are dropped.
	/// </summary>
	private long lastMinCost;
	private long lastMaxCost;

	private readonly List<Notice> notices = new List<Notice>();

	private readonly List<Ally> ownAllies = new List<Ally>();
	private readonly List<Ally> searchedAllies = new List<Ally>();

	private static int SEARCH_LIMIT = 25;

	/// <summary>
	/// Strips everything except digits so formatted input such as "1,500" parses as 1500.
	/// </summary>
	private static Regex nondigitRegex = new Regex(@"[^\d]");

	/// <summary>
	/// Defaults to the notice tab, or to the search tab when there are no ally notices; an explicit
	/// first argument overrides both and must unbox to TabIndex.
	/// </summary>
	public override void Setup(params object[] args)
	{
		TabIndex defaultTab = TabIndex.NoticeTab;
		if (Singleton<NoticeStore>.Instance.GetAllyNoticeCount(false) == 0)
		{
			defaultTab = TabIndex.SearchTab;
		}
		
		if (args.Length >= 1)
		{
			defaultTab = (TabIndex)args[0];
		}

		switch (defaultTab)
		{
			case TabIndex.NoticeTab:
				startingTab = noticeTab;
				break;
			case TabIndex.OwnTab:
				startingTab = ownTab;
				break;
			case TabIndex.SearchTab:
				startingTab = searchTab;
				break;
			// Reached only when an integer outside the enum was cast to TabIndex.
			default:
				startingTab = noticeTab;
				break;
		}

		// Each Setup resets to cost-range search; OnPush then applies it to the input containers.
		searchMode = SearchMode.CostRange;
	}

	/// <summary>
	/// Registers as data source for all three tables before any refresh asks them for rows.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		noticeTab.tableView.dataSource = this;
		ownTab.tableView.dataSource = this;
		searchTab.tableView.dataSource = this;
	}

	public override void OnHide()
	{
		base.OnHide();

		// Stops an indicator left running by an own-allies load still in flight.
		ActivityIndicatorController.StopActivityIndicator(gameObject);

		// Removes the same five observations OnShow adds, so a hidden dialog no longer reacts to
		// store changes.
		Singleton<NoticeStore>.Instance.notices.RemoveObservation(OnNoticesUpdate);
		AllyStore.Instance.allyStatsInfo.RemoveObservation(OnAllyStatsInfoUpdate);
		AllyStore.Instance.ally.RemoveObservation(OnAllyStatusUpdate);
		AllyStore.Instance.unlootableResources.RemoveObservationOnKey(ResourceType.GOLD, OnAllyStatusUpdate);
		Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.ALLY_SLOTS_ADDITION, OnAllyStatsInfoUpdate);
	}

	public override void OnShow()
	{
		base.OnShow();

		Singleton<NoticeStore>.Instance.notices.Observe(OnNoticesUpdate);
		AllyStore.Instance.allyStatsInfo.Observe(OnAllyStatsInfoUpdate);
		AllyStore.Instance.ally.Observe(OnAllyStatusUpdate);
		AllyStore.Instance.unlootableResources.ObserveKey(ResourceType.GOLD, OnAllyStatusUpdate);
		Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.ALLY_SLOTS_ADDITION, OnAllyStatsInfoUpdate);

		if (startingTab != null)
		{
			startingTab.isOn = true;
			startingTab.RefreshTableView();
			startingTab = null;
		}

		// Picks up allies changed elsewhere since the dialog was last shown.
		UpdateVisitedAllies();
	}

	public override void OnPush()
	{
		base.OnPush();

		AllyStore.Instance.keepUpdatedAllies = true;

		// The notice and own tables start at the top on each push; the search table keeps its
		// scroll position.
		noticeTab.tableView.scrollY = 0;
		ownTab.tableView.scrollY = 0;

		UpdateSearchMode();
		// Makes the notice tab fetch the ally status again on this push.
		allyStatusLoaded = false;
		// Loads whichever tab is on, with updateCostRange true, so the search tab resets max cost
		// to current gold.
		OnTabClicked(true);
	}

	public override void OnPop()
	{
		AllyStore.Instance.keepUpdatedAllies = false;
		base.OnPop();
	}

	/// <summary>
	/// Toggle callback that fires on both switch-on and switch-off; only switch-on triggers a
	/// refresh, so a tab change loads data once.
	/// </summary>
	public void OnTabClicked(bool active)
	{
		if (!active) return;

		UpdateTabs(true);
	}

	public void OnCollectClicked()
	{
		noticeFooter.OnCollectClicked();
	}

	public void OnSearchToggleClicked()
	{
		switch (searchMode)
		{
			case SearchMode.CostRange:
				searchMode = SearchMode.Username;
				break;
			case SearchMode.Username:
				searchMode = SearchMode.CostRange;
				break;
		}
		UpdateSearchMode();
	}

	/// <summary>
	/// Parses both fields, writes them back formatted, validates, then searches from offset 0. For
	/// example, min "abc" and max "2,000" become 0 and 2000, and the search covers 0..2000. A max
	/// of 0 raises an alert instead.
	/// </summary>
	public void OnCostRangeEndEdit(bool forceMinUpdate = true)
	{
		long minCost = ParseCost(minCostInput.text);
		long maxCost = ParseCost(maxCostInput.text);
		minCostInput.text = KrakenUtility.FormatDecimal(minCost);
		maxCostInput.text = KrakenUtility.FormatDecimal(maxCost);

		// Validation runs after reformatting, so the fields show normalized values even when the
		// search is refused.
		if (maxCost < 1)
		{
			KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Ooops"), (string)new LocalizedString("There's no allies that cost nothing!"));
			return;
		}

		if (minCost > maxCost)
		{
			KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Ooops"), (string)new LocalizedString("Min value should be less than max value"));
			return;
		}

		SearchByCost(minCost, maxCost);
	}

	/// <summary>
	/// Username search replaces all results and hides load-more, so it returns a single page.
	/// </summary>
	public void OnUsernameInputEndEdit(string username)
	{
		AllyManager.SearchAlliesByUsername(username, response =>
		{
			searchedAllies.Clear();
			searchedAllies.AddRange(response.allies);
			showLoadMore = false;
			searchTab.RefreshTableView();
			searchTab.tableView.scrollY = 0;
			emptySearchView.SetActive(searchedAllies.Count == 0);
		}, KrakenUtility.GetDefaultFailureCallback(gameObject));
	}

	/// <summary>
	/// Row is the table row the ally cell was set up with. The own table has a header at row 0, so
	/// its list index is row - 1; search rows map to the list directly.
	/// </summary>
	public void OnAllyUpdated(int row, Ally ally)
	{
		TableViewCell cell;
		if (ownTab.isOn)
		{
			ownAllies[row - 1] = ally;
			cell = ownTab.tableView.GetCellAtRow(row);
			(cell as AllyDialogAllyItemController).Setup(this, row, ally);
		}
		else if (searchTab.isOn)
		{
			searchedAllies[row] = ally;
			cell = searchTab.tableView.GetCellAtRow(row);
			(cell as AllyDialogAllyItemController).Setup(this, row, ally);
		}
	}

	/// <summary>
	/// Refreshes the tab headers, then loads data for the tab that is on. The notice tab fetches
	/// status once per push; the own tab always refetches behind an activity indicator. The search
	/// tab either resets max cost to gold and searches, or re-runs the current fields.
	/// </summary>
	private void UpdateTabs(bool updateCostRange)
	{
		noticeTab.RefreshTab();
		ownTab.RefreshTab();
		searchTab.RefreshTab();

		if (noticeTab.isOn)
		{
			if (!allyStatusLoaded)
			{
				AllyService.GetStatus(gameObject, () =>
				{
					allyStatusLoaded = true;
					OnAllyStatusUpdate();
				});
			}
			UpdateNoticeFooter();
			OnNoticesUpdate();
		}
		else if (ownTab.isOn)
		{
			ActivityIndicatorController.StartActivityIndicator(gameObject);
			AllyManager.GetAllies(response =>
			{
				ownAllies.Clear();
				ownAllies.AddRange(response.allies);
				ownTab.RefreshTableView();
				emptyOwnView.SetActive(ownAllies.Count == 0);
				ActivityIndicatorController.StopActivityIndicator(gameObject);
			}, KrakenUtility.GetDefaultFailureCallback(gameObject));
		}
		else if (searchTab.isOn)
		{
			// Existing results stay on screen until the search started below replaces them.
			if (searchedAllies.Count == 0)
			{
				searchTab.RefreshTableView();
			}
			OnAllyStatsInfoUpdate();
			if (updateCostRange)
			{
				OnResourcesUpdate();
			}
			else
			{
				OnCostRangeEndEdit(false);
			}
		}
	}

	/// <summary>
	/// Replaces list entries whose userId appears in the store's updated map. It then clears that
	/// map, so each change is applied once.
	/// </summary>
	private void UpdateVisitedAllies()
	{
		Dictionary<int, Ally> updatedAllies = AllyStore.Instance.updatedAllies;

		for (int i = 0; i < ownAllies.Count; i++)
		{
			if (updatedAllies.ContainsKey(ownAllies[i].userId))
			{
				ownAllies[i] = updatedAllies[ownAllies[i].userId];
			}
		}
		
		for (int i = 0; i < searchedAllies.Count; i++)
		{
			if (updatedAllies.ContainsKey(searchedAllies[i].userId))
			{
				searchedAllies[i] = updatedAllies[searchedAllies[i].userId];
			}
		}

		// The table is refreshed only when something changed, and only for the tab that is on.
		if (updatedAllies.Count > 0)
		{
			if (ownTab.isOn)
			{
				ownTab.RefreshTableView(false);
			}
			else if (searchTab.isOn)
			{
				searchTab.RefreshTableView(false);
			}
		}
		AllyStore.Instance.ClearUpdatedAllies();
	}

	/// <summary>
	/// The footer is visible only when unlooted gold is above 0. The notice table's bottom inset is
	/// raised by the footer height so the last rows are not covered; with 0 gold the inset is 0.
	/// </summary>
	private void UpdateNoticeFooter()
	{
		noticeFooter.Setup(gameObject);
		long resource = AllyStore.Instance.unlootableResources.GetValueOrDefault(ResourceType.GOLD);
		float offsetY = resource > 0 ? (noticeFooter.transform as RectTransform).sizeDelta.y : 0f;
		(noticeTab.tableView.transform as RectTransform).offsetMin = new Vector2(0, offsetY);
	}

	private void UpdateSearchMode()
	{
		switch (searchMode)
		{
			case SearchMode.CostRange:
				costRangeContainer.SetActive(true);
				usernameContainer.SetActive(false);
				break;
			case SearchMode.Username:
				costRangeContainer.SetActive(false);
				usernameContainer.SetActive(true);
				break;
		}
	}

	/// <summary>
	/// Drops non-digits before parsing, so "12.5" gives 125 and "-5" gives 5. Empty text, or a
	/// value too large for long, gives 0.
	/// </summary>
	private long ParseCost(string text)
	{
		long cost;
		return text.Length > 0 && long.TryParse(nondigitRegex.Replace(text, string.Empty), out cost) ? cost : 0L;
	}

	/// <summary>
	/// Records the range as the latest search; offset 0 replaces the results and later offsets
	/// append a page. SearchAllies takes max before min.
	/// </summary>
	private void SearchByCost(long minCost, long maxCost, int offset = 0)
	{
		lastMinCost = minCost;
		lastMaxCost = maxCost;
		searchIndicator.StartAnimation();
		AllyManager.SearchAllies(maxCost, minCost, SEARCH_LIMIT, offset, response =>
		{
			// A reply for a range that is no longer the latest is ignored, so a slow earlier
			// search cannot overwrite newer results.
			if (lastMinCost != minCost || lastMaxCost != maxCost)
			{
				return;
			}
			searchIndicator.StopAnimation();
			if (offset == 0)
			{
				searchedAllies.Clear();
			}
			searchedAllies.AddRange(response.allies);
			// Load-more stays while pages return any allies; an empty page removes the row.
			showLoadMore = response.allies.Count > 0;
			isLoadingMore = false;
			searchTab.RefreshTableView(offset == 0);
			emptySearchView.SetActive(searchedAllies.Count == 0);
		}, KrakenUtility.GetDefaultFailureCallback(gameObject));
	}

	#region Observer Callbacks

	/// <summary>
	/// Adapters that let the observer signatures share one handler.
	/// </summary>
	private void OnAllyStatusUpdate(AllyStatusPacket oldValue, AllyStatusPacket newValue)
	{
		OnAllyStatusUpdate();
	}

	private void OnAllyStatusUpdate(long oldValue, long newValue)
	{
		OnAllyStatusUpdate();
	}

	/// <summary>
	/// Acts only on the notice tab: it redraws the footer and the header stats, if a cell currently
	/// exists at row 0.
	/// </summary>
	private void OnAllyStatusUpdate()
	{
		if (noticeTab.isOn)
		{
			UpdateNoticeFooter();
			TableViewCell cell = noticeTab.tableView.GetCellAtRow(0);
			if (cell != null)
			{
				(cell as AllyDialogStatsItemController).UpdateStats();
			}
		}
	}

	/// <summary>
	/// Collects ally notices, sorted newest first, and records the newest as last viewed;
	/// timestamps 5, 9, 7 become 9, 7, 5 with LastViewed 9.
	/// </summary>
	private void OnNoticesUpdate()
	{
		if (noticeTab.isOn)
		{
			notices.Clear();
			foreach (Notice notice in Singleton<NoticeStore>.Instance.notices.Values)
			{
				if (!notice.isAllyNotice) continue;
				notices.Add(notice);
			}
			notices.Sort((n1, n2) => n2.timestamp.CompareTo(n1.timestamp));
			if (notices.Count > 0)
			{
				AllyStore.Instance.LastViewedNoticeTimestamp = notices[0].timestamp;
				emptyNoticeView.SetActive(false);
			}
			else
			{
				emptyNoticeView.SetActive(true);
			}
			noticeTab.RefreshTableView();
		}
	}

	/// <summary>
	/// On the own tab it redraws the header cell. On the search tab it shows owned/max, with max
	/// taken from the ally-slots attribute as an int.
	/// </summary>
	private void OnAllyStatsInfoUpdate()
	{
		if (ownTab.isOn)
		{
			TableViewCell cell = ownTab.tableView.GetCellAtRow(0);
			if (cell != null)
			{
				(cell as AllyDialogStatsItemController).UpdateStats();
			}
		}
		else if (searchTab.isOn)
		{
			AllyStatsInfo stats = AllyStore.Instance.Stats;
			int maxOwned = (int)Singleton<AttributeStore>.Instance.GetValueForAttributeKey(AttributeKey.ALLY_SLOTS_ADDITION, true);
			ownedCount.text = string.Format((string)new LocalizedString("{0}/{1}"), stats.count, maxOwned);
		}
	}

	private void OnAllyStatsInfoUpdate(object oldAllySlots, object newAllySlots)
	{
		OnAllyStatsInfoUpdate();
	}

	/// <summary>
	/// Sets max cost to the displayed gold amount and searches, so the default range runs from the
	/// min field up to current gold.
	/// </summary>
	private void OnResourcesUpdate()
	{
		if (searchTab.isOn)
		{
			Resource goldResource = Singleton<ResourceStore>.Instance.displayedResources[(int)GameResourceType.GOLD];
			long resourceValue = (long)goldResource.amount;
			maxCostInput.text = KrakenUtility.FormatDecimal(resourceValue);
			OnCostRangeEndEdit();
		}
	}

	/// <summary>
	/// Re-parses the fields rather than using the last range and silently ignores an invalid one.
	/// The next page starts at the count already loaded, and the last row is the load-more cell.
	/// </summary>
	public void OnLoadMore()
	{
		long minCost = ParseCost(minCostInput.text);
		long maxCost = ParseCost(maxCostInput.text);
		if (maxCost < 1 || minCost > maxCost)
		{
			return;
		}
		int row = GetNumberOfRowsForTableView(searchTab.tableView) - 1;
		LoadMoreItemController cell = (LoadMoreItemController)searchTab.tableView.GetCellAtRow(row);
		if (cell != null)
		{
			isLoadingMore = true;
			cell.StartAnimation();
		}
		SearchByCost(minCost, maxCost, searchedAllies.Count);
	}

	#endregion

	#region ITableView Implementation

	/// <summary>
	/// Notice and own tables add a header row. Any other table is treated as search: results plus
	/// an optional load-more row, so 25 results with load-more give 26 rows.
	/// </summary>
	public int GetNumberOfRowsForTableView(TableView tableView)
	{
		if (tableView == noticeTab.tableView)
		{
			return notices.Count + 1;
		}
		if (tableView == ownTab.tableView)
		{
			return ownAllies.Count + 1;
		}
		int rows = searchedAllies.Count;
		if (showLoadMore)
		{
			rows += 1;
		}
		return rows;
	}

	/// <summary>
	/// In the search table, the row equal to the result count is the load-more row, which exists
	/// only while showLoadMore is true.
	/// </summary>
	private TableViewCell GetPrefabForRow(TableView tableView, int row)
	{
		if (tableView == noticeTab.tableView)
		{
			if (row == 0)
			{
				return noticeHeaderPrefab;
			}
			else
			{
				return noticePrefab;
			}
		}
		if (tableView == ownTab.tableView)
		{
			if (row == 0)
			{
				return ownHeaderPrefab;
			}
			else
			{
				return allyPrefab;
			}
		}
		if (row == searchedAllies.Count)
		{
			return loadMorePrefab;
		}
		else
		{
			return allyPrefab;
		}
	}

	/// <summary>
	/// Height comes from the prefab's rect, so rows can be sized before any cell is created.
	/// </summary>
	public float GetHeightForRowInTableView(TableView tableView, int row)
	{
		TableViewCell prefab = GetPrefabForRow(tableView, row);
		return (prefab.transform as RectTransform).rect.height;
	}

	/// <summary>
	/// Reuses a cell with the prefab's reuseIdentifier or instantiates one, then configures it by
	/// table and prefab. Header tables index data at row - 1.
	/// </summary>
	public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
		TableViewCell prefab = GetPrefabForRow(tableView, row);
		TableViewCell cell = tableView.GetReusableCell(prefab.reuseIdentifier);
		if (cell == null)
		{
			cell = Instantiate(prefab);
			cell.name = prefab.name;
		}

		if (tableView == noticeTab.tableView)
		{
			if (prefab == noticeHeaderPrefab)
			{
				(cell as AllyDialogStatsItemController).Setup(this, TabIndex.NoticeTab);
			}
			else
			{
				(cell as AllyDialogNoticeItemController).Setup(notices[row - 1]);
			}
		}
		else if (tableView == ownTab.tableView)
		{
			if (prefab == ownHeaderPrefab)
			{
				(cell as AllyDialogStatsItemController).Setup(this, TabIndex.OwnTab);
			}
			else
			{
				(cell as AllyDialogAllyItemController).Setup(this, row, ownAllies[row - 1]);
			}
		}
		else if (prefab == allyPrefab)
		{
			(cell as AllyDialogAllyItemController).Setup(this, row, searchedAllies[row]);
		}
		else if (prefab == loadMorePrefab)
		{
			(cell as LoadMoreItemController).Setup(this, (string)new LocalizedString("load more"), isLoadingMore);
		}
		return cell;
	}

	#endregion
}
