/*
 * Handles clan chests, and both public methods first check the chest unfolding step.
 * ShowMissingChestUnfoldingModel shows a locked-chest modal and returns true when step CHEST level
 * 1 is not unfolded, and the callers then stop. CollectClanChest then asks the server to collect.
 * On success it stops the activity indicator and shows the reveal modal, except for chests that
 * drop from world PvE.
 */
using JALMELIO;
using UnityEngine;

public class ClanRewardService : AbstractPointsService {
  #region Internal methods

  private static bool ShowMissingChestUnfoldingModel() {
    var step = UnfoldingStep.CHEST;
    if (!UnfoldingService.IsUnfolded(step, 1)) {
      var buildingName = step;
      string title = new LocalizedString("Clan Chest Locked!");
      string target = new LocalizedString("You'll need to rebuild the Clan Tavern to access clan chest.");
      UnfoldingService.ShowMissingUnfoldingModal(buildingName, 1, title, target, null, new LocalizedString("Clan chests are temporarily unavailable. Please visit the forum for updates."));
      return true;
    }
    return false;
  }

  #endregion

  public static void ClanChestLink() {
    if (ShowMissingChestUnfoldingModel()) { return; }

    KrakenScreenController.Instance.ShowDialog<ClanHubDialogController>(ClanHubDialogController.Tab.ClanChestTab);
  }

  public static void CollectClanChest(GameObject requestingController, UserClanChest clanChest) {
    if (ShowMissingChestUnfoldingModel()) { return; }

    ActivityIndicatorController.StartActivityIndicator(requestingController);
    // The instance id, the PvE flag and the store entry are read before the request and captured
    // for the success lambda.
    var clanChestInstanceId = clanChest.instanceId;
    var isWorldPveChest = clanChest.ClanChest.DropsFromWorldPve;
    UserClanChest userClanChest;
    Singleton<ClanRewardStore>.Instance.chests.TryGetValue(clanChestInstanceId, out userClanChest);
    ClanRewardManager.CollectClanChest(clanChestInstanceId, (RewardCollectingPacket data) => {
      if (requestingController != null) {
        ActivityIndicatorController.StopActivityIndicator(requestingController);
      }
      // PvE chests and null packets skip the reveal modal.
      if (data != null && !isWorldPveChest) {
        KrakenScreenController.Instance.ShowModal<ChestRevealModalController>(userClanChest.ClanChest.displayedAsset, data);
      }
    }, KrakenUtility.GetDefaultFailureCallback(requestingController));
  }
}
