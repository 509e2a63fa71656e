/*
 * Each driver is fed a competition instance and the user's progress through UpdateCompetition. It
 * compares them with the pair saved from the previous call to decide which queue entries to add or
 * remove, then saves the new pair. Two flags remember whether the started and ending windows were
 * already entered, so each message is queued on entering its window rather than on every call.
 * StartObserving subscribes to the competition's timer tracker once one exists, and tracker state
 * changes re-run UpdateCompetition with the saved pair.
 */
using JALMELIO.Observation;
using Newtonsoft.Json.Linq;

using UnityEngine;

/// <summary>
/// Drives the announcements for one competition instance: started, ending soon, and one
/// reward-pending entry per uncollected level, queued through controller.
/// </summary>
public class EventQuestCompetitionDriver : BaseQuestDriver
{
    CompetitionInstance currentCompetitionInstance;
    UserCompetition currentUserCompetition;

    CompetitionTimerTracker tracker;

    /// <summary>
    /// Both times are in seconds, compared with TotalSeconds.
    /// </summary>
    float endingWarningTime;
    float beginningWarningTime;

    /// <summary>
    /// Set to the window state of the last call and reset to false on leaving a window, so entering
    /// that window again queues the message again.
    /// </summary>
    bool beginningSent = false;
    bool endingSent = false;

    public EventQuestCompetitionDriver(float endingWarningTime, float beginningWarningTime)
    {
        isObserving = false;
        this.endingWarningTime = endingWarningTime;
        this.beginningWarningTime = beginningWarningTime;
    }

    public CompetitionInstance CurrentCompetitionInstance
    {
        get
        {
            return currentCompetitionInstance;
        }
    }

    public UserCompetition CurrentUserCompetition
    {
        get
        {
            return currentUserCompetition;
        }
    }


    public CompetitionTimerTracker Tracker
    {
        get
        {
            return tracker;
        }
    }

    public void UpdateCompetition(CompetitionInstance competitionInstance, UserCompetition userCompetition)
    {
        if (competitionInstance != null)
        {

            // Example: with timeToStart at -120 s and beginningWarningTime at 300, -(-120) gives
            // 120 < 300, so the competition counts as beginning.
            bool beginning = competitionInstance.started && !competitionInstance.ended && -competitionInstance.timeToStart().TotalSeconds < beginningWarningTime;
            bool ending = competitionInstance.started && !competitionInstance.ended && competitionInstance.timeToEnd().TotalSeconds < endingWarningTime;

            // The ending window wins, and the started message is also skipped while rewards are
            // pending.
            if (!beginningSent && beginning && !ending)
            {
                if (userCompetition == null || !userCompetition.HasRewardsPending())
                {
                    string startedMessage = competitionInstance.competition.properties.startedMessage != null ? competitionInstance.competition.properties.startedMessage : string.Format(new LocalizedString("{0} has started!"), competitionInstance.competition.title);
                    string audioAsset = competitionInstance.competition.properties.startedMessageAudioAsset != null ? competitionInstance.competition.properties.startedMessageAudioAsset : competitionInstance.competition.properties.defaultAudioAsset;

                    controller.EnqueueQuestInfo(new QuestInfoData(QuestInfoData.Type.STARTED, startedMessage, this, audioAsset, false));
                }
            }
            beginningSent = beginning;

            if (!endingSent && ending)
            {
                string endingMessage = string.Format(new LocalizedString("{0} is ending soon!"), competitionInstance.competition.title);
                string audioAsset = competitionInstance.competition.properties.endingMessageAudioAsset != null ? competitionInstance.competition.properties.endingMessageAudioAsset : competitionInstance.competition.properties.defaultAudioAsset;

                // Entering the ending window drops any queued started message.
                controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.STARTED);
                controller.EnqueueQuestInfo(new QuestInfoData(QuestInfoData.Type.ENDING, endingMessage, this, audioAsset, false));
            }
            endingSent = ending;

            // Runs the first time this driver sees progress with pending rewards and queues one
            // entry per uncollected level. Only the last level uses the custom rewardMessage; with
            // levels [1,2,3], levels 1 and 2 get the generic text and 3 gets the custom one.
            if (userCompetition != null && userCompetition.HasRewardsPending() && currentUserCompetition == null)
            {
                string audioAsset = competitionInstance.competition.properties.rewardMessageAudioAsset != null ? competitionInstance.competition.properties.rewardMessageAudioAsset : competitionInstance.competition.properties.defaultAudioAsset;
                int lastLevel = userCompetition.uncollectedLevels[userCompetition.uncollectedLevels.Count - 1];
                foreach (int level in userCompetition.uncollectedLevels)
                {
                    CompetitionReward competitionReward = competitionInstance.GetCompetitionReward(userCompetition.classId, level);

                    string rewardMessage = level == lastLevel && competitionInstance.competition.properties.rewardMessage != null ? competitionInstance.competition.properties.rewardMessage : new LocalizedString("You earned a {0} reward!");

                    string message = competitionReward != null ? string.Format(rewardMessage, competitionReward.properties.rankName) : new LocalizedString("You earned a reward!");


                    controller.EnqueueQuestInfo(new QuestInfoData(QuestInfoData.Type.REWARD_PENDING, message, this, audioAsset, true, level));
                }

            }
            else if (userCompetition != null && userCompetition.HasRewardsPending() && currentUserCompetition != null && (!currentUserCompetition.HasRewardsPending() || userCompetition.uncollectedLevels.Count > currentUserCompetition.uncollectedLevels.Count))
            {
                controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.STARTED); // If we are getting a new reward and a started message was set - just get rid of it.
                for (int i = 0; i < userCompetition.uncollectedLevels.Count; i++)
                {
                    int level = userCompetition.uncollectedLevels[i];
                    CompetitionReward competitionReward = competitionInstance.GetCompetitionReward(userCompetition.classId, level);

                    string message;
                    if (competitionReward != null)
                    {
                        if (competitionInstance.competition.properties.rewardMessage != null)
                        {
                            message = string.Format(competitionInstance.competition.properties.rewardMessage, competitionReward.properties.rankName);
                        }
                        else
                        {
                            message = string.Format(new LocalizedString("You earned a {0} reward!"), competitionReward.properties.rankName);
                        }
                    }
                    else
                    {
                        message = new LocalizedString("You earned a reward!");
                    }
                    string audioAsset = competitionInstance.competition.properties.rewardMessageAudioAsset != null ? competitionInstance.competition.properties.rewardMessageAudioAsset : competitionInstance.competition.properties.defaultAudioAsset;


                    controller.EnqueueQuestInfo(new QuestInfoData(QuestInfoData.Type.REWARD_PENDING, message, this, audioAsset, true, level));
                }
            }
            else if (currentUserCompetition != null && userCompetition != null && currentUserCompetition.uncollectedLevels.Count > userCompetition.uncollectedLevels.Count)
            {
                controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.REWARD_PENDING, currentUserCompetition.uncollectedLevels[0]);
            }


            // An ended competition loses its started and ending entries; only an expired one also
            // loses its reward entries.
            if (competitionInstance.ended)
            {
                controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.STARTED);
                controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.ENDING);
            }
            if (competitionInstance.expired)
            {
                controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.REWARD_PENDING);
            }
        }
        else
        {
            // A null instance clears everything this driver has queued.
            controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.ALL);
        }

        // Saved after the comparisons so the next call compares against this one.
        currentCompetitionInstance = competitionInstance;
        currentUserCompetition = userCompetition;

        // Tried on every update because the tracker may not exist yet; it returns at once when
        // already observing.
        StartObserving();
        if (isObserving && IsDisplaying())
        {
            controller.RefreshQuestInfo();
        }
    }

    public override void StartObserving()
    {
        if (isObserving || currentCompetitionInstance == null)
        {
            return;
        }
        // If no tracker exists yet for this instance id, isObserving stays false and a later
        // update tries again.
        tracker = (CompetitionTimerTracker)SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.COMPETITION, currentCompetitionInstance.instanceId);

        if (tracker != null)
        {
            isObserving = true;
            tracker.ObserveState(OnTrackerTimerStateUpdate, true);
        }
        return;
    }
    public override void StopObserving()
    {
        if (tracker != null)
        {
            isObserving = false;
            tracker.RemoveStateObservation(OnTrackerTimerStateUpdate);
        }
        return;
    }

    /// <summary>
    /// The state is ignored; re-evaluating with the saved pair lets the time-based windows move
    /// forward.
    /// </summary>
    public void OnTrackerTimerStateUpdate(TimerState state)
    {
        UpdateCompetition(currentCompetitionInstance, currentUserCompetition);
    }

    public override string GetCharacterName()
    {
        if (currentCompetitionInstance != null && !string.IsNullOrEmpty(currentCompetitionInstance.competition.properties.questGiverAsset))
        {
            return currentCompetitionInstance.competition.properties.questGiverAsset;
        }

        return "Quest_Giver_Todd";
    }

    override public void OnClick()
    {
        // Group 1 competitions open no dialog on click.
        if (currentCompetitionInstance.competition.properties.group == 1)
        {
            return;
        }

        KrakenScreenController.Instance.ShowDialog<TaskListDialogController>();
    }

    /// <summary>
    /// Always claims uncollectedLevels[0]. infoId is captured first so the failure callback removes
    /// that exact level's entry. The success path removes no entry itself; the shrink branch of
    /// UpdateCompetition does that when shorter progress arrives.
    /// </summary>
    public override void OnCollect(GameObject caller, RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver)
    {
        if (currentUserCompetition.uncollectedLevels.Count > 0)
        {
            int infoId = currentUserCompetition.uncollectedLevels[0];

            ActivityIndicatorController.StartActivityIndicator(caller, true);
            CompetitionManager.CollectRewards(currentCompetitionInstance.instanceId, currentUserCompetition.participantId.Value, currentUserCompetition.uncollectedLevels[0], KrakenUtility.GetDefaultSuccessCallback<RewardCollectingPacket>(caller, (data) =>
            {
                AudioController.Instance.PlayInterfaceCityCollect();

                if (data != null && rewardBurstingDriver != null)
                {
                    rewardBurstingDriver.PlayBurstingCollectingAnimation(data.collectedRewards);
                }

            }), KrakenUtility.GetDefaultFailureCallback(caller, delegate (JObject data, string message)
            {
                // Not a valid reward id so remove it from the queue just in case.
                controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.REWARD_PENDING, infoId);
            }, null, false), true);
        }
        else
        {
            // Clicking with an empty list logs the error and clears all of this driver's reward
            // entries.
            Debug.LogError("EventQuestCompetitionDriver - OnCollect - Collect button is clicked but currentUserCompetition: " + currentUserCompetition.competitionInstanceId + " has no uncollectedLevels. Should not happen");
            controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.REWARD_PENDING);
        }
    }

    public override void Clean()
    {
        // Queue entries are cleared before the base cleanup runs.
        controller.RemoveQuestInfoFromQueue(this, QuestInfoData.Type.ALL);
        base.Clean();
    }
}
