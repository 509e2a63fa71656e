/*
 * Shows a dialog that lists the quests of one quest type as expandable cells, with section headers
 * placed among them. Setup stores the type and title. OnShow then sizes the title header, builds
 * the cells from the quest store's current quest info and starts observing it, so each later
 * quest-info change rebuilds the cells through OnQuestInfoUpdate. SetupCells replaces the content
 * view's children and then adds headers, waiting for the end of the frame while the dialog is
 * active. OnHide and OnDestroy stop the observation, and OnPop destroys the cells.
 */
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TaskDetailsDialogController : KrakenDialogController {

	public Text title;
	public ScrollRect scrollView;
	public GameObject contentView;
	public GameObject titleHeaderView;
	public GameObject rarityDisplay;

	public TaskInfoHeaderViewController taskInfoHeaderPrefab;
	public TaskInfoCityBriefViewController taskInfoCityBriefPrefab;
	private TaskInfoHeaderViewController firstHeader;
	private TaskInfoHeaderViewController secondHeader;

	/// <summary>
	/// Set by Setup and read by every switch below; while it is null, no cells or headers are built
	/// and the title header takes the 90-unit layout.
	/// </summary>
	private QuestType? _questType;

	#region Lifecycle

	protected override void OnDestroy() {
		StopObserving();

		base.OnDestroy();
	}

	private void StartObserving() {
		Singleton<QuestStore>.Instance.observableQuestInfo.Observe(OnQuestInfoUpdate);
	}

	private void StopObserving() {
		Singleton<QuestStore>.Instance.observableQuestInfo.RemoveObservation(OnQuestInfoUpdate);
	}

	#endregion

	#region BaseScreenController

	public override void OnShow() {
		base.OnShow();

		SetupTitleHeader();
		SetupCells();
		StartObserving();
	}

	public override void OnHide() {
		base.OnHide();

		StopObserving();
	}

	public override void OnPop() {
		Clean();

		base.OnPop();
	}

	/// <summary>
	/// Expects exactly two arguments, a boxed QuestType and the title string. The as casts give
	/// null instead of throwing, so a wrong first argument leaves _questType null.
	/// </summary>
	public override void Setup(params object[] args) {
		if (args.Length != 2) {
			Logging.LogError("{0}: 2 parameters expected [QuestType, title], got {1}", Logging.GetLogPrefix(this), args.Length);

			return;
		}

		_questType = args[0] as QuestType?;
		title.text = args[1] as string;

		switch (_questType) {
			case QuestType.CITY_QUEST:
				KrakenScreenController.Instance.toastOverlay.DismissCategory(ToastType.CityGoalComplete);

				break;
		}
	}

	public void OnQuestInfoUpdate() {
		SetupCells();
	}

	#endregion

	#region TaskDetailsDialogController

	public void Clean() {
		Logging.Log("{0}: Clean", Logging.GetLogPrefix(this));
		
		// Each brief cell runs its own Clean before it is destroyed, which releases its queried
		// assets and reward cells; headers are simply destroyed.
		foreach (Transform cellTransform in contentView.transform) {
			GameObject cellObject = cellTransform.gameObject;
			TaskInfoCityBriefViewController briefView = cellObject.GetComponent<TaskInfoCityBriefViewController>();
			if (briefView != null) {
				briefView.Clean();
			}
			GameObject.Destroy(cellObject);
		}
	}

	/// <summary>
	/// Replaces every child of the content view with one expandable brief cell per quest, in list
	/// order. An empty list also closes the dialog through OnBackButtonClicked, but Clean still
	/// runs, so the content ends up empty.
	/// </summary>
	public void SetupCellsWithQuest<T>(List<T> quests) where T : BaseQuest {
		if (quests.Count == 0) {
			OnBackButtonClicked();
		}

		Clean();

		for (int i = 0; i < quests.Count; i++) {
			T quest = quests[i];

			TaskInfoCityBriefViewController briefView = Instantiate<TaskInfoCityBriefViewController>(taskInfoCityBriefPrefab, contentView.transform, false);

			// Must be set before SetupWithQuest, because the cell reads expandable during setup to
			// decide its expanded state and its details button.
			briefView.expandable = true;

			briefView.SetupWithQuest<T>(quest);
		}
	}

	/// <summary>
	/// Only city, realm and story quests build cells here; the timer quest types get a header but
	/// no cells.
	/// </summary>
	public void SetupCells() {
		QuestInfo questInfo = Singleton<QuestStore>.Instance.observableQuestInfo.val;

		switch (_questType) {
			case QuestType.CITY_QUEST:
				SetupCellsWithQuest<CityQuest>(questInfo.cityQuests);

				break;
			case QuestType.REALM_QUEST:
				SetupCellsWithQuest<RealmQuest>(questInfo.realmQuests);

				break;
			case QuestType.STORY_QUEST:
				SetupCellsWithQuest<StoryQuest>(questInfo.storyQuests);

				break;
		}

		// We need to wait for a frame for the UI framework to fully layout the tasks.
		// Calling SetupSessionHeaders immediately will result in the cached size being 0.
		if (gameObject.activeSelf) {
			StartCoroutine(DelayedLayout());
		} else {
			// Coroutines cannot start on an inactive GameObject, so the headers are inserted at
			// once instead.
			SetupSessionHeaders();
		}
	}

	IEnumerator DelayedLayout() {
		yield return new WaitForEndOfFrame();

		SetupSessionHeaders();
	}

	/// <summary>
	/// For city quests, a "Current" header goes first and, when any other child follows it, a
	/// "Misc" header goes at index 2. With three quest cells the order becomes header, first quest,
	/// header, then the other two quests. Realm and timer quests get one top header with that
	/// timer's countdown, and story quests get none.
	/// </summary>
	public void SetupSessionHeaders() {
		switch (_questType) {
			case QuestType.CITY_QUEST:
				firstHeader = Instantiate<TaskInfoHeaderViewController>(taskInfoHeaderPrefab);
				InsertHeaderAtIndex(firstHeader, 0);
				firstHeader.Setup(string.Format((string)new LocalizedString("Current {0}"), SingletonBehaviour<StringContainerController>.Instance.taskStringContainer.GetTaskStrings(_questType).taskDefaultTitle), null);

				if (contentView.transform.childCount > 1) {
					secondHeader = Instantiate<TaskInfoHeaderViewController>(taskInfoHeaderPrefab);
					InsertHeaderAtIndex(secondHeader, 2);
					secondHeader.Setup(string.Format((string)new LocalizedString("Misc {0}"), SingletonBehaviour<StringContainerController>.Instance.taskStringContainer.GetTaskStrings(_questType).taskDefaultTitlePlural), null);
				}
				break;
			case QuestType.CITY_TIMER_QUEST:
				AbstractTimerTracker cityTimer = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.QUESTING_CITY_TIMER_QUEST_REFRESH);
				firstHeader = Instantiate<TaskInfoHeaderViewController>(taskInfoHeaderPrefab);
				InsertHeaderAtIndex(firstHeader, 0);
				firstHeader.Setup((string)new LocalizedString("Tasks refilled in "), cityTimer);

				break;
			case QuestType.CLAN_TIMER_QUEST:
				AbstractTimerTracker clanTimer = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.QUESTING_CLAN_TIMER_QUEST_REFRESH);
				firstHeader = Instantiate<TaskInfoHeaderViewController>(taskInfoHeaderPrefab);
				InsertHeaderAtIndex(firstHeader, 0);
				firstHeader.Setup((string)new LocalizedString("Tasks refilled in "), clanTimer);

				break;
			case QuestType.REALM_QUEST:
				AbstractTimerTracker realmTimer = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.QUESTING_REALM_QUEST_REFRESH);
				firstHeader = Instantiate<TaskInfoHeaderViewController>(taskInfoHeaderPrefab);
				InsertHeaderAtIndex(firstHeader, 0);
				firstHeader.Setup((string)new LocalizedString("Tasks refilled in "), realmTimer);

				break;
			case QuestType.STORY_QUEST:
				break;
		}
	}

	/// <summary>
	/// Parents the header without keeping its world position, so it follows the content view's
	/// layout, then moves it to the given slot; later siblings shift down by one.
	/// </summary>
	public void InsertHeaderAtIndex(TaskInfoHeaderViewController header, int index) {
		header.transform.SetParent(contentView.transform, false);
		header.transform.SetSiblingIndex(index);
	}

	/// <summary>
	/// The scroll view's top offset is set to minus the header height, so the list starts just
	/// below a 70-unit city header or a 90-unit header for other types.
	/// </summary>
	public void SetupTitleHeader() {
		RectTransform scrollViewRoot = scrollView.transform as RectTransform;
		RectTransform titleHeaderRoot = (titleHeaderView.transform as RectTransform);

		switch (_questType) {
			case QuestType.CITY_QUEST:
				rarityDisplay.gameObject.SetActive(false);

				titleHeaderRoot.sizeDelta = new Vector2(titleHeaderRoot.sizeDelta.x, 70);
				scrollViewRoot.offsetMax = new Vector2(scrollViewRoot.offsetMax.x, -70);

				break;
			default:
				rarityDisplay.gameObject.SetActive(true);

				titleHeaderRoot.sizeDelta = new Vector2(titleHeaderRoot.sizeDelta.x, 90);
				scrollViewRoot.offsetMax = new Vector2(scrollViewRoot.offsetMax.x, -90);

				break;
		}
	}

	#endregion

	#region Unity Button

	public override void OnBackButtonClicked() {
		AudioController.Instance.PlayInterfaceGenericBack();

		KrakenScreenController.Instance.HideDialog<TaskDetailsDialogController>();
	}

	#endregion
}
