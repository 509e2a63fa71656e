/*
 * Shows pending clan join requests to clan admins. On show it first checks that the viewer is in a
 * clan and is an admin of it. If so, it subscribes to group-info changes, starts the table
 * source's observation and requests the join list, which it passes to GroupStore. Each later
 * group-info change runs the same check again, so a user who loses admin rights while the dialog
 * is open gets an alert, and dismissing it moves them to another dialog. OnHide removes both
 * subscriptions before the base hide runs.
 */
using System.Collections.Generic;
using UnityEngine;

public class ClanJoinRequestDialog : KrakenDialogController {
    [Header("Join Request List")]
    public Tacticsoft.TableView tableView;
    public Transform viewMount;
    public ClanJoinRequestListHeaderViewController headerPrefab;
    public ClanJoinRequestListItemViewController itemPrefab;

    private ClanJoinRequestTableViewSource tableViewSource;

    /// <summary>
    /// These flags stop repeated checks, such as several group-info updates in a row, from stacking
    /// copies of the same alert modal. Each flag is cleared only in its alert's dismiss callback.
    /// </summary>
    private bool showingClanAlert = false;
    private bool showingNotAnAdminAlert = false;

    #region UnityEvent

    protected override void Awake() {
        base.Awake();
        // The table source is built once from the serialized table, mount and prefabs. After that
        // it is only started and stopped in OnShow and OnHide.
        tableViewSource = new ClanJoinRequestTableViewSource(this, tableView, viewMount, headerPrefab, itemPrefab);
    }

    public override void OnShow() {
        base.OnShow();

        var isValidUser = SanityCheckUser();
        if (isValidUser) {
            // Load new data
            var groupStore = GroupStore.Instance;
            groupStore.groupInfo.Observe(OnGroupInfoUpdate);
            tableViewSource.StartObservation();

            // The group id is read once and captured by the callback, so the response is filed
            // under the group it was requested for, even if group info changes before the reply
            // arrives.
            var groupId = groupStore.groupInfo.val.groupId;
            GroupManager.GetJoinRequests(groupId,
                (UsersPacket data) => {
                    groupStore.HandleJoinRequestsUpdate(groupId, data.users);
                },
                KrakenUtility.GetDefaultFailureCallback());
        }
    }

    public override void OnHide() {
        tableViewSource.StopObservation();

        var groupStore = GroupStore.Instance;
        groupStore.groupInfo.RemoveObservation(OnGroupInfoUpdate);

        base.OnHide();
    }

    #endregion UnityEvent

    private void OnGroupInfoUpdate() {
        SanityCheckUser();
    }

    /// <summary>
    /// Check whether the current user can enter this view. If not, show a custom
    /// prompt.
    /// </summary>
    /// <returns>TRUE if current user is valid</returns>
    bool SanityCheckUser() {
        // Clan membership is checked before admin status, so a user who is neither sees only the
        // no-clan alert.
        var result = false;

        var groupStore = GroupStore.Instance;
        if (!groupStore.isInGroup) {
            ShowNoClanAlert();
        } else if (!groupStore.isAdminInGroup) {
            ShowNotAnAdminAlert();
        } else {
            result = true;
        }

        return result;
    }

    void ShowNoClanAlert() {
        if (!showingClanAlert) {
            KrakenScreenController.Instance.ShowAlertModal(
                (string)new LocalizedString("Not in a clan!"),
                (string)new LocalizedString("You must be in a clan to view the clan hub."),
                null,
                OnNoClanAlertDismissed);

            showingClanAlert = true;
        }
    }

    void OnNoClanAlertDismissed() {
        showingClanAlert = false;

        // Hiding every open dialog first means the join dialog replaces this one instead of
        // opening on top of it.
        KrakenScreenController.Instance.HideDialogs();
        KrakenScreenController.Instance.ShowDialog<ClanJoinDialogController>();
    }

    void ShowNotAnAdminAlert() {
        if (!showingNotAnAdminAlert) {
            KrakenScreenController.Instance.ShowAlertModal(
                (string)new LocalizedString("Not a clan admin!"),
                (string)new LocalizedString("You don't have permissions to accept or reject clan applications!."),
                null,
                OnNotAnAdminAlertDismissed);

            showingNotAnAdminAlert = true;
        }
    }

    void OnNotAnAdminAlertDismissed() {
        showingNotAnAdminAlert = false;

        // Dismissing the not-an-admin alert sends a member back to the clan hub rather than to the
        // join screen.
        KrakenScreenController.Instance.HideDialogs();
        KrakenScreenController.Instance.ShowDialog<ClanHubDialogController>();
    }
}
