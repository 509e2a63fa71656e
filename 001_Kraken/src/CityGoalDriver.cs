/*
 * Turns the first city quest in the quest store into one HUD message for its controller.
 * StartObserving registers OnQuestUpdate with the store and runs it once at once. Each update
 * compares that quest with the copy saved under the same questInstanceId on an earlier update,
 * then picks either a reward-pending or a progress message and an audio asset, and hands them to
 * the controller. With no city quests it resets the controller's UI instead. Initialize must run
 * before observing starts, because every update calls the controller.
 */
using System.Collections.Generic;
using JALMELIO.Observation;
using Newtonsoft.Json.Linq;

public class CityGoalDriver : BaseQuestDriver
{
    CityGoalHUDController controller;

	CityQuest currentQuest;

    /// <summary>
    /// Keyed by questInstanceId and holding the last seen version of each quest; entries are
    /// overwritten but never removed, so it grows with every distinct instance id.
    /// </summary>
    public Dictionary<int, CityQuest> cityQuestDictionary = new Dictionary<int, CityQuest>();

    public override void StartObserving()
    {
        Singleton<QuestStore>.Instance.observableQuestInfo.Observe(OnQuestUpdate);
        // Runs once right away so the HUD matches the store without waiting for the first change
        // notification.
        OnQuestUpdate();
        return;
    }



    public override void StopObserving()
    {
        Singleton<QuestStore>.Instance.observableQuestInfo.RemoveObservation(OnQuestUpdate);
        return;
    }

    public void Initialize(CityGoalHUDController controller)
    {
        this.controller = controller;
        return;
    }

    void OnQuestUpdate()
    {
        List<CityQuest> cityQuests = Singleton<QuestStore>.Instance.questInfo.cityQuests;

        // Cleared first so that an empty quest list leaves GetCharacterName on its default.
        currentQuest = null;
		if (cityQuests.Count > 0) {
			currentQuest = cityQuests[0];

            CityQuest lastQuest = null;
            QuestInfoData questInfo = null;

            // A known instance id means the previous snapshot can be compared with the current
            // one.
            if (cityQuestDictionary.TryGetValue(currentQuest.questInstanceId, out lastQuest))
            {
                // A reward becomes pending or a level is completed, e.g. completedLevel going from
                // 1 to 2. The text and audio come from lastQuest, whose description still names
                // the level just finished.
                if (currentQuest.rewardsPending || currentQuest.completedLevel > lastQuest.completedLevel)
                {
                    string completeMessage = lastQuest.properties.completeMessage != null ? lastQuest.properties.completeMessage : string.Format(new LocalizedString("{0} completed!"), lastQuest.visibleLevelDescription);
                    string audioAsset = lastQuest.properties.completeMessageAudioAsset != null ? lastQuest.properties.completeMessageAudioAsset : lastQuest.properties.defaultAudioAsset;
                    questInfo = new QuestInfoData(QuestInfoData.Type.REWARD_PENDING, completeMessage, this, audioAsset, false);
                }
                else if (currentQuest.level == lastQuest.level && currentQuest.properties.AreInDifferentThresholds(lastQuest.score, currentQuest.score))
                {
                    string progressMessage = lastQuest.properties.progressMessage != null ? lastQuest.properties.progressMessage : string.Format(new LocalizedString("{0} progress!"), lastQuest.visibleLevelDescription);
                    string audioAsset = lastQuest.properties.progressMessageAudioAsset != null ? lastQuest.properties.progressMessageAudioAsset : lastQuest.properties.defaultAudioAsset;
                    questInfo = new QuestInfoData(QuestInfoData.Type.PROGRESS_UPDATE, progressMessage, this, audioAsset, false);
                }
                else
                {
                    // Any other change shows the current quest's own progress text, falling back
                    // to levelDescription rather than visibleLevelDescription.
                    string progressMessage = currentQuest.properties.progressMessage != null ? currentQuest.properties.progressMessage : currentQuest.levelDescription;
                    string audioAsset = currentQuest.properties.progressMessageAudioAsset != null ? currentQuest.properties.progressMessageAudioAsset : currentQuest.properties.defaultAudioAsset;
                    questInfo = new QuestInfoData(QuestInfoData.Type.PROGRESS_UPDATE, progressMessage, this, audioAsset, false);
                }
            }
            else // This is either a new InstanceId (because a new quest was set on the same building as the previous one - or this is the first time.
            {
                // For an instance id not seen before, the reward message is shown only if at least
                // one level is already completed.
                if (currentQuest.rewardsPending && currentQuest.completedLevel > 0) // first time getting the quest? show the reward
                {
                    string completeMessage = currentQuest.properties.completeMessage != null ? currentQuest.properties.completeMessage : string.Format(new LocalizedString("{0} completed!"), currentQuest.visibleLevelDescription);
                    string audioAsset = currentQuest.properties.completeMessageAudioAsset != null ? currentQuest.properties.completeMessageAudioAsset : currentQuest.properties.defaultAudioAsset;
                    questInfo = new QuestInfoData(QuestInfoData.Type.REWARD_PENDING, completeMessage, this, audioAsset, false);
                }
                else
                {
                    string progressMessage = currentQuest.properties.progressMessage != null ? currentQuest.properties.progressMessage : currentQuest.visibleLevelDescription;
                    string audioAsset = currentQuest.properties.progressMessageAudioAsset != null ? currentQuest.properties.progressMessageAudioAsset : currentQuest.properties.defaultAudioAsset;
                    questInfo = new QuestInfoData(QuestInfoData.Type.PROGRESS_UPDATE, progressMessage, this, audioAsset, false);
                }
            }

            if (questInfo != null)
            {
                controller.SetupGoalDisplayInfo(currentQuest, questInfo);
            }
		} else {
			controller.ResetUI();
		}

        // Recorded only after the message is chosen. Recording first would make lastQuest the same
        // object as currentQuest, so no level or score change would ever be detected.
        for (int i = 0; i < cityQuests.Count; i++)
        {
            if (cityQuests[i] != null)
            {
                cityQuestDictionary[cityQuests[i].questInstanceId] = cityQuests[i];
            }
        }
    }

    override public void OnClick()
    {
        KrakenScreenController.Instance.ShowDialog<CityGoalDialogController>();
    }

    public override string GetCharacterName() {
        if(currentQuest != null && currentQuest.properties.questGiverAsset != null){
            return currentQuest.properties.questGiverAsset;
        }
        // Fallback character asset when the quest is missing or names none.
        return "Quest_Giver_Olga";
    }
}
