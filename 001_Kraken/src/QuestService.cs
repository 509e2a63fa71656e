/*
 * Entry points from the UI into quest actions. Linking to or starting timer quests is blocked by
 * an unfolding check that shows an unavailable modal when the TIMER_QUEST step is not unfolded;
 * collecting checks the QUEST step instead. Each server call runs with an activity indicator on
 * the caller, stopped in the success callback. Failures use the default failure callback for that
 * caller unless one is supplied.
 */
using System;
using VoxelBusters.NativePlugins;
using UnityEngine;
using Newtonsoft.Json.Linq;
using JALMELIO.UI;

public class QuestService : AbstractPointsService
{
    /// <summary>
    /// Shape of QuestManager calls such as StartQuest, so OnActionBegin can wrap any of them with
    /// the same indicator and failure handling.
    /// </summary>
    private delegate void QuestDelegate(BaseQuest baseQuest, RemoteSuccessCallback<JObject> onSuccess,
        RemoteFailureCallback<JObject> onFail, bool retry = true);

    /// <summary>
    /// Returns true when the modal was shown, meaning the caller must stop; false lets the action
    /// go ahead.
    /// </summary>
    private static bool ShowMissingTimerQuestUnfoldingModel()
    {
        String unfoldingStepKeyName = UnfoldingStep.TIMER_QUEST;
        if (!UnfoldingService.IsUnfolded(unfoldingStepKeyName))
        {
            UnfoldingService.ShowMissingUnfoldingModal(unfoldingStepKeyName, 1, (string)new LocalizedString("Adventures Unavailable!"), null,
                (string)new LocalizedString("Adventures Unavailable!"),
                (string)new LocalizedString("Adventures are not available at this time. Please check back later to visit the forum for updates."));
            return true;
        }
        return false;
    }

    private static bool ShowMissingCityQuestUnfoldingModel()
    {
        String unfoldingStepKeyName = UnfoldingStep.QUEST;
        if (!UnfoldingService.IsUnfolded(unfoldingStepKeyName))
        {
            UnfoldingService.ShowMissingUnfoldingModal(unfoldingStepKeyName, 1, (string)new LocalizedString("Feats Unavailable!"), null,
                (string)new LocalizedString("Feats Unavailable!"),
                (string)new LocalizedString("Feats are not available at this time. Please check back later to visit the forum for updates."));
            return true;
        }
        return false;
    }
    
    public static void TimerQuestLink()
    {
        TimerQuestLink(TimerQuestDialogController.ViewState.CityTimerQuests);
    }


    public static void TimerQuestLink(TimerQuestDialogController.ViewState viewState)
    {
        if (ShowMissingTimerQuestUnfoldingModel()) return;
        KrakenScreenController.Instance.ShowDialog<TimerQuestDialogController>(viewState);
    }

    public static void StartQuest(GameObject caller, BaseQuest quest)
    {
        if (ShowMissingTimerQuestUnfoldingModel()) return;
        // The success callback built here stops the indicator that OnActionBegin starts on the
        // same caller.
        OnActionBegin(caller, quest, QuestManager.StartQuest, QuestSuccessRemoteCallback(caller));
    }
    
    public static void CollectQuest(GameObject caller, BaseQuest quest, RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver, Action callback = null,
        RemoteFailureCallback<JObject> onFail = null)
    {
        if (ShowMissingCityQuestUnfoldingModel()) return;
        ActivityIndicatorController.StartActivityIndicator(caller);
        // On success the indicator stops and the collect sound plays. The reward burst runs only
        // when both the packet and the driver are non-null, then the optional callback runs.
        QuestManager.CollectQuestRewards(quest, delegate(RewardCollectingPacket data) {
            ActivityIndicatorController.StopActivityIndicator(caller);
            AudioController.Instance.PlayInterfaceCityCollect();
            if (data != null && rewardBurstingDriver != null)
            {
                rewardBurstingDriver.PlayBurstingCollectingAnimation(data.collectedRewards);
            }
            if (callback != null)
            {
                callback();
            }
        }, onFail != null ? onFail : KrakenUtility.GetDefaultFailureCallback(caller));
    }


    private static RemoteSuccessCallback<JObject> QuestSuccessRemoteCallback(GameObject caller, Action callback = null)
    {
        return delegate(JObject data) {
            ActivityIndicatorController.StopActivityIndicator(caller);
            AudioController.Instance.PlayInterfaceTasksStartButtonStarted();
            if (callback != null)
            {
                callback();
            }
        };
    }
    
    private static void OnActionBegin(GameObject caller, BaseQuest quest, QuestDelegate questDelegate,
        RemoteSuccessCallback<JObject> onSuccess)
    {
        ActivityIndicatorController.StartActivityIndicator(caller);
        // retry is not passed, so the delegate's default of true applies.
        questDelegate(quest, onSuccess, KrakenUtility.GetDefaultFailureCallback(caller));

    }
}
