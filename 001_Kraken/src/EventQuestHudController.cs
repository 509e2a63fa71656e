/*
 * Drives the event-quest HUD. Each timed pass of ProcessQuestInfoQueue decides whether to hide,
 * swap or show the speech bubble from the queued QuestInfoData, and which competition driver's
 * info the view shows. DisplayQuestDriverInfo sets ActiveDriver and fills the
 * QuestInfoViewController in one of two ways: a live score progress bar with rank or tier, or a
 * reward expiry countdown, through DisplayTimerState, DisplayExpiryTimerState and
 * DisplayRewardTierRank. Tier and rank icons arrive through asynchronous asset callbacks, which
 * switch an image on only when an asset comes back. A click goes to the displayed bubble's driver,
 * the active driver or the first running driver, and otherwise opens the task list dialog.
 */
using System;
using System.Collections.Generic;

public class EventQuestHudController : BaseQuestHudController
{
	public QuestInfoViewController view;

	/// <summary>
	/// Typed view over the inherited activeDriver field; the getter yields null when the stored
	/// driver is not an EventQuestCompetitionDriver.
	/// </summary>
	public EventQuestCompetitionDriver ActiveDriver
	{
		set
		{
			activeDriver = value;
		}
		get
		{
			return activeDriver as EventQuestCompetitionDriver;
		}
	}

	/// <summary>
	/// Sets a default character name only when none is set yet, and does so before base enabling
	/// runs, so a name set earlier is kept.
	/// </summary>
	protected override void OnEnable()
	{
		if (currentCharacterName == null)
		{
			currentCharacterName = "Quest_Giver_Todd";
		}
		base.OnEnable();
	}

	/// <summary>
	/// Runs at most one of four exclusive branches per pass and then reschedules itself after
	/// questInfoProcessingInterval. The one exception is when the object is inactive in the
	/// hierarchy: it returns early and nothing is rescheduled here.
	/// </summary>
	protected override void ProcessQuestInfoQueue()
	{
		if (!base.gameObject.activeInHierarchy)
		{
			return;
		}
		// When the bubble may not be shown, the displayed content is put back in the queue before
		// dismissal so the message is not lost.
		if (!CanDisplaySpeechBubble())
		{
			if (speechBubbleController.DisplayedContent != null)
			{
				RequeueQuestInfo(speechBubbleController.DisplayedContent);
				DismissSpeechBubble();
			}
		}
		else if (HasQueuedQuestInfo() && speechBubbleController.DisplayedContent != null && speechBubbleController.DisplayedContent.infoType == QuestInfoData.Type.REWARD_PENDING)
		{
			// A reward-pending bubble gives way to queued info of any other type. The first
			// non-reward entry replaces it, and the reward message is requeued to show later. If
			// every queued entry is reward-pending, nothing changes.
			QuestInfoData nextInfo = questInfoQueue.Find((QuestInfoData qiq) => qiq.infoType != QuestInfoData.Type.REWARD_PENDING);
			if (nextInfo != null)
			{
				RequeueQuestInfo(speechBubbleController.DisplayedContent);
				DismissQuestInfo();
				questInfoQueue.Remove(nextInfo);
				DisplayQuestDriverInfo(nextInfo.driver);
				speechBubbleController.SetContent(nextInfo);
			}
		}
		else if (HasQueuedQuestInfo() && speechBubbleController.DisplayedContent == null)
		{
			// The bubble is empty, so the next queued item is taken. Driver info is switched only
			// when a different driver is displaying; if the same driver is displaying, its info
			// stays and only the bubble content changes.
			QuestInfoData questInfoData = DequeueQuestInfo();
			BaseQuestDriver driver = questInfoData.driver;
			if (activeDriver != null && activeDriver.IsDisplaying() && activeDriver != driver)
			{
				DismissDriverInfo();
				DisplayQuestDriverInfo(driver);
			}
			else if (activeDriver == null || !activeDriver.IsDisplaying())
			{
				DisplayQuestDriverInfo(driver);
			}
			speechBubbleController.SetContent(questInfoData);
		}
		else if (!HasQueuedQuestInfo() && runningDrivers.Count > 0 && activeDriver == null)
		{
			// With nothing queued and no active driver, fall back to the first running driver
			// whose competition has started and not ended, and show its info with the tracker set
			// to the running state.
			EventQuestCompetitionDriver competitionDriver = runningDrivers.Find((BaseQuestDriver rd) => (rd as EventQuestCompetitionDriver).CurrentCompetitionInstance != null && (rd as EventQuestCompetitionDriver).CurrentCompetitionInstance.started && !(rd as EventQuestCompetitionDriver).CurrentCompetitionInstance.ended) as EventQuestCompetitionDriver;
			if (competitionDriver != null)
			{
				DisplayQuestDriverInfo(competitionDriver);
				competitionDriver.OnTrackerTimerStateUpdate(TimerState.STATE_RUNNING);
			}
		}
		ResetTimedUpdate(questInfoProcessingInterval);
	}

	/// <summary>
	/// After the base display, the view is filled by case. With no competition or no user record,
	/// the view is cleared. A started, unended, non-endless competition gets the live progress
	/// timer. Otherwise pending rewards get the expiry countdown, and with no pending rewards the
	/// view is cleared. Pending rewards also add the tier or rank badge on top of whichever case
	/// was chosen.
	/// </summary>
	protected override void DisplayQuestDriverInfo(BaseQuestDriver driver)
	{
		base.DisplayQuestDriverInfo(driver);
		ActiveDriver = driver as EventQuestCompetitionDriver;
		ActiveDriver.Display();
		UserCompetition userCompetition = ActiveDriver.CurrentUserCompetition;
		CompetitionInstance competitionInstance = ActiveDriver.CurrentCompetitionInstance;
		if (competitionInstance == null || userCompetition == null)
		{
			view.Clean();
		}
		else
		{
			if (competitionInstance.started && !competitionInstance.ended && !competitionInstance.endless)
			{
				DisplayTimerState();
			}
			else if (userCompetition.HasRewardsPending())
			{
				DisplayExpiryTimerState();
			}
			else
			{
				view.Clean();
			}
			if (userCompetition.HasRewardsPending())
			{
				DisplayRewardTierRank();
			}
		}
	}

	/// <summary>
	/// Shows the badge for the reward of the first uncollected level, for the user's class. All
	/// rank widgets are hidden first. Score-threshold rewards show only a tier image once its asset
	/// loads. Rank-threshold rewards show the rank text at once (#N or Unknown) and an image when
	/// it loads.
	/// </summary>
	private void DisplayRewardTierRank()
	{
		UserCompetition userCompetition = ActiveDriver.CurrentUserCompetition;
		// Indexes uncollectedLevels[0]; this method is only called after HasRewardsPending()
		// returned true.
		CompetitionReward reward = ActiveDriver.CurrentCompetitionInstance.GetCompetitionReward(userCompetition.classId, userCompetition.uncollectedLevels[0]);
		view.competitionRankContainer.SetActive(false);
		view.competitionTierImage.gameObject.SetActive(false);
		view.competitionRankImage.gameObject.SetActive(false);
		view.competitionRankText.gameObject.SetActive(false);
		if (reward.thresholdType == CompetitionRewardThresholdType.SCORE_ABSOLUTE)
		{
			AssetBundleService.GetQuestRewardTierHUDAssetAsync(this, reward.properties.assetName, delegate(QuestRewardTierHUDAsset tierConfig)
			{
				if (tierConfig != null)
				{
					view.competitionRankContainer.SetActive(true);
					view.competitionTierImage.gameObject.SetActive(true);
					view.competitionTierImage.sprite = tierConfig.hudIcon;
				}
			}, true);
		}
		else if (reward.thresholdType == CompetitionRewardThresholdType.RANK)
		{
			view.competitionRankContainer.SetActive(true);
			view.competitionRankText.gameObject.SetActive(true);
			view.competitionRankText.text = (userCompetition.rank.HasValue ? string.Format((string)new LocalizedString("#{0}"), userCompetition.rank.Value) : ((string)new LocalizedString("Unknown")));
			AssetBundleService.GetQuestRewardTierHUDAssetAsync(this, reward.properties.assetName, delegate(QuestRewardTierHUDAsset tierConfig)
			{
				if (tierConfig != null)
				{
					view.competitionRankImage.gameObject.SetActive(true);
					view.competitionRankImage.sprite = tierConfig.hudIcon;
				}
			}, true);
		}
	}

	/// <summary>
	/// Sets the progress bar to span the current score tier. Unranked users see the reached tier's
	/// image; ranked users see the rank text and the matching rank reward image. The timer text is
	/// then bound to the driver's Tracker.
	/// </summary>
	private void DisplayTimerState()
	{
		UserCompetition userCompetition = ActiveDriver.CurrentUserCompetition;
		view.progressBarStyle.gameObject.SetActive(true);
		view.progressBarStyle.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_UPGRADING, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADING);
		view.progressBarText.gameObject.SetActive(false);
		view.timerIcon.gameObject.SetActive(true);
		int tierIndex;
		List<CompetitionReward> scoreRewards = new List<CompetitionReward>();
		List<CompetitionReward> rankRewards = new List<CompetitionReward>();
		ActiveDriver.CurrentCompetitionInstance.GetCompetitionRewardTiers(userCompetition, out tierIndex, scoreRewards, rankRewards);
		float progressMin = 0f;
		float progressMax = 0f;
		string tierAssetName = null;
		// Walks scoreRewards in list order, moving the previous upper bound into progressMin, and
		// stops at the first threshold above the score. Example: thresholds 100, 500 and 1000 with
		// score 620 give min 500, max 1000, and tierAssetName taken from the 500 reward.
		foreach (CompetitionReward scoreReward in scoreRewards)
		{
			progressMin = progressMax;
			progressMax = scoreReward.thresholdMin;
			if (scoreReward.thresholdMin > userCompetition.score)
			{
				break;
			}
			tierAssetName = ((scoreReward.properties != null) ? scoreReward.properties.assetName : null);
		}
		// progressMax is zero or less only when there are no score rewards or the last examined
		// threshold is not positive. In that case the upper bound becomes float.MaxValue.
		if (progressMax <= 0f)
		{
			progressMax = float.MaxValue;
		}
		view.progressBarStyle.Setup(progressMin, progressMax);
		view.progressBarStyle.SetProgress(userCompetition.score);
		view.competitionRankContainer.SetActive(false);
		view.competitionTierImage.gameObject.SetActive(false);
		view.competitionRankImage.gameObject.SetActive(false);
		view.competitionRankText.gameObject.SetActive(false);
		// Unranked users get the image of the highest score tier reached, if any; ranked users get
		// rank text instead.
		if (!userCompetition.rank.HasValue)
		{
			if (tierAssetName != null)
			{
				AssetBundleService.GetQuestRewardTierHUDAssetAsync(this, tierAssetName, delegate(QuestRewardTierHUDAsset tierConfig)
				{
					if (tierConfig != null)
					{
						view.competitionRankContainer.SetActive(true);
						view.competitionTierImage.gameObject.SetActive(true);
						view.competitionTierImage.sprite = tierConfig.hudIcon;
					}
				}, true);
			}
		}
		else
		{
			view.competitionRankContainer.SetActive(true);
			view.competitionRankText.gameObject.SetActive(true);
			view.competitionRankText.text = (userCompetition.rank.HasValue ? string.Format((string)new LocalizedString("#{0}"), userCompetition.rank.Value) : ((string)new LocalizedString("Unknown")));
			// Clears any earlier sprite; the rank image stays hidden until the matching reward's
			// asset loads.
			view.competitionRankImage.sprite = null;
			if (userCompetition.rank.HasValue)
			{
				// Takes the first rank reward whose range holds the rank, where a missing
				// thresholdMax means no upper bound. For example, rank 7 matches min 4 with max
				// 10, or min 4 with no max.
				foreach (CompetitionReward rankReward in rankRewards)
				{
					if (rankReward.thresholdMin <= userCompetition.rank.Value && (!rankReward.thresholdMax.HasValue || rankReward.thresholdMax.Value >= userCompetition.rank.Value))
					{
						string rankAssetName = ((rankReward.properties != null) ? rankReward.properties.assetName : null);
						AssetBundleService.GetQuestRewardTierHUDAssetAsync(this, rankAssetName, delegate(QuestRewardTierHUDAsset tierConfig)
						{
							if (tierConfig != null)
							{
								view.competitionRankImage.gameObject.SetActive(true);
								view.competitionRankImage.sprite = tierConfig.hudIcon;
							}
						}, true);
						break;
					}
				}
			}
		}
		view.timerDriver.gameObject.SetActive(true);
		view.timerDriver.Setup(ActiveDriver.Tracker, null);
	}

	/// <summary>
	/// The expiry container is shown even when there is no reward end date; the countdown starts
	/// only when rewardEndDate is set, with the timestamp converted through BaseUtility.
	/// </summary>
	private void DisplayExpiryTimerState()
	{
		view.competitionExpiryTimerContainer.SetActive(true);
		if (ActiveDriver.CurrentCompetitionInstance.rewardEndDate.HasValue)
		{
			view.competitionExpiryTimer.StartTicking(BaseUtility.TimestampToDateTime(ActiveDriver.CurrentCompetitionInstance.rewardEndDate.Value));
		}
	}

	/// <summary>
	/// Clears the view after the base dismissal so no competition widgets from the previous driver
	/// remain.
	/// </summary>
	protected override void DismissDriverInfo()
	{
		base.DismissDriverInfo();
		view.Clean();
	}

	/// <summary>
	/// Dismisses the bubble first, then checks DisplayedContent. The click goes to the first
	/// available target: the bubble content's driver, the active driver, the first running driver,
	/// or else the task list dialog.
	/// </summary>
	public override void OnDisplayClicked()
	{
		base.OnDisplayClicked();
		DismissSpeechBubble(true);
		if (speechBubbleController.DisplayedContent != null)
		{
			speechBubbleController.DisplayedContent.driver.OnClick();
		}
		else if (ActiveDriver != null)
		{
			ActiveDriver.OnClick();
		}
		else if (runningDrivers.Count > 0)
		{
			runningDrivers[0].OnClick();
		}
		else
		{
			KrakenScreenController.Instance.ShowDialog<TaskListDialogController>(new object[0]);
		}
	}
}
