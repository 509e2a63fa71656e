/*
 * Runs the player's chest operations: unlocking, collecting, buying and paying to finish an
 * unlock. Unlock, collect and buy first check ChestStore or the tech tree. On a failed check they
 * show an alert whose close runs the failure callback. Otherwise they build a closure for the
 * server call, which starts an activity indicator on the requesting object. Results go to callback
 * builders inherited from AbstractPointsService, or to a lambda that stops the indicator, shows
 * the reveal modal and runs the success callback. Buying and speedups ask ConfirmPoints before
 * spending. When another chest is unlocking, UnlockingStart goes through the store speedup flow
 * and UnlockingSpeedup, passing its unlock closure on as the continuation.
 */
using JALMELIO;
using System;
using UnityEngine;

public class ChestService : AbstractPointsService {
  #region Unlocking methods

  public static bool UnlockingUnfolded() {
    return UnfoldingService.IsUnfolded(UnfoldingStep.CHEST, 1);
  }

  public static void UnlockingLink() {
    KrakenScreenController.Instance.ShowDialog<ChestSelectionDialogController>();
  }

  public static bool UnlockingAvailable() {
    return Singleton<ChestStore>.Instance.UnlockingAvailable();
  }

  public static bool CollectionAvailable() {
    return Singleton<ChestStore>.Instance.CollectionAvailable();
  }

  public static void UnlockingStart(GameObject requestingController, int rewardContainerInstanceId, OperationContinueCallback successCallback = null, OperationContinueCallback failureCallback = null) {
    UserRewardContainer userRewardContainer;
    // Only chests in lockedChests can be unlocked. An unknown id shows an alert, and closing it
    // runs the failure callback.
    if (!Singleton<ChestStore>.Instance.lockedChests.TryGetValue(rewardContainerInstanceId, out userRewardContainer)) {
      KrakenScreenController.Instance.ShowAlertModal("Cannot Unlock", string.Format("Unknown Chest Id {0}", rewardContainerInstanceId), null, () => {
        if (failureCallback != null) { failureCallback(); }
      });
      return;
    } else if (!userRewardContainer.state.HasValue || userRewardContainer.state != UserRewardContainer.State.LOCKED) {
      KrakenScreenController.Instance.ShowAlertModal("Cannot Unlock", string.Format("Chest Id {0} cannot be unlocked", rewardContainerInstanceId), null, () => {
        if (failureCallback != null) { failureCallback(); }
      });
      return;
    }

    // The call is wrapped in a closure so that the same step can run at once, or later as the
    // continuation after a speedup.
    OperationContinueCallback startUnlocking = () => {
      SendUnlockingCall(requestingController, rewardContainerInstanceId, successCallback, failureCallback);
    };

    if (Singleton<ChestStore>.Instance.CanStartUnlocking()) {
      startUnlocking();
    } else {
      // When unlocking cannot start, a positive instance id names the chest already unlocking.
      // Both the speedup and purchase paths lead to UnlockingSpeedup with startUnlocking as its
      // continuation. Cancel only runs the failure callback.
      var instanceId = Singleton<ChestStore>.Instance.GetUnlockingRewardContainerInstanceId();
      if (instanceId > 0) {
        var tracker = (ChestUnlockingTimerTracker)SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.CHEST_UNLOCKING, instanceId);
        StoreService.SpeedupStoreLink(tracker, false, null,
          speedupCallback: () => { UnlockingSpeedup(requestingController, tracker, startUnlocking); },
          purchaseCallback: () => { UnlockingSpeedup(requestingController, tracker, startUnlocking); },
          cancelCallback: () => { if (failureCallback != null) { failureCallback(); } });
      } else {
        // This is reached when no positive unlocking instance id is returned.
        KrakenScreenController.Instance.ShowAlertModal("Cannot Unlock", "Another chest is currently being unlocked.", null, () => { if (failureCallback != null) { failureCallback(); } });
      }
    }
  }

  private static void SendUnlockingCall(GameObject requestingController, int rewardContainerInstanceId, OperationContinueCallback successCallback = null, OperationContinueCallback failureCallback = null) {
    // Only the indicator start is here. The remote callbacks are built from the same requesting
    // object and the caller's callbacks.
    ActivityIndicatorController.StartActivityIndicator(requestingController);
    RewardManager.UnlockChest(rewardContainerInstanceId,
      OperationSuccessRemoteCallback(requestingController, successCallback),
      OperationFailureRemoteCallback(requestingController, failureCallback));
  }

  #endregion

  #region Collection methods

  public static void CollectChest(GameObject requestingController, int rewardContainerInstanceId, OperationContinueCallback successCallback = null, OperationContinueCallback failureCallback = null) {
    UserRewardContainer userRewardContainer;
    // The id is looked up first in chests and then in lockedChests. Only when it is found in
    // neither is the "unknown" alert shown.
    if (!Singleton<ChestStore>.Instance.chests.TryGetValue(rewardContainerInstanceId, out userRewardContainer) &&
        !Singleton<ChestStore>.Instance.lockedChests.TryGetValue(rewardContainerInstanceId, out userRewardContainer)) {
      KrakenScreenController.Instance.ShowAlertModal("Cannot Collect", string.Format("Unknown Chest Id {0}", rewardContainerInstanceId), null, () => {
        if (failureCallback != null) { failureCallback(); }
      });
      return;
    }

    OperationContinueCallback openChest = () => {
      SendCollectCall(requestingController, rewardContainerInstanceId, successCallback, failureCallback);
    };
    // Of the chests found, only those in the COLLECTABLE state are collected; every other state,
    // null included, gets the alert.
    if (userRewardContainer.state.HasValue && userRewardContainer.state == UserRewardContainer.State.COLLECTABLE) {
      openChest();
    } else {
      KrakenScreenController.Instance.ShowAlertModal("Cannot Collect", string.Format("Chest Id {0} cannot be collected", rewardContainerInstanceId), null, () => { if (failureCallback != null) { failureCallback(); } });
    }
  }

  private static void SendCollectCall(GameObject requestingController, int rewardContainerInstanceId, OperationContinueCallback successCallback = null, OperationContinueCallback failureCallback = null) {
    ActivityIndicatorController.StartActivityIndicator(requestingController);

    // The container is looked up before the request, and the success lambda captures it to read
    // the displayed asset for the reveal modal.
    UserRewardContainer userRewardContainer;
    if (!Singleton<ChestStore>.Instance.chests.TryGetValue(rewardContainerInstanceId, out userRewardContainer)) {
      Singleton<ChestStore>.Instance.lockedChests.TryGetValue(rewardContainerInstanceId, out userRewardContainer);
    }

    RewardManager.CollectChest(rewardContainerInstanceId, (RewardCollectingPacket data) => {
      // Unity's overloaded null check also treats a destroyed GameObject as null, so the indicator
      // is stopped only on a live object.
      if (requestingController != null) {
        ActivityIndicatorController.StopActivityIndicator(requestingController);
      }
      // A null packet skips the modal, but the success callback still runs.
      if (data != null) {
        KrakenScreenController.Instance.ShowModal<ChestRevealModalController>(userRewardContainer.RewardContainer.displayedAsset, data);
      }
      if (successCallback != null) { successCallback(); }
    }, OperationFailureRemoteCallback(requestingController, failureCallback));
  }

  #endregion

  #region Buying methods

  public static void BuyChest(GameObject requestingController, int rewardContainerId, OperationContinueCallback successCallback = null, OperationContinueCallback failureCallback = null) {
    RewardContainer rewardContainer = null;
    if (!Singleton<TechTreeStore>.Instance.techTree.rewardContainers.TryGetValue(rewardContainerId, out rewardContainer)) {
      // A missing tech tree entry is logged, and a restart prompt is shown. The prompt's key is
      // built from the container id, and the failure callback runs after it.
      JALMELIO.Utility.Logging.LogError("ChestService: Reward container of type {0} not found in tech tree.", rewardContainerId);
      KrakenUtility.PromptToRestartGame(
        "reward_container_missing_" + rewardContainerId,
        "Could not find information about this monster. Please restart the game!",
        "Could not buy chest",
        () => { if (failureCallback != null) { failureCallback(); } }
      );
      return;
    }

    // A cost of zero or less marks the container as not for sale. The alert loads the chest sprite
    // asynchronously for its icon.
    if (rewardContainer.costPoints <= 0) {
      KrakenScreenController.Instance.ShowAlertModalAsync("Cannot Buy", string.Format("{0} cannot be purchased!", rewardContainer.name),
        (object caller, Action<Sprite> OnIconUpdate) => { AssetStore.Instance.GetChestSpriteAsync(caller, rewardContainer.displayedAsset, OnIconUpdate); },
        () => { if (failureCallback != null) { failureCallback(); } });
      return;
    }

    OperationContinueCallback doBuyCall = () => {
      SendBuyCall(requestingController, rewardContainerId, successCallback, failureCallback);
    };
    // ConfirmPoints gets the cost and a description. It runs doBuyCall to send the purchase, and
    // it is handed the failure callback.
    ConfirmPoints(requestingController, rewardContainer.costPoints, "Buy", string.Format("Complete {0} purchase?", rewardContainer.name), doBuyCall, failureCallback);
  }

  private static void SendBuyCall(GameObject requestingController, int rewardContainerId, OperationContinueCallback successCallback = null, OperationContinueCallback failureCallback = null) {
    ActivityIndicatorController.StartActivityIndicator(requestingController);
    RewardContainer rewardContainer;
    // The result of TryGetValue is ignored; the container is fetched so the success lambda can
    // read its displayed asset.
    Singleton<TechTreeStore>.Instance.techTree.rewardContainers.TryGetValue(rewardContainerId, out rewardContainer);

    PointsManager.BuyChest(rewardContainerId, (RewardCollectingPacket data) => {
      if (requestingController != null) {
        ActivityIndicatorController.StopActivityIndicator(requestingController);
      }
      if (data != null) {
        KrakenScreenController.Instance.ShowModal<ChestRevealModalController>(rewardContainer.displayedAsset, data);
      }
      if (successCallback != null) { successCallback(); }
    }, OperationFailureRemoteCallback(requestingController, failureCallback), false);
  }

  #endregion

  public static void UnlockingRequestHelp(GameObject requestingController) {
    // The indicator is started only when the player has a group id and the object is not null.
    if (Singleton<GroupStore>.Instance.groupId.HasValue && requestingController != null) {
      ActivityIndicatorController.StartActivityIndicator(requestingController);
    }
  }

  public static void UnlockingSpeedup(GameObject requestingController, ChestUnlockingTimerTracker tracker, OperationContinueCallback continueCallback = null) {
    // A null unlocking on the tracker shows an alert and spends nothing.
    var unlocking = tracker.Unlocking;
    if (unlocking != null) {
      var chestName = unlocking.Chest.RewardContainer.name;
      var description = string.Format("Finish unlocking {0}", chestName);
      OperationContinueCallback spendPoints = () => {
        // The speedup is bought for the unlocking's container instance. Its success callback runs
        // continueCallback, which from UnlockingStart is the pending unlock request.
        PointsManager.BuyUnlockingSpeedup(unlocking.rewardContainerInstanceId, PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "unlocking"),
          KrakenUtility.GetDefaultFailureCallback(requestingController));
      };
      // The price comes from the tracker's current speedup cost, so it is read at the time the
      // confirm is shown.
      ConfirmPoints(requestingController, tracker.GetSpeedupCost(), "Speed Up", description, spendPoints);
    } else {
      KrakenScreenController.Instance.ShowAlertModal("Missing Chest Unlocking", "The unlocking you are speeding up is missing!");
    }
  }
}
