/*
 * Keeps one StoryQuestDriver per story quest instance id in sync with QuestStore. Each quest-info
 * change creates and registers drivers for new ids, passes every quest its latest snapshot, and
 * removes drivers whose ids no longer appear.
 */
using System.Collections.Generic;

public class StoryQuestDriverFactory : BaseQuestDriverFactory
{
	public override void StartFactory(BaseQuestHudController controller)
	{
		base.StartFactory(controller);
		QuestStore.Instance.observableQuestInfo.Observe(OnQuestsUpdate);
		OnQuestsUpdate();
	}

	public void OnQuestsUpdate()
	{
		HashSet<int> hashSet = new HashSet<int>();
		foreach (StoryQuest storyQuest in QuestStore.Instance.questInfo.storyQuests)
		{
			BaseQuestDriver val = null;
			if (!activeDrivers.TryGetValue(storyQuest.questInstanceId, out val))
			{
				val = new StoryQuestDriver();
				controller.AddDriver(val);
				activeDrivers[storyQuest.questInstanceId] = val;
			}
			((StoryQuestDriver)val).OnQuestUpdate(storyQuest);
			hashSet.Add(storyQuest.questInstanceId);
		}
		// Iterates over a copy of the keys because entries are removed from activeDrivers inside
		// the loop.
		foreach (int item in new List<int>(activeDrivers.Keys))
		{
			if (!hashSet.Contains(item))
			{
				BaseQuestDriver driver = activeDrivers[item];
				activeDrivers.Remove(item);
				controller.RemoveDriver(driver);
			}
		}
	}
}
