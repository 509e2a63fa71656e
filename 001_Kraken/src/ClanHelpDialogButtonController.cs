/*
 * Slides the clan help HUD button open while there are help requests the player can answer, and
 * closed when there are none. A badge shows that count. It observes the group help requests while
 * enabled and refreshes once on enable; clicking plays a sound and opens the clan help request
 * dialog.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClanHelpDialogButtonController : BaseMovingHUDController {

    public BasicBadgeController badgeController;

    public Image buttonImage;

    public override void OnEnable() {
        base.OnEnable();
        Singleton<TimerStore>.Instance.groupHelpRequests.Observe(OnClanHelpUpdate);
        this.OnClanHelpUpdate();
    }

    public override void OnDisable() {
        base.OnDisable();
        Singleton<TimerStore>.Instance.groupHelpRequests.RemoveObservation(OnClanHelpUpdate);
    }

    public void OnClanHelpUpdate() {
        this.UpdateBadge();
        this.UpdateState();
    }

    public void UpdateBadge() {
        this.badgeController.BadgeCount = Singleton<TimerStore>.Instance.HelpableGroupHelpRequests.Count;
    }

    public void UpdateState() {
        int helpReqCount = Singleton<TimerStore>.Instance.HelpableGroupHelpRequests.Count;
        // Toggles only on a mismatch between state and count, so repeated updates with the same
        // count leave it alone.
        if (_state == State.CLOSED && helpReqCount > 0) {
            ToggleState();
        } else if (_state == State.OPEN && helpReqCount == 0) {
            ToggleState();
        }
    }

    public void OnButtonClick() {
        AudioController.Instance.PlayInterfaceHudActivity();
        KrakenScreenController.Instance.ShowDialog<ClanHelpRequestDialogController>();
    }
}
