/*
 * Table cell that shows one of two buttons, depending on whether the observed badge count is above
 * zero, and forwards a press to its delegate. It subscribes to the badge when enabled, applies the
 * current state at once, and unsubscribes in Clean.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Tacticsoft;

public class ClanGoToJoinRequestsViewController : TableViewCell {
    
    [Header("Badge")]
    public BadgeController badgeController;
    public GameObject pendingRequestsButton;
    public GameObject noRequestsButton;

    private IClanGoToJoinRequestsViewDelegate viewDelegate;

    public void GoToJoinRequests() {
        viewDelegate.GoToJoinRequests();
    }

    public void Setup(IClanGoToJoinRequestsViewDelegate viewDelegate) {
        this.viewDelegate = viewDelegate;
    }

    public void OnEnable() {
        badgeController.ObserveState(OnBadgeUpdate);
        // Applies the current state immediately; a missing badge count counts as no requests.
        OnBadgeUpdate(badgeController.Locked, badgeController.Enabled, badgeController.BadgeCount.HasValue ? badgeController.BadgeCount.Value : 0);
    }

    public override void Clean() {
        badgeController.RemoveStateObservation(OnBadgeUpdate);
        base.Clean();
    }

    private void OnBadgeUpdate(bool enabled, bool locked, int badgeCount) {
        bool hasRequests = badgeCount > 0;
        pendingRequestsButton.SetActive(hasRequests);
        noRequestsButton.SetActive(!hasRequests);
    }
}
