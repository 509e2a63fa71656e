/*
 * Runs the story-quest HUD on a timed queue pass that has no reward-message preemption. If the
 * bubble may not show, it hides the bubble and requeues the message. If the bubble is empty, it
 * shows the next queued message. Otherwise it falls back to a running quest that is started and
 * not completed. Each pass reschedules itself unless the object is inactive.
 */
using System;

public class StoryQuestHudController : BaseQuestHudController
{
	private StoryQuestDriverFactory storyQuestDriverFactory;

	public StoryQuestDriver ActiveDriver
	{
		set
		{
			activeDriver = value;
		}
		get
		{
			return activeDriver as StoryQuestDriver;
		}
	}

	protected override void ProcessQuestInfoQueue()
	{
		if (!base.gameObject.activeInHierarchy)
		{
			return;
		}
		if (!CanDisplaySpeechBubble())
		{
			if (speechBubbleController.DisplayedContent != null)
			{
				RequeueQuestInfo(speechBubbleController.DisplayedContent);
				DismissSpeechBubble();
			}
		}
		else if (HasQueuedQuestInfo() && speechBubbleController.DisplayedContent == null)
		{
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
			StoryQuestDriver storyQuestDriver = runningDrivers.Find((BaseQuestDriver rd) => (rd as StoryQuestDriver).CurrentQuest != null && (rd as StoryQuestDriver).CurrentQuest.started && !(rd as StoryQuestDriver).CurrentQuest.completed) as StoryQuestDriver;
			if (storyQuestDriver != null)
			{
				DisplayQuestDriverInfo(storyQuestDriver);
				// Re-runs OnQuestUpdate with the driver's unchanged snapshot after showing it, so
				// its queue cleanup and refresh steps run again.
				storyQuestDriver.OnQuestUpdate(storyQuestDriver.CurrentQuest);
			}
		}
		ResetTimedUpdate(questInfoProcessingInterval);
	}

	/// <summary>
	/// Routes the click after dismissing the bubble: to the bubble content's driver, then the
	/// active driver, then the first running driver. With none of these, nothing happens.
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
		else
		{
			if (runningDrivers.Count <= 0)
			{
				return;
			}
			runningDrivers[0].OnClick();
		}
	}
}
