/*
 * Turns successive snapshots of one StoryQuest into queued speech bubble messages. It queues a
 * started message when the quest begins and a reward-pending message per completed but uncollected
 * level. Stale entries are removed when levels are collected, when the quest completes or expires,
 * or when it disappears. Each new snapshot is compared with the previous one in currentQuest, so
 * updates must arrive in order. Collecting goes through QuestService; on failure, queued reward
 * messages are dropped before default failure handling runs.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class StoryQuestDriver : BaseQuestDriver
{
	private StoryQuest currentQuest;

	/// <summary>
	/// Mirrors whether the last snapshot was started, so the started message is queued only on the
	/// transition into started, not on every update.
	/// </summary>
	private bool beginningSent;

	public StoryQuest CurrentQuest
	{
		get
		{
			return currentQuest;
		}
	}

	public StoryQuestDriver()
	{
		isObserving = false;
	}

	public void OnQuestUpdate(StoryQuest newStoryQuest)
	{
		if (newStoryQuest != null)
		{
			// Queues the started message on the first update that sees the quest started, but only
			// if it is neither completed nor awaiting rewards.
			if (!beginningSent && newStoryQuest.started && !newStoryQuest.completed && !newStoryQuest.rewardsPending)
			{
				string message = ((newStoryQuest.properties.availableMessage == null) ? string.Format((string)new LocalizedString("{0} Part {1} has started!"), newStoryQuest.title, newStoryQuest.level) : newStoryQuest.properties.availableMessage);
				string audioAsset = ((newStoryQuest.properties.availableMessageAudioAsset == null) ? newStoryQuest.properties.defaultAudioAsset : newStoryQuest.properties.availableMessageAudioAsset);
				controller.EnqueueQuestInfo(new QuestInfoData(QuestInfoData.Type.STARTED, message, this, audioAsset, false, newStoryQuest.level));
			}
			beginningSent = newStoryQuest.started;
			// With no earlier snapshot held, queues one reward message per level from
			// uncollectedLevel to completedLevel inclusive; only the last one uses the custom
			// complete message. For example, uncollectedLevel 2 and completedLevel 4 queue levels
			// 2, 3 and 4.
			if (newStoryQuest.rewardsPending && currentQuest == null)
			{
				string audioAsset = ((newStoryQuest.properties.completeMessageAudioAsset == null) ? newStoryQuest.properties.defaultAudioAsset : newStoryQuest.properties.completeMessageAudioAsset);
				for (int i = newStoryQuest.uncollectedLevel.Value; i <= newStoryQuest.completedLevel; i++)
				{
					string format = ((i == newStoryQuest.completedLevel && newStoryQuest.properties.completeMessage != null) ? newStoryQuest.properties.completeMessage : ((string)new LocalizedString("{0} Part {1} has completed!")));
					string message = string.Format(format, newStoryQuest.title, i);
					controller.EnqueueQuestInfo(new QuestInfoData(QuestInfoData.Type.REWARD_PENDING, message, this, audioAsset, true, i));
				}
			}
			else
			{
				// A later snapshot that newly has rewards pending, or has completed a higher
				// level, replaces that level's started message with one reward message for
				// completedLevel.
				if (newStoryQuest.rewardsPending && currentQuest != null && (!currentQuest.rewardsPending || newStoryQuest.completedLevel > currentQuest.completedLevel))
				{
					string format = ((newStoryQuest.properties.completeMessage != null) ? newStoryQuest.properties.completeMessage : ((string)new LocalizedString("{0} Part {1} has completed!")));
					string message = string.Format(format, newStoryQuest.title, newStoryQuest.completedLevel);
					string audioAsset = ((newStoryQuest.properties.completeMessageAudioAsset == null) ? newStoryQuest.properties.defaultAudioAsset : newStoryQuest.properties.completeMessageAudioAsset);
					controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.STARTED, newStoryQuest.completedLevel);
					controller.EnqueueQuestInfo(new QuestInfoData(QuestInfoData.Type.REWARD_PENDING, message, this, audioAsset, true, newStoryQuest.completedLevel));
				}
				else if (currentQuest != null && currentQuest.uncollectedLevel.HasValue && (!newStoryQuest.uncollectedLevel.HasValue || currentQuest.uncollectedLevel.Value < newStoryQuest.uncollectedLevel.Value))
				{
					// The uncollected level moved up or was cleared, so the old level's reward
					// message is removed. If nothing is left to collect and the quest is not
					// completed, a started message for the current level is queued.
					controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.REWARD_PENDING, currentQuest.uncollectedLevel.Value);
					if (!newStoryQuest.uncollectedLevel.HasValue && !newStoryQuest.completed)
					{
						string message = ((newStoryQuest.properties.availableMessage == null) ? string.Format((string)new LocalizedString("{0} Part {1} has started!"), newStoryQuest.title, newStoryQuest.level) : newStoryQuest.properties.availableMessage);
						string audioAsset = ((newStoryQuest.properties.availableMessageAudioAsset == null) ? newStoryQuest.properties.defaultAudioAsset : newStoryQuest.properties.availableMessageAudioAsset);
						controller.EnqueueQuestInfo(new QuestInfoData(QuestInfoData.Type.STARTED, message, this, audioAsset, false, newStoryQuest.level));
					}
				}
			}
			// These run whatever branch ran above: completion drops queued started messages, and
			// expiry drops all queued reward messages.
			if (newStoryQuest.completed)
			{
				controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.STARTED);
			}
			if (newStoryQuest.expired)
			{
				controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.REWARD_PENDING);
			}
		}
		else
		{
			// A null snapshot clears every queued message from this driver.
			controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.ALL);
		}
		// Stored only after the comparisons above, which read the previous snapshot. If the driver
		// is displaying, the controller then refreshes its info.
		currentQuest = newStoryQuest;
		if (IsDisplaying())
		{
			controller.RefreshQuestInfo();
		}
	}

	/// <summary>
	/// Uses the quest's own giver asset when it is set, otherwise the default name.
	/// </summary>
	public override string GetCharacterName()
	{
		if (currentQuest != null && currentQuest.properties.questGiverAsset != null)
		{
			return currentQuest.properties.questGiverAsset;
		}
		return "Quest_Giver_Braxx";
	}

	public override void OnClick()
	{
	}

	/// <summary>
	/// Collects only when uncollectedLevel is positive. The failure callback removes all of this
	/// driver's reward messages, then runs the default failure handling for the caller.
	/// </summary>
	public override void OnCollect(GameObject caller, RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver)
	{
		if (currentQuest.uncollectedLevel.HasValue && currentQuest.uncollectedLevel.Value > 0)
		{
			QuestService.CollectQuest(caller, currentQuest, rewardBurstingDriver, null, delegate(JObject data, string message)
			{
				Debug.LogError((object)("StoryQuestDriver - OnCollect - currentStoryQuest: " + currentQuest.questInstanceId + " failed to collect quest."));
				if (controller != null)
				{
					controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.REWARD_PENDING);
				}
				else
				{
					Debug.LogError((object)("StoryQuestDriver - OnCollect - currentStoryQuest: " + currentQuest.questInstanceId + " - controller is null. Should not happen now since Clean() will remove everything."));
				}
				KrakenUtility.GetDefaultFailureCallback(caller)(data, message);
			});
		}
		else
		{
			Debug.LogError((object)("StoryQuestDriver - OnCollect - Collect button is clicked but currentStoryQuest: " + currentQuest.questInstanceId + " has no uncollectedLevels. Should not happen"));
		}
	}

	/// <summary>
	/// Removes all queued messages from this driver before the base cleanup.
	/// </summary>
	public override void Clean()
	{
		controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.ALL);
		base.Clean();
	}
}
