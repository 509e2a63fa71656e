/*
 * Fills one quest cell from a quest: title, description, icons, progress bar, swipe pages, a row
 * of reward cells, and start, collect and cancel buttons. SetupWithQuest is the entry point. It
 * releases the assets queried for the previous quest, then either shows an empty state or runs
 * SetupWithBaseQuest, which ends with SetupDetailWithQuest building the rewards and actions. The
 * start, cancel and collect handlers call the quest services and redraw the same quest on success.
 * Subclasses can change the reward cap, the padding views and any virtual step.
 */
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TaskInfoViewController : MonoBehaviour {

	/// <summary>
	/// Caps how many rewards SetupRewards shows; a negative value shows them all.
	/// </summary>
	protected virtual int MAX_REWARDS_TO_SHOW { get {
			return 3;
		}
	}

	public GameObject defaultInfoView;

	public Image characterIcon;

	public Image taskIcon;
	public Image taskBackground;
	public Text taskTitleText;
	public Text taskSubtitleText;

	public ScrollViewController swipeView;
	public ScrollRect swipeViewScrollRect;

	public GameObject progressBarView;
	public ProgressBarStyleController taskProgressBar;
	public ProgressBarTimerDriver taskProgressDriver;
	public Text taskPartText;
	public Text taskDescriptionText;
	public GameObject rewardsView;
	public Text rewardsTitleText;
	public ItemCountController taskRewardPrefab;

	public GameObject rewardsExpiryView;
	public Text rewardsExpiryText;
	public Image rewardsExpiryClockIcon;
	public Text rewardsExpiryTimeText;

	public Button viewDetailsButton;
	public Image viewDetailsIcon;

	public GameObject actionsView;
	public Button collectButton;
	public RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver;
	public Button startButton;
	public Button cancelButton;

	/// <summary>
	/// The quest currently shown, which the button handlers act on and redraw.
	/// </summary>
	protected BaseQuest _quest;

	public virtual void OnEnable() {
	}

	/// <summary>
	/// Releases the assets this cell queried from the asset store whenever the cell is disabled.
	/// </summary>
	public virtual void OnDisable() {
		AssetStore.Instance.ClearQueriedAssets(this);
	}

	/// <summary>
	/// forceUpdate is true when the incoming quest differs from the shown one by nullness, type or
	/// instance id. Redrawing the same quest therefore keeps the swipe view on its current page.
	/// </summary>
	public virtual void SetupWithQuest<T>(T quest) where T : BaseQuest {
		bool forceUpdate = (_quest == null || quest == null || _quest.GetQuestType() != quest.GetQuestType() || _quest.questInstanceId != quest.questInstanceId);

		AssetStore.Instance.ClearQueriedAssets(this);

		_quest = quest;

		if (quest == null) {
			SetupEmpty();

			// With no separate character icon, the quest-giver art for an empty cell is loaded
			// into the task icon.
			if (characterIcon == null) {
				SetCharacterIcon(taskIcon, quest, typeof(T));
			}

		} else {
			SetupWithBaseQuest(quest, forceUpdate);
		}

		// SetCharacterIcon does nothing when characterIcon is null.
		SetCharacterIcon(characterIcon, quest, typeof(T));
	}

	/// <summary>
	/// A null quest gives an empty reward list, so the rewards row holds just its two padding
	/// views, and the actions are hidden.
	/// </summary>
	protected virtual void SetupDetailWithQuest(BaseQuest quest) {
		SetupRewards(quest != null ? quest.rewards : new List<Reward>());
		if (quest != null) {
			SetupActions(quest);
		} else {
			actionsView.SetActive(false);
		}
	}

	protected virtual void SetupEmpty() {
		taskTitleText.text = (string)new LocalizedString("No task available!");

		taskTitleText.gameObject.SetActive(false);

		viewDetailsButton.gameObject.SetActive(false);

		swipeView.gameObject.SetActive(false);

		// Passes null on, so SetupDetailWithQuest must cope with a null quest here.
		SetupDetailWithQuest(null);
	}

	/// <summary>
	/// The view-details button starts hidden; city quests show it only while the quest is neither
	/// completed nor awaiting reward collection.
	/// </summary>
	protected virtual void SetupWithBaseQuest(BaseQuest quest, bool forceUpdate) {
		QuestAssetContainer questAssets = AssetStore.Instance.GetQuestAssets(this);

		if (viewDetailsButton != null) {
			viewDetailsButton.gameObject.SetActive(false);
		}

		if (quest.GetType() == typeof(CityQuest)) {
			viewDetailsButton.gameObject.SetActive(!quest.completed && !quest.rewardsPending);

			taskDescriptionText.text = quest.visibleLevelDescription;
		} else if (quest.GetType() == typeof(StoryQuest)) {
			taskDescriptionText.text = quest.visibleLevelDescription;

			// For example, visibleLevel 2 and maxLevel 5 give "Part 2 of 5:".
			taskPartText.text = string.Format((string)new LocalizedString("Part {0} of {1}:"), quest.visibleLevel, quest.maxLevel);

			// Uses the story properties' own task title when present, otherwise the default title
			// for this quest's type.
			if (((StoryQuest)quest).properties.taskTypeTitle != null) {
				taskTitleText.text = ((StoryQuest)quest).properties.taskTypeTitle;
			} else {
				taskTitleText.text = SingletonBehaviour<StringContainerController>.Instance.taskStringContainer.GetTaskStrings(quest).taskDefaultTitle;
			}
		}

		BaseQuestProperties questProperties = quest.GetProperties();

		if (taskIcon != null) {
			if (questProperties == null || string.IsNullOrEmpty(questProperties.assetName)) {
				taskIcon.gameObject.SetActive(false);
			} else {
				taskIcon.gameObject.SetActive(true);

				taskIcon.sprite = questAssets.GetQuestIcon(questProperties.assetName);
			}
		}

		if (taskBackground != null) {
			string questBackgroundAssetName = null;

			if(questProperties != null && !string.IsNullOrEmpty(questProperties.backgroundAssetName)) {
				questBackgroundAssetName = questProperties.backgroundAssetName;
			}
		}

		// The progress bar is shown only for a started quest that is neither completed nor
		// awaiting reward collection.
		if (quest.started && !quest.completed && !quest.rewardsPending) {
			taskProgressBar.gameObject.SetActive(true);
			taskProgressBar.SetDisplayStyle(ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_INT);
			taskProgressBar.Setup(quest.visibleRequiredScore.Value);
			taskProgressBar.SetProgress(quest.visibleScore);
		}

		taskSubtitleText.text = quest.title;

		if (rewardsExpiryView != null) {
			rewardsExpiryView.SetActive(false);
		}

		// Resets the swipe view to hidden and unscrollable before the branches below set its
		// state. Pending rewards show page 1 with scrolling still off. A started quest shows it
		// scrollable with its page indicator and moves to page 0 only on forceUpdate. A quest not
		// yet started goes to page 0.
		if (swipeView != null) {
			swipeView.gameObject.SetActive(false);
			swipeViewScrollRect.enabled = false;
			swipeView.pageIndicator.gameObject.SetActive(false);
		}
		if (quest.rewardsPending) {
			if (swipeView != null) {
				swipeView.gameObject.SetActive(true);
				swipeView.SetCurrentPage(1);
			}
			if (rewardsTitleText != null) {
				rewardsTitleText.text = (string)new LocalizedString("Quest Complete!");
			}
			if (rewardsExpiryView != null) {
				rewardsExpiryView.SetActive(true);
			}
		} else if (quest.started) {
			if (swipeView != null) {
				swipeView.gameObject.SetActive(true);
				if (forceUpdate) {
					swipeView.SetCurrentPage(0);
				}
				swipeViewScrollRect.enabled = true;
				swipeView.pageIndicator.gameObject.SetActive(true);
			}
			if (rewardsTitleText != null) {
				rewardsTitleText.text = (string)new LocalizedString("Quest Rewards");
			}
		} else {
			swipeView.SetCurrentPage(0);
		}

		SetupDetailWithQuest(quest);
	}

	/// <summary>
	/// Returns a spacer for each end of the rewards row, at least 10 units wide; with equal
	/// flexible width on both ends, they share the spare width evenly, so the rewards sit centered.
	/// </summary>
	protected virtual GameObject CreateRewardPadding() {
		GameObject paddingView = new GameObject();
		LayoutElement le = paddingView.AddComponent<LayoutElement>();
		le.minWidth = le.preferredWidth = 10.0f;
		le.flexibleWidth = 200.0f;

		return paddingView;
	}

	public void Clean() {
		AssetStore.Instance.ClearQueriedAssets(this);

		ClearRewardCells();
	}

	/// <summary>
	/// Cleans each reward cell before destroying it; padding views have no ItemCountController and
	/// are only destroyed.
	/// </summary>
	protected void ClearRewardCells() {
		foreach (Transform rewardCellTransform in rewardsView.transform) {
			GameObject rewardObject = rewardCellTransform.gameObject;
			ItemCountController rewardController = rewardObject.GetComponent<ItemCountController>();
			if (rewardController != null) {
				rewardController.Clean();
			}
			GameObject.Destroy(rewardObject);
		}
	}

	/// <summary>
	/// Rebuilds the rewards row as leading padding, up to MAX_REWARDS_TO_SHOW reward cells, then
	/// trailing padding. With the default cap of 3 and five rewards, the row holds three cells
	/// between the two spacers.
	/// </summary>
	protected void SetupRewards(List<Reward> rewards) {
		ShowRewardExpiry(null);

		ClearRewardCells();

		GameObject scrollPaddingView = CreateRewardPadding();
		scrollPaddingView.transform.SetParent(rewardsView.transform, false);

		int numRewards;
		if (MAX_REWARDS_TO_SHOW >= 0) {
			numRewards = Mathf.Min(MAX_REWARDS_TO_SHOW, rewards.Count);
		} else {
			numRewards = rewards.Count;
		}

		for (int i = 0; i < numRewards; i++) {
			Reward reward = rewards[i];

			ItemCountController rewardController = Instantiate<ItemCountController>(taskRewardPrefab, rewardsView.transform, false);
			
			rewardController.SetupForReward(reward, true);

			rewardController.transform.localScale = Vector3.one;
		}

		GameObject trailingPaddingView = CreateRewardPadding();
		trailingPaddingView.transform.SetParent(rewardsView.transform, false);
	}

	/// <summary>
	/// Shows each button that exists according to its quest flag, and shows the actions view if any
	/// of those buttons is shown. For a quest that is only awaiting collection, just the collect
	/// button and the view appear.
	/// </summary>
	protected void SetupActions(BaseQuest quest) {
		bool shouldShow = false;

		if (startButton != null) {
			startButton.gameObject.SetActive(quest.startable);
			shouldShow |= quest.startable;
		}

		if (collectButton != null) {
			collectButton.gameObject.SetActive(quest.rewardsPending);
			shouldShow |= quest.rewardsPending;
		}

		if (cancelButton != null) {
			cancelButton.gameObject.SetActive(quest.cancellable);
			shouldShow |= quest.cancellable;
		}

		actionsView.SetActive(shouldShow);
	}

	/// <summary>
	/// The asset name comes from the properties only when type is CityQuest or StoryQuest and the
	/// quest casts to it; any other case passes a null name. The type is the generic argument, not
	/// the quest's runtime type.
	/// </summary>
	protected void SetCharacterIcon(Image iconContainer, BaseQuest quest, Type type) {
		if (iconContainer != null) {
			string questGiverAssetName = null;

			if (type == typeof(CityQuest)) {
				CityQuest cQuest = quest as CityQuest;
				if (cQuest != null && !string.IsNullOrEmpty(cQuest.properties.questGiverAsset)) {
					questGiverAssetName = cQuest.properties.questGiverAsset;
				}
			} else if (type == typeof(StoryQuest)) {
				StoryQuest sQuest = quest as StoryQuest;
				if (sQuest != null && !string.IsNullOrEmpty(sQuest.properties.questGiverAsset)) {
					questGiverAssetName = sQuest.properties.questGiverAsset;
				}
			}

			AssetBundleService.GetStoryCharacterAssetAsync(this, questGiverAssetName, (StoryCharacterAsset loadedAsset) => {
				OnStoryCharacterAssetLoaded(iconContainer, loadedAsset);
			}, true);
		}
	}

	private void OnStoryCharacterAssetLoaded(Image iconContainer, StoryCharacterAsset loadedAsset){
		iconContainer.gameObject.SetActive(true);

		iconContainer.sprite = loadedAsset.questIcon;
	}

	/// <summary>
	/// A null date hides the expiry view. Otherwise, while the time left from the time sync store
	/// is positive, the view shows "Expires" with a formatted countdown and a clock; at zero or
	/// below it shows "Expired" without them.
	/// </summary>
	public void ShowRewardExpiry(int? rewardExpiredDate) {
		if (rewardsExpiryView == null) {
			return;
		}

		if (!rewardExpiredDate.HasValue) {
			rewardsExpiryView.SetActive(false);
		} else {
			rewardsExpiryView.SetActive(true);

			TimeSpan remainedTime = Singleton<TimeSyncStore>.Instance.TimeRemained(rewardExpiredDate.Value);
			if (remainedTime.TotalSeconds > 0) {
				rewardsExpiryText.text = (string)new LocalizedString("Expires");
				rewardsExpiryTimeText.text = KrakenUtility.FormatAbbreviatedTimeSpan(remainedTime, true, 0);

				rewardsExpiryClockIcon.gameObject.SetActive(true);
				rewardsExpiryTimeText.gameObject.SetActive(true);
			} else {
				rewardsExpiryText.text = (string)new LocalizedString("Expired");

				rewardsExpiryClockIcon.gameObject.SetActive(false);
				rewardsExpiryTimeText.gameObject.SetActive(false);
			}
		}
	}

	public virtual void OnViewDetails() {
		AudioController.Instance.PlayInterfaceTasksViewDetailsButton();
	}

	public virtual void OnStartQuest() {
		AudioController.Instance.PlayInterfaceTasksStartButton();

		// The success callback stops the activity indicator and then redraws the quest with
		// forceUpdate true.
		ActivityIndicatorController.StartActivityIndicator(this.gameObject);

		QuestManager.StartQuest(_quest,
			(JObject data) => {
				ActivityIndicatorController.StopActivityIndicator(this.gameObject);

				SetupWithBaseQuest(_quest, true);
			},
			KrakenUtility.GetDefaultFailureCallback(this.gameObject));
	}

	public virtual void OnCancelQuest() {
		AudioController.Instance.PlayInterfaceTasksCancelButton();

		ActivityIndicatorController.StartActivityIndicator(this.gameObject);

		QuestManager.CancelQuest(_quest,
			(JObject data) => {
				ActivityIndicatorController.StopActivityIndicator(this.gameObject);

				SetupWithBaseQuest(_quest, true);
			},
			KrakenUtility.GetDefaultFailureCallback(this.gameObject));
	}

	public virtual void OnCollectQuest() {
		AudioController.Instance.PlayInterfaceTasksCollectButton();

		// On success the quest is redrawn; on failure the default failure handling runs and the
		// quest list is requested again.
		QuestService.CollectQuest(this.gameObject, _quest, rewardBurstingDriver, () => {
			SetupWithBaseQuest(_quest, true);
		},
		(JObject data, string message) => {
			KrakenUtility.GetDefaultFailureCallback(this.gameObject)(data, message);

			QuestManager.GetQuests(null, KrakenUtility.GetDefaultFailureCallback(null, null, null, true), true);
		});
	}
}
