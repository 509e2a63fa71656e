/*
 * Drives a two-level tabbed dialog that lists troop marches (the player's own, or hostile ones
 * heading to the player's sites) and rally activities (clan-owned, or aimed at the player or
 * clan). Setup picks the starting sub-tab, and OnShow subscribes to the realm store and fills
 * every list. Each store callback rebuilds its lists, updates the sub-tab counts and badges, and
 * reloads the table only when its tab is showing. The inherited marches list and
 * marchItemControllers map back the march rows, rallies backs the rally rows, and currentTab
 * decides which list the table data source methods read.
 */
using System.Collections.Generic;
using Tacticsoft;
using UnityEngine;
using System.Linq;

public class TroopActivityDialogController : TableViewMarchItemControllerParentBaseController, ITableViewDataSource, ITableViewExpansionStateDelegate
{

	[Header("Tabs")] public TableViewTabController marchesTab;
	public TableViewTabController ralliesTab;

	[Header("Badges")] public BasicBadgeController marchesTabBadge;
	public BasicBadgeController ralliesTabBadge;

	[Header("Marches Tab Tabs")] public TableViewTabController myMarchesTab;
	public TMPro.TextMeshProUGUI myMarchesTabLabelValue;
	public TableViewTabController enemyMarchesTab;
	public TMPro.TextMeshProUGUI enemyMarchesTabLabelValue;

	[Header("Rallies Tab Tabs")] public TableViewTabController clanRalliesTab;
	public TMPro.TextMeshProUGUI clanRalliesTabLabelValue;
	public TableViewTabController enemyRalliesTab;
	public TMPro.TextMeshProUGUI enemyRalliesTabLabelValue;

	[Header("Views")] public GameObject marchesView;
	public GameObject ralliesView;

	[Header("Prefabs")] public TableViewMarchItemController marchItemPrefab;
	public TroopActivityDialogRallyItemController rallyItemPrefab;

	/// <summary>
	/// The visible sub-tab; every data source and refresh method branches on it, and its tableView
	/// is the one that gets reloaded.
	/// </summary>
	private TableViewTabController currentTab;

	/// <summary>
	/// Last computed sizes of each sub-list, kept even for hidden tabs so badges and top-tab
	/// switching can use them.
	/// </summary>
	private int myMarchesCount;
	private int enemyMarchesCount;
	private int clanRalliesCount;
	private int enemyRalliesCount;

	public enum Tab
	{
		MyMarchesTab, EnemyMarchesTab, ClanRalliesTab, EnemyRalliesTab
	}

	private List<Activity> rallies = new List<Activity>();

	/// <summary>
	/// Row indices, not march ids, whose cells are shown expanded; read when sizing and setting up
	/// march cells.
	/// </summary>
	private readonly HashSet<int> expandedRows = new HashSet<int>();

	public override void Setup(params object[] args)
	{
		currentTab = myMarchesTab;

		// Any argument count other than one keeps My Marches; a single argument must be a Tab.
		if (args.Length == 1)
		{
			switch ((Tab) args[0])
			{
				case Tab.MyMarchesTab:
					currentTab = myMarchesTab;
					break;
				case Tab.EnemyMarchesTab:
					currentTab = enemyMarchesTab;
					break;
				case Tab.ClanRalliesTab:
					currentTab = clanRalliesTab;
					break;
				case Tab.EnemyRalliesTab:
					currentTab = enemyRalliesTab;
					break;
				default:
					currentTab = myMarchesTab;
					break;
			}
		}

		bool isMarches = currentTab == myMarchesTab || currentTab == enemyMarchesTab;

		marchesView.SetActive(isMarches);
		marchesTab.isOn = isMarches;

		bool isRallies = currentTab == clanRalliesTab || currentTab == enemyRalliesTab;
		ralliesView.SetActive(isRallies);
		ralliesTab.isOn = isRallies;

		// Starting on an enemy sub-tab turns off its default sibling, so only the chosen sub-tab
		// is on.
		if (currentTab == enemyMarchesTab)
		{
			myMarchesTab.isOn = false;
		}
		else if (currentTab == enemyRalliesTab)
		{
			clanRalliesTab.isOn = false;
		}

		currentTab.isOn = true;
		currentTab.tableView.dataSource = this;

		// Counts start at zero until OnShow recomputes them, so badges show only fresh data.
		myMarchesCount = 0;
		enemyMarchesCount = 0;
		clanRalliesCount = 0;
		enemyRalliesCount = 0;
	}

	public override void OnShow()
	{
		RealmStore.Instance.userMarches.Observe(OnUserMarchesUpdate);
		RealmStore.Instance.marches.Observe(OnMarchesUpdate);
		RealmStore.Instance.activities.Observe(OnActivitiesUpdate);
		// Fills all four lists at once, so labels and badges are correct before any store change
		// arrives.
		UpdateCurrentTableViewData(true);
	}

	public override void OnHide()
	{
		base.OnHide();
		RealmStore.Instance.activities.RemoveObservation(OnUserMarchesUpdate);
		RealmStore.Instance.userMarches.RemoveObservation(OnUserMarchesUpdate);
		RealmStore.Instance.marches.RemoveObservation(OnMarchesUpdate);
		RealmStore.Instance.activities.RemoveObservation(OnActivitiesUpdate);
		// Dropping the lists and the cell map makes the next OnShow rebuild them from the store.
		marches.Clear();
		marchItemControllers.Clear();
	}

	public override void OnPop()
	{
		expandedRows.Clear();
	}

	private HashSet<RealmKey> GetMySitesKeys()
	{
		// Own sites plus the sites of ongoing gathering activities; the set drops duplicates, so a
		// site found both ways is scanned once.
		HashSet<RealmKey> mySitesKeys = new HashSet<RealmKey>(RealmStore.Instance.userSites.Keys);

		foreach (Activity acitivity in RealmStore.Instance.GetOngoingUserGatheringActivities(true))
		{
			mySitesKeys.Add(acitivity.siteKey);
		}

		return mySitesKeys;
	}

	public void OnUserMarchesUpdate()
	{
		List<March> myMarches = new List<March>();
		foreach (March march in RealmStore.Instance.userMarches.Values)
		{
			// A non-returning rally initiator march is left out while its target activity exists
			// and hasn't ended, because it appears as a rally instead. Once the activity ends or
			// is missing from the store, the march is listed again.
			if (march.isRallyInitiator && !march.returning)
			{
				Activity activity = null;
				if (march.targetActivityId.HasValue)
				{
					RealmStore.Instance.activities.TryGetValue(RealmObject.GetObjectKey(300, march.targetActivityId.Value), out activity);
				}

				if (activity == null || activity.IsEnded)
				{
					myMarches.Add(march);
				}
			}
			else
			{
				myMarches.Add(march);
			}
		}

		// The list is only swapped into the table when My Marches is showing; the count label and
		// badge update regardless.
		if (currentTab == myMarchesTab)
		{
			marches.Clear();
			marches.AddRange(myMarches);
			UpdateMarchItemControllerDict();
			UpdateData();
		}

		myMarchesTabLabelValue.text = string.Format("({0})", myMarches.Count);
		myMarchesCount = myMarches.Count;
		UpdateTabBadges();
	}

	public void OnMarchesUpdate()
	{
		List<March> theirMarches = new List<March>();
		foreach (RealmKey siteKey in GetMySitesKeys())
		{
			foreach (March march in RealmStore.Instance.GetMarchesToSite(siteKey, new HashSet<MarchType>() { MarchType.USER_OFFENSIVE_STATIC, MarchType.USER_GATHERING }))
			{
				// Rally initiators and marches owned by the player or clan are skipped, leaving
				// only hostile offensive or gathering marches.
				if (march.isRallyInitiator || march.OwnedByMe || march.OwnedByMyClan)
				{
					continue;
				}

				theirMarches.Add(march);
			}
		}

		if (currentTab == enemyMarchesTab)
		{
			marches.Clear();
			marches.AddRange(theirMarches);
			UpdateMarchItemControllerDict();
			UpdateData();
		}

		enemyMarchesTabLabelValue.text = string.Format("({0})", theirMarches.Count);
		enemyMarchesCount = theirMarches.Count;
		UpdateTabBadges();
	}

	public void OnActivitiesUpdate()
	{
		List<Activity> clanRallies = new List<Activity>();
		List<Activity> enemyRallies = new List<Activity>();
		foreach (Activity activity in RealmStore.Instance.activities.Values)
		{
			if (!activity.IsRallyCombatActivity || activity.IsEnded)
			{
				continue;
			}

			// Clan ownership is checked first, so a clan rally that also targets the player counts
			// only as a clan rally. Rallies neither owned by nor aimed at the player or clan are
			// dropped.
			if (activity.OwnedByMyClan)
			{
				clanRallies.Add(activity);
				continue;
			}

			if (activity.TargetingMyClan || activity.TargetingMe)
			{
				enemyRallies.Add(activity);
				continue;
			}
		}

		if (currentTab == clanRalliesTab || currentTab == enemyRalliesTab)
		{
			rallies.Clear();
			if (currentTab == clanRalliesTab)
			{
				rallies.AddRange(clanRallies);
			}
			else
			{
				rallies.AddRange(enemyRallies);
			}

			UpdateData();
		}

		clanRalliesTabLabelValue.text = string.Format("({0})", clanRallies.Count());
		enemyRalliesTabLabelValue.text = string.Format("({0})", enemyRallies.Count());

		clanRalliesCount = clanRallies.Count();
		enemyRalliesCount = enemyRallies.Count();
		UpdateTabBadges();

		// update marches as well because gathering activity is registered after it's removed from map
		OnUserMarchesUpdate();
		OnMarchesUpdate();
	}

	private void UpdateTabBadges()
	{
		// Each top-tab badge is the sum of its two sub-tabs; for example, 2 own and 3 enemy
		// marches give 5.
		marchesTabBadge.BadgeCount = myMarchesCount + enemyMarchesCount;
		ralliesTabBadge.BadgeCount = clanRalliesCount + enemyRalliesCount;
	}

	private void UpdateCurrentTableViewData(bool updateAll)
	{
		// Expansion is stored by row index, so it is cleared when a march list is rebuilt;
		// otherwise a stale index could expand whichever march now sits in that row.
		if (updateAll || currentTab == myMarchesTab)
		{
			expandedRows.Clear();
			OnUserMarchesUpdate();
		}
		if (updateAll || currentTab == enemyMarchesTab)
		{
			expandedRows.Clear();
			OnMarchesUpdate();
		}
		if (updateAll || currentTab == clanRalliesTab)
		{
			OnActivitiesUpdate();
		}
		if (currentTab == enemyRalliesTab)
		{
			OnActivitiesUpdate();
		}
	}

	private void UpdateData()
	{
		// Cancelling first keeps at most one delayed reload pending, however often updates arrive.
		CancelInvoke("UpdateData");

		bool animating = false;
		// Only march cells are checked for animation, so rally tabs reload at once.
		if (currentTab == myMarchesTab || currentTab == enemyMarchesTab)
		{
			foreach (TableViewMarchItemController itemController in marchItemControllers.Values)
			{
				if (itemController.IsAnimating())
				{
					animating = true;
					break;
				}
			}
		}

		// reloading data while doing animation will remove the cell in the animation
		// in the event of animating, wait until finished
		if (animating)
		{
			// Retries every half second until no march cell is animating.
			Invoke("UpdateData", 0.5f);
			return;
		}

		currentTab.tableView.ReloadData();
	}

	private void UpdateCurrentTab(TableViewTabController tab)
	{
		currentTab = tab;
		// The data source is pointed at this dialog before refreshing, so the new tab's table
		// calls back into it. Only the new tab's data is rebuilt.
		currentTab.tableView.dataSource = this;
		UpdateCurrentTableViewData(false);
	}

	public int GetNumberOfRowsForTableView(TableView tableView)
	{
		if (currentTab == myMarchesTab || currentTab == enemyMarchesTab)
		{
			return marches.Count;
		}

		if (currentTab == clanRalliesTab || currentTab == enemyRalliesTab)
		{
			return rallies.Count;
		}

		return 0;
	}

	public float GetHeightForRowInTableView(TableView tableView, int row)
	{
		float height = 0;
		if (currentTab == myMarchesTab || currentTab == enemyMarchesTab)
		{
			// Collapsed march rows use the prefab's preferred height. An expanded row adds its
			// cell's detail container height, but only when a controller is already registered for
			// that march; otherwise it keeps the collapsed height.
			height = marchItemPrefab.layoutElement.preferredHeight;
			if (IsExpanded(row))
			{
				March march = marches[row] as March;
				TableViewMarchItemController controller = null;
				if (marchItemControllers.TryGetValue(march.objectId, out controller))
				{
					height += (controller.detailedContentContainer.transform as RectTransform).rect.height;
				}
			}
		}
		else
		{
			height = (rallyItemPrefab.transform as RectTransform).rect.height;
		}

		return height;
	}

	public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
		TableViewCell cell = null;
		if (currentTab == myMarchesTab || currentTab == enemyMarchesTab)
		{
			// Reuses a pooled cell when the table has one; otherwise it instantiates the prefab
			// and restores the prefab's name.
			cell = tableView.GetReusableCell(marchItemPrefab.reuseIdentifier) as TableViewMarchItemController;
			if (cell == null)
			{
				cell = Object.Instantiate(marchItemPrefab) as TableViewMarchItemController;
				cell.name = marchItemPrefab.name;
			}

			March march = marches[row] as March;

			// Maps the march id to the cell now showing it, overwriting any earlier cell, so
			// height lookups and animation checks find the current one.
			if (marchItemControllers.ContainsKey(march.objectId))
			{
				marchItemControllers[march.objectId] = cell as TableViewMarchItemController;
			}
			else
			{
				marchItemControllers.Add(march.objectId, cell as TableViewMarchItemController);
			}

			(cell as TableViewMarchItemController).Setup(march, this, row, IsExpanded(row));
		}
		else
		{
			cell = tableView.GetReusableCell(rallyItemPrefab.reuseIdentifier) as TroopActivityDialogRallyItemController;
			if (cell == null)
			{
				cell = Object.Instantiate<TroopActivityDialogRallyItemController>(rallyItemPrefab);
				cell.name = rallyItemPrefab.name;
			}

			(cell as TroopActivityDialogRallyItemController).Setup(rallies[row], this);
		}
		return cell;
	}

	public TableView GetTableView()
	{
		return currentTab.tableView;
	}

	public bool IsExpanded(int row)
	{
		return expandedRows.Contains(row);
	}

	public void SetExpanded(int row, bool expanded)
	{
		if (expanded)
		{
			expandedRows.Add(row);
		}
		else
		{
			expandedRows.Remove(row);
		}
	}

	public override void SpeedupMarch(March march)
	{
		// On success, refreshes own marches so the sped-up march shows its new timing. Failures go
		// to the shared default handler.
		WorldService.SpeedupUserMarchCall(gameObject, march,
			delegate(UserMarchPacket data)
			{
				ActivityIndicatorController.StopActivityIndicator(gameObject);
				AudioController.Instance.PlayInterfaceSpeedupCompleted("march");
				OnUserMarchesUpdate();
			},
			KrakenUtility.GetDefaultFailureCallback(gameObject));
	}

	#region TableView Tabs OnClick
	public void ShowMarches()
	{
		// Only reacts when the top tab has just turned on and a marches sub-tab isn't already
		// showing. Opens My Marches unless it is empty while enemy marches exist; for example, 0
		// own and 2 enemy marches open Enemy Marches.
		if (marchesTab.isOn && currentTab != myMarchesTab && currentTab != enemyMarchesTab)
		{
			marchesView.SetActive(true);
			ralliesView.SetActive(false);

			TableViewTabController marchesViewTab = myMarchesTab;
			if (myMarchesCount == 0 && enemyMarchesCount > 0)
			{
				marchesViewTab = enemyMarchesTab;
			}
			marchesViewTab.isOn = true;
			UpdateCurrentTab(marchesViewTab);
		}
	}

	public void ShowRallies()
	{
		// Works like ShowMarches: clan rallies open first, and enemy rallies open when the clan
		// has none but enemies have some.
		if (ralliesTab.isOn && currentTab != clanRalliesTab && currentTab != enemyRalliesTab)
		{
			marchesView.SetActive(false);
			ralliesView.SetActive(true);

			TableViewTabController ralliesViewTab = clanRalliesTab;
			if (clanRalliesCount == 0 && enemyRalliesCount > 0)
			{
				ralliesViewTab = enemyRalliesTab;
			}
			ralliesViewTab.isOn = true;
			UpdateCurrentTab(ralliesViewTab);
		}
	}

	public void ShowMyMarches()
	{
		// The isOn check ignores the event fired when this toggle turns off, and the current-tab
		// check avoids a redundant refresh.
		if (myMarchesTab.isOn && currentTab != myMarchesTab)
		{
			UpdateCurrentTab(myMarchesTab);
		}
	}

	public void ShowEnemyMarches()
	{
		if (enemyMarchesTab.isOn && currentTab != enemyMarchesTab)
		{
			UpdateCurrentTab(enemyMarchesTab);
		}
	}

	public void ShowClanRallies()
	{
		if (clanRalliesTab.isOn && currentTab != clanRalliesTab)
		{
			UpdateCurrentTab(clanRalliesTab);
		}
	}

	public void ShowEnemyRallies()
	{
		if (enemyRalliesTab.isOn && currentTab != enemyRalliesTab)
		{
			UpdateCurrentTab(enemyRalliesTab);
		}
	}
	#endregion
}
