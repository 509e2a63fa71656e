using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// This controller is responsible for the UI of the TimerQuest dialog
public class TimerQuestDialogController : KrakenDialogController
{
	public enum ViewState
	{
		None = 0,
		CityTimerQuests,
		ClanTimerQuests,
	}

	[Header("Tabs")]
	public Toggle cityTimerQuestToggle;
	public Toggle clanTimerQuestToggle;
	public TableViewTabController cityTimerQuestTab;
	public TableViewTabController clanTimerQuestTab;

	[Header("Views")]
	public GameObject cityView;
	public GameObject clanView;
	public GameObject noClanView;

	[Header("Content mounts")]
	public Transform cityRefreshTimerMount;
	public Transform cityQuestMount;
	public Transform clanRefreshTimerMount;
	public Transform clanQuestMount;

	[Header("Prefabs")]
	public TimerQuestRefreshTimerController refreshTimerPrefab;
	public TimerQuestViewController timerQuestViewPrefab;
	public GameObject noQuestsViewPrefab;

	[Header("Rarity style asset")]
	public TimerQuestRarityAsset rarityAsset;

	private ViewState currentView;

	protected override void Awake()
	{
		base.Awake();

		// All views will start as inactive by default
		cityView.SetActive(false);
		clanView.SetActive(false);
		noClanView.SetActive(false);

		// City quests by default
		currentView = ViewState.CityTimerQuests;
	}

	public void ShowCityTimerQuests()
	{
		UpdateState(ViewState.CityTimerQuests);
	}

	public void ShowClanTimerQuests()
	{
		UpdateState(ViewState.ClanTimerQuests);
	}

	public void OnJoinClanClicked()
	{
		if (!UnfoldingService.IsUnfolded(UnfoldingStep.GROUP, 1))
		{
			UnfoldingService.ShowMissingUnfoldingModal(UnfoldingStep.GROUP, 1);
		}
		else
		{
			KrakenScreenController.Instance.ShowDialog<ClanJoinDialogController>();
		}
	}

	// Used to bounce around between the two tabs
	public override void Setup(params object[] args)
	{
		// The first argument, when given, must be a ViewState; it replaces the default chosen in
		// Awake and is kept for the next OnShow.
		if (args.Length >= 1)
		{
			currentView = (ViewState)args[0];
		}

		// Only the clan case flips the toggles, since the city toggle is assumed to be on already;
		// a toggle's change handler may call ShowClanTimerQuests before OnShow runs.
		if (currentView == ViewState.ClanTimerQuests)
		{
			cityTimerQuestToggle.isOn = false;
			clanTimerQuestToggle.isOn = true;
		}
	}

	public override void OnShow()
	{
		base.OnShow();

		// Forced, because currentView already equals the target, so the unforced overload would
		// return early and build nothing.
		UpdateState(currentView, true);

		// Observation lasts only while the dialog is shown; OnHide removes it again.
		StartObserving();

		// Setup dialog if the timer quests store needs an update when the dialog is displayed
		if (!Singleton<DurationQuestStore>.Instance.QuestInfo.lastUpdated.HasValue)
		{
			ActivityIndicatorController.StartActivityIndicator(gameObject, true);
			DurationQuestManager.GetQuests(KrakenUtility.GetDefaultSuccessCallback(gameObject),
				KrakenUtility.GetDefaultFailureCallback(gameObject), true);
		}
	}

	public override void OnHide()
	{
		base.OnHide();

		// OnDestroy removes it too, so a dialog destroyed without being hidden still leaves no
		// callback on the store.
		StopObserving();
	}

	public override void OnPop()
	{
		base.OnPop();
	}

	private void UpdateState(ViewState newView)
	{
		UpdateState(newView, false);
	}

	private void UpdateViewsActiveState(ViewState viewState)
	{
		if (viewState == ViewState.CityTimerQuests)
		{
			cityView.SetActive(true);
			clanView.SetActive(false);
			noClanView.SetActive(false);
		}
		else
		{
			// Don't display the join clan if the player is in a clan or has an active timer quest from a clan
			bool isInClan = Singleton<GroupStore>.Instance.isInGroup;
			bool hasClanTimerQuest = Singleton<QuestStore>.Instance.clanTimerQuestOngoing > 0;
			bool hasClanSpecificData = isInClan || hasClanTimerQuest;

			cityView.SetActive(false);
			clanView.SetActive(hasClanSpecificData);
			noClanView.SetActive(!hasClanSpecificData);
		}
	}

	private void UpdateState(ViewState newView, bool forceUpdate)
	{
		// Tab toggles can fire for the tab already shown; skipping the rebuild then avoids
		// destroying and recreating every row.
		if (newView == currentView && !forceUpdate)
		{
			return;
		}

		currentView = newView;

		if (currentView == ViewState.CityTimerQuests)
		{
			RefreshCityQuests();
		}
		else if (currentView == ViewState.ClanTimerQuests)
		{
			RefreshClanQuests();
		}

		// Both tabs are refreshed so that each one's look follows the new currentView.
		RefreshTabs();
	}

	private void RefreshTabs()
	{
		cityTimerQuestTab.RefreshTab();
		clanTimerQuestTab.RefreshTab();
	}

	protected override void OnDestroy()
	{
		StopObserving();

		base.OnDestroy();
	}

	// We need to observe the store to update the quests, instead of replicating the logic for dealing with collecting
	private void StartObserving()
	{
		Singleton<DurationQuestStore>.Instance.observableQuestInfo.Observe(OnDurationQuestInfoUpdated);
	}

	private void StopObserving()
	{
		Singleton<DurationQuestStore>.Instance.observableQuestInfo.RemoveObservation(OnDurationQuestInfoUpdated);
	}

	// On update, the store is the source of truth, so we repopulate the views
	private void OnDurationQuestInfoUpdated()
	{
		if (currentView == ViewState.CityTimerQuests)
		{
			RefreshCityQuests();
		}
		else
		{
			RefreshClanQuests();
		}
	}

	private void RefreshCityQuests()
	{
		// Destroy refresh timer children
		int childCount = cityRefreshTimerMount.childCount;
		for (int i = childCount - 1; i >= 0; --i)
		{
			Transform child = cityRefreshTimerMount.GetChild(i);
			Destroy(child.gameObject);
		}

		// Destroy timer quest children
		childCount = cityQuestMount.childCount;
		for (int i = childCount - 1; i >= 0; --i)
		{
			Transform child = cityQuestMount.GetChild(i);
			Destroy(child.gameObject);
		}

		// Setup refresh timer
		CreateRefreshTimer(ViewState.CityTimerQuests, cityRefreshTimerMount);

		// Setup list of quests
		List<DurationQuest> quests = Singleton<DurationQuestStore>.Instance.QuestInfo.cityQuests;
		// A null list is treated like an empty one, and either shows the no-quests placeholder.
		int questCount = quests?.Count ?? 0;
		if (questCount > 0)
		{
			for (int i = 0; i < questCount; ++i)
			{
				CreateTimerQuestView(ViewState.CityTimerQuests, quests[i], cityQuestMount);
			}
		}
		else
		{
			CreateNoQuestsView(cityQuestMount);
		}

		// Runs after the rows are built, so a view is only turned on once its content is present.
		UpdateViewsActiveState(ViewState.CityTimerQuests);
	}

	private void RefreshClanQuests()
	{
		// Destroy refresh timer children
		int childCount = clanRefreshTimerMount.childCount;
		for (int i = childCount - 1; i >= 0; --i)
		{
			Transform child = clanRefreshTimerMount.GetChild(i);
			Destroy(child.gameObject);
		}

		// Destroy timer quest children
		childCount = clanQuestMount.childCount;
		for (int i = childCount - 1; i >= 0; --i)
		{
			Transform child = clanQuestMount.GetChild(i);
			Destroy(child.gameObject);
		}

		// Setup refresh timer
		CreateRefreshTimer(ViewState.ClanTimerQuests, clanRefreshTimerMount);

		// Setup list of quests
		List<DurationQuest> quests = Singleton<DurationQuestStore>.Instance.QuestInfo.clanQuests;
		int questCount = quests?.Count ?? 0;
		if (questCount > 0)
		{
			for (int i = 0; i < questCount; ++i)
			{
				CreateTimerQuestView(ViewState.ClanTimerQuests, quests[i], clanQuestMount);
			}
		}
		else
		{
			CreateNoQuestsView(clanQuestMount);
		}

		UpdateViewsActiveState(ViewState.ClanTimerQuests);
	}

	// Factory methods to create views
	private void CreateRefreshTimer(ViewState viewState, Transform parent)
	{
		TimerQuestRefreshTimerController newView = Instantiate(refreshTimerPrefab);
		// SetParent with false keeps the prefab's local layout values instead of its world
		// position.
		newView.transform.SetParent(parent, false);
		// Called after parenting, so the timer's first text update happens once it is in the
		// hierarchy.
		newView.StartTimerTracking(viewState);
	}

	private void CreateTimerQuestView(ViewState viewState, DurationQuest quest, Transform parent)
	{
		TimerQuestViewController newView = Instantiate(timerQuestViewPrefab);
		newView.transform.SetParent(parent, false);
		newView.SetupWithQuest(this, viewState, quest);
	}

	private void CreateNoQuestsView(Transform parent)
	{
		GameObject newView = Instantiate(noQuestsViewPrefab);
		newView.transform.SetParent(parent, false);
	}
}
