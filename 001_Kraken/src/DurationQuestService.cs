/*
 * Opens the timer quest dialog and starts and collects duration quests. StartQuest goes through
 * OnActionBegin, which starts the activity indicator and calls the QuestDelegate, here
 * DurationQuestManager.StartQuest, with the default failure callback. The success callback from
 * QuestSuccessRemoteCallback stops the indicator. CollectQuest calls the manager directly, plays
 * the collect sound and the bursting animation, and then runs the caller's callback.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

public class DurationQuestService : AbstractPointsService {
  public static void DurationQuestLink() {
    // With no view state given, the dialog opens on the city timer quests view.
    DurationQuestLink(TimerQuestDialogController.ViewState.CityTimerQuests);
  }

  public static void DurationQuestLink(TimerQuestDialogController.ViewState viewState) {
    KrakenScreenController.Instance.ShowDialog<TimerQuestDialogController>(viewState);
  }

  /// <summary>
  /// OnActionBegin passes three arguments, so retry keeps its default of true.
  /// </summary>
  private delegate void QuestDelegate(DurationQuest quest, RemoteSuccessCallback<JObject> onSuccess, RemoteFailureCallback<JObject> onFail, bool retry = true);

  public static void StartQuest(GameObject caller, DurationQuest quest) {
    OnActionBegin(caller, quest, DurationQuestManager.StartQuest, QuestSuccessRemoteCallback(caller));
  }

  public static void CollectQuest(GameObject caller, DurationQuest quest, RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver, System.Action callback = null, RemoteFailureCallback<JObject> onFail = null) {
    ActivityIndicatorController.StartActivityIndicator(caller);
    DurationQuestManager.CollectQuest(quest, (RewardCollectingPacket data) => {
      ActivityIndicatorController.StopActivityIndicator(caller);
      AudioController.Instance.PlayInterfaceCityCollect();
      // The animation needs both a packet and a driver, but the callback runs either way.
      if (data != null && rewardBurstingDriver != null) {
        rewardBurstingDriver.PlayBurstingCollectingAnimation(data.collectedRewards);
      }
      if (callback != null) { callback(); }
    }, onFail != null ? onFail : KrakenUtility.GetDefaultFailureCallback(caller));
  }

  // There's no equivalent method for CollectQuest since we may want to collect multiple times at a time
  // and in different locations (by clicking multiple times).
  private static RemoteSuccessCallback<JObject> QuestSuccessRemoteCallback(GameObject caller, System.Action callback = null) {
    return (JObject data) => {
      ActivityIndicatorController.StopActivityIndicator(caller);
      if (callback != null) { callback(); }
    };
  }

  private static void OnActionBegin(GameObject caller, DurationQuest quest, QuestDelegate questDelegate, RemoteSuccessCallback<JObject> onSuccess) {
    ActivityIndicatorController.StartActivityIndicator(caller);
    questDelegate(quest, onSuccess, KrakenUtility.GetDefaultFailureCallback(caller));
  }
}
