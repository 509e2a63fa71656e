/*
 * Fills one quest panel with its description, rarity styling, action buttons, reward rows and a
 * timer display. SetupWithQuest stores the dialog, view state and quest, then hands control to the
 * active tracker for the quest's instance id. The tracker's state callback switches between the
 * duration preview, a running progress bar with countdown, and the completed view that shows only
 * collect. While a tutorial runs, a state trigger holding the quest id and a state code is
 * re-registered each time the actions are rebuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Controller used to populate a timer quest panel
public class TimerQuestViewController : MonoBehaviour
{
	[Header("Info")]
	public TextMeshProUGUI description;

	[Header("Progress")]
	public GameObject progressView;
	public TimerQuestProgressBarController progressController;
	public GameObject progressBar;
	public LayoutGroup timerLayoutGroup;

	public GameObject completeView;
	public TextMeshProUGUI counter;
	public TextMeshProUGUI complete;
	public Outline iconStroke;

	[Header("Actions")]
	public GameObject actionsView;
	public GameObject startButton;
	public GameObject disabledStartButton;
	public GameObject collectButton;
	public RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver;

	[Header("Rewards")]
	public Transform rewardsMount;
	public ItemCountController rewardPrefab;

	[Header("Rarity indicators")]
	public Image rarityBackground;

	[Header("Tutorial")]
	public TutorialUIItem tutorialUIItem;
	public TutorialUIItem tutorialStartItem;
	public TutorialUIItem tutorialBlockedItem;
	public TutorialUIItem tutorialCollectItem;

	private TwoIntTutorialTrigger _stateTrigger = null;
	/// <summary>
	/// Built lazily with both parameters at -1; parameter 1 later holds the quest id and parameter
	/// 2 the state code set in SetupActions.
	/// </summary>
	protected TwoIntTutorialTrigger stateTrigger
	{
		get
		{
			if (_stateTrigger == null)
			{
				_stateTrigger = new TwoIntTutorialTrigger();
				_stateTrigger.triggerType = TutorialTrigger.TriggerType.ADVENTURE_STATE_TRIGGER;
				_stateTrigger.intParameter1 = -1;
				_stateTrigger.intParameter2 = -1;
			}

			return _stateTrigger;
		}
	}

	private TimerQuestDialogController controller;
	private TimerQuestDialogController.ViewState viewState;
	private DurationQuest quest;

	public void SetupWithQuest(TimerQuestDialogController controller, TimerQuestDialogController.ViewState viewState, DurationQuest quest)
	{
		// Releases assets queried for an earlier setup, since the same panel can be set up again
		// with another quest.
		AssetStore.Instance.ClearQueriedAssets(this);

		// Observers of the previous quest's tracker are removed while its fields still name it.
		if (this.quest != null)
		{
			StopTimerTracking();
		}

		this.controller = controller;
		this.viewState = viewState;
		this.quest = quest;

		if (TutorialController.RunningInstance != null)
		{
			// Reading stateTrigger creates the trigger, which is what lets SetupActions register
			// it; with no running tutorial _stateTrigger stays null and no trigger is ever added.
			stateTrigger.intParameter1 = quest.questId.Value;

			if (TutorialController.RunningInstance != null && tutorialUIItem != null)
			{
				// Names embed the quest id, e.g. quest 7 gives
				// "TimerQuestViewController-7-StartBtn", so each panel's buttons can be told
				// apart.
				tutorialUIItem.SetTutorialItemName(string.Format("TimerQuestViewController-{0}", quest.questId.Value));
				tutorialStartItem.SetTutorialItemName(string.Format("TimerQuestViewController-{0}-StartBtn", quest.questId.Value));
				tutorialBlockedItem.SetTutorialItemName(string.Format("TimerQuestViewController-{0}-BlockedBtn", quest.questId.Value));
				tutorialCollectItem.SetTutorialItemName(string.Format("TimerQuestViewController-{0}-CollectBtn", quest.questId.Value));
			}
		}

		SetRarityElements(controller, quest);

		SetupInfo(quest);
		SetupActions(quest);
		SetupRewards(quest.rewards);
		// Tracking starts last because the state and tick callbacks read quest and viewState and
		// rebuild the actions.
		StartTimerTracking(quest);
	}

	private void Cleanup()
	{
		AssetStore.Instance.ClearQueriedAssets(this);

		if (TutorialController.RunningInstance != null && _stateTrigger != null)
		{
			SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(_stateTrigger);
		}

		StopTimerTracking();
	}

	/// <summary>
	/// One stroke color from the dialog's shared rarity asset is applied to every outlined text and
	/// the icon outline.
	/// </summary>
	private void SetRarityElements(TimerQuestDialogController controller, DurationQuest quest)
	{
		TimerQuestRarityAsset rarityAsset = controller.rarityAsset;

		rarityBackground.sprite = rarityAsset.BackgroundForQuest(quest);
		Color strokeColor = rarityAsset.StrokeForQuest(quest);
		description.outlineColor = strokeColor;
		counter.outlineColor = strokeColor;
		iconStroke.effectColor = strokeColor;
		complete.outlineColor = strokeColor;
	}

	private void OnDisable()
	{
		Cleanup();
	}

	private void OnDestroy()
	{
		Cleanup();
	}

	private void StartTimerTracking(DurationQuest quest)
	{
		TimerTrackingController timerController = SingletonBehaviour<TimerTrackingController>.Instance;

		AbstractTimerTracker tracker;
		if (viewState == TimerQuestDialogController.ViewState.CityTimerQuests)
		{
			// Keyed by the quest's instance id, the same key TimerQuestProgressBarController uses,
			// so the bar and this countdown follow one timer.
			tracker = timerController.GetTracker(TimerType.QUESTING_CITY_DURATION_QUEST_ACTIVE, quest.id);
		}
		else if (viewState == TimerQuestDialogController.ViewState.ClanTimerQuests)
		{
			tracker = timerController.GetTracker(TimerType.QUESTING_CLAN_DURATION_QUEST_ACTIVE, quest.id);
		}
		else
		{
			tracker = null;
		}

		if (tracker != null)
		{
			tracker.ObserveState(OnTimerStateUpdate, true);
			tracker.ObserveTicks(OnTimerTickUpdate);
		}
	}

	private void StopTimerTracking()
	{
		// The tracker is looked up again from the stored view state and quest rather than kept;
		// the null check skips removal when no TimerTrackingController instance exists.
		TimerTrackingController timerController = SingletonBehaviour<TimerTrackingController>.Instance;
		if (timerController != null)
		{
			AbstractTimerTracker tracker;
			if (viewState == TimerQuestDialogController.ViewState.CityTimerQuests)
			{
				tracker = timerController.GetTracker(TimerType.QUESTING_CITY_DURATION_QUEST_ACTIVE, quest.id);
			}
			else if (viewState == TimerQuestDialogController.ViewState.ClanTimerQuests)
			{
				tracker = timerController.GetTracker(TimerType.QUESTING_CLAN_DURATION_QUEST_ACTIVE, quest.id);
			}
			else
			{
				tracker = null;
			}

			if (tracker != null)
			{
				tracker.RemoveStateObservation(OnTimerStateUpdate);
				tracker.RemoveTickObservation(OnTimerTickUpdate);
			}
		}
	}

	private void SetupInfo(DurationQuest quest)
	{
		description.text = quest.quest.description;
	}

	private void SetupActions(DurationQuest quest)
	{
		bool actionVisible = false;

		bool questSlotsRemainingOpen = GetQuestSlotsRemaining() > 0;
		if (TutorialController.RunningInstance != null && _stateTrigger != null)
		{
			SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(_stateTrigger);
			// The trigger is removed, given its new code and added back. Codes: 3 collectable, 2
			// started, 1 startable with a free slot, 0 otherwise; collectable wins when several
			// flags hold.
			stateTrigger.intParameter2 = 0;

			if (quest.Collectable)
			{
				stateTrigger.intParameter2 = 3;
			}
			else if (quest.Started)
			{
				stateTrigger.intParameter2 = 2;
			}
			else if (quest.Startable && questSlotsRemainingOpen)
			{
				stateTrigger.intParameter2 = 1;
			}

			SingletonBehaviour<TutorialController>.Instance.AddTrigger(_stateTrigger);
		}

		// Startable quests show the live start button while a slot is free and the disabled one
		// otherwise; actionsView hides when no button is shown.
		actionVisible |= SetupActionButton(startButton, quest.Startable && questSlotsRemainingOpen);
		actionVisible |= SetupActionButton(disabledStartButton, quest.Startable && !questSlotsRemainingOpen);
		actionVisible |= SetupActionButton(collectButton, quest.Collectable);

		actionsView.SetActive(actionVisible);
	}

	/// <summary>
	/// Used once the timer is finished or cleaned: only collect shows, whatever the quest flags
	/// say, and the tutorial trigger is left as it was.
	/// </summary>
	private void SetupActionsForCollect()
	{
		bool actionVisible = false;

		actionVisible |= SetupActionButton(startButton, false);
		actionVisible |= SetupActionButton(disabledStartButton, false);
		actionVisible |= SetupActionButton(collectButton, true);

		actionsView.SetActive(actionVisible);
	}

	private void SetupRewards(List<Reward> rewards)
	{
		// Clean ourselves up before we bind new values
		CleanRewards();

		// Instantiate new reward rows for the rewards
		foreach (Reward reward in rewards)
		{
			ItemCountController rewardController = Instantiate(rewardPrefab, rewardsMount, false);
			rewardController.SetupForReward(reward, positiveZero: true);
		}
	}

	private void CleanRewards()
	{
		// Destroy takes effect at the end of the frame, so the children being enumerated stay in
		// place during the loop.
		foreach (Transform child in rewardsMount.transform)
		{
			GameObject childObject = child.gameObject;
			ItemCountController childController = childObject.GetComponent<ItemCountController>();
			if (childController != null)
			{
				childController.Clean();
			}

			Destroy(childObject);
		}
	}

	// Helper to get the quest slots remaining with the timer quests
	private int GetQuestSlotsRemaining()
	{
		// None yields 0 slots, which makes a startable quest show the disabled start button.
		if (viewState == TimerQuestDialogController.ViewState.CityTimerQuests)
		{
			return Singleton<DurationQuestStore>.Instance.QuestInfo.CityQuestSlotsRemaining;
		}
		else if (viewState == TimerQuestDialogController.ViewState.ClanTimerQuests)
		{
			return Singleton<DurationQuestStore>.Instance.QuestInfo.ClanQuestSlotsRemaining;
		}

		return 0;
	}

	private void OnTimerStateUpdate(TimerState state)
	{
		if (state == TimerState.STATE_RUNNING)
		{
			// Running: the bar is shown, centered and re-bound to this quest's tracker, the
			// actions are rebuilt, and the countdown is drawn now instead of on the next tick.
			progressView.SetActive(true);
			SetProgressBarActive(true);
			progressController.Setup(viewState, quest.id);
			completeView.SetActive(false);
			SetupActions(quest);

			OnTimerTickUpdate();
		}
		else if (state == TimerState.STATE_FINISHED || state == TimerState.STATE_CLEANED)
		{
			progressView.SetActive(false);
			completeView.SetActive(true);
			SetupActionsForCollect();
		}
		else // TimerState.STATE_READY
		{
			// Any other state is treated as ready: the bar is hidden and left-aligned, and the
			// counter shows the full duration instead of a countdown.
			progressView.SetActive(true);
			SetProgressBarActive(false);
			completeView.SetActive(false);
			DisplayDuration();
		}
	}

	private void SetProgressBarActive(bool active)
	{
		progressBar.SetActive(active);
		
		if (active)
		{
			timerLayoutGroup.childAlignment = TextAnchor.MiddleCenter;
		}
		else
		{
			timerLayoutGroup.childAlignment = TextAnchor.MiddleLeft;
		}
	}

	private void DisplayDuration()
	{
		if (quest.duration != null)
		{
			// duration is in seconds, e.g. 5400 becomes a span of 1 hour 30 minutes before
			// formatting.
			int seconds = quest.duration.Value;
			TimeSpan durationTime = TimeSpan.FromSeconds(seconds);
			counter.text = KrakenUtility.FormatAbbreviatedTimeSpan(durationTime);
		}
		else
		{
			counter.text = new LocalizedString("--");
		}
	}

	private void OnTimerTickUpdate()
	{
		if (counter != null)
		{
			// Without both dates the counter keeps its current text, such as the duration shown
			// while ready.
			if (quest.startDate != null && quest.completionDate != null)
			{
				int questCompletionTime = quest.completionDate.Value;
				TimeSpan timeLeft = Singleton<TimeSyncStore>.Instance.TimeRemained(questCompletionTime);

				counter.text = KrakenUtility.FormatAbbreviatedTimeSpan(timeLeft);
			}
		}
	}

	private bool SetupActionButton(GameObject button, bool condition)
	{
		// A missing button returns false, so it never makes actionsView visible.
		if (button != null)
		{
			button.SetActive(condition);

			return condition;
		}

		return false;
	}

	public void OnStartQuest()
	{
		DurationQuestService.StartQuest(gameObject, quest);
	}

	public void OnCollectQuest()
	{
		DurationQuestService.CollectQuest(gameObject, quest, rewardBurstingDriver);
	}
}
