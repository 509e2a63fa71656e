/*
 * Clan settings dialog that shows a group's tag, name, description and auto-join flag. Description
 * and auto-join are editable only for the player's own clan, and only with the OWNER or
 * VP_OF_CONQUEST role. Setup takes one Group. OnShow subscribes to the GroupStore's group only for
 * the player's clan, and OnHide undoes that, tracked by the observing flag. Edits go to
 * GroupManager behind an activity indicator, and successful responses for the player's clan are
 * passed to GroupStore.HandleGroupUpdate. Leaving as owner first hands ownership to another
 * member, or disbands the clan when the owner is alone.
 */
using JALMELIO.UI;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;

public class ClanSettingDialogController : KrakenDialogController {
    public InputField tagInput;
    public InputField nameInput;
    public InputField descriptionInput;
    public ToggleController autoJoinToggle;
    public ToggleController clanMessageToggle;
    public ToggleController notificationToggle;

    public ButtonStyleController leaveButton;

    private Group group;
    private bool observing;

    /// <summary>
    /// Expects exactly one argument; any other count logs and returns without setting a group.
    /// args[0] is cast with as.
    /// </summary>
    public override void Setup(params object[] args) {
        if (args.Length != 1) {
            Logging.LogError("{0}: 1 parameter expected [(Group) group], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }

        UpdateGroup(args[0] as Group);
    }

    /// <summary>
    /// Observes the store only for the player's own clan, and the observing flag lets OnHide remove
    /// exactly what was added. Requires Setup to have set group first.
    /// </summary>
    public override void OnShow() {
        var groupStore = Singleton<GroupStore>.Instance;

        if (this.group.id == groupStore.groupId) {
          observing = true;
          groupStore.group.Observe(OnGroupUpdate);
        }

        base.OnShow();
    }

    public override void OnHide() {
        var groupStore = Singleton<GroupStore>.Instance;

        if (observing) {
            observing = false;
            groupStore.group.RemoveObservation(OnGroupUpdate);
        }

        base.OnHide();
    }

    /// <summary>
    /// Reads the store's current group rather than the dialog's copy, and ignores a null value.
    /// </summary>
    public void OnGroupUpdate() {
        var group = Singleton<GroupStore>.Instance.group.val;
        if (group != null) {
            UpdateGroup(Singleton<GroupStore>.Instance.group.val);
        }  
    }

    private void UpdateGroup(Group group) {
        this.group = group;

        var groupStore = Singleton<GroupStore>.Instance;
        // Editing rights need both the player's own clan and a role of OWNER or VP_OF_CONQUEST.
        var isOwner = 
            groupStore.groupId == group.id && 
            (groupStore.groupInfo.val.role == Role.OWNER || 
                groupStore.groupInfo.val.role == Role.VP_OF_CONQUEST);

        tagInput.text = group.tag;
        nameInput.text = group.name;
        descriptionInput.text = group.description;
        descriptionInput.readOnly = !isOwner;
        descriptionInput.interactable = isOwner;

        autoJoinToggle.isOn = group.autoAcceptJoin;
        autoJoinToggle.SetEnabled(isOwner);

        // Leave is offered whenever the dialog shows the player's own clan, whatever the role.
        leaveButton.gameObject.SetActive(groupStore.groupId == group.id);
    }

    public void OnDescriptionEditEnded(string value) {
        // Sends only when the field is editable and the text differs from the stored description.
        // On success the indicator stops, and a response for the player's clan is handed to the
        // store.
        if (!descriptionInput.readOnly && !value.Equals(group.description)) {
            ActivityIndicatorController.StartActivityIndicator(this.gameObject, true);
            GroupManager.SetDescription(
                group.id, value, 
                (Group data) => {
                    ActivityIndicatorController.StopActivityIndicator(this.gameObject);

                    if (data.id == Singleton<GroupStore>.Instance.groupId) {
                        Singleton<GroupStore>.Instance.HandleGroupUpdate(data);
                    }

                }, 
                KrakenUtility.GetDefaultFailureCallback(this.gameObject));
        }
    }

    public void OnAutoJoinValueChanged(bool value) {
        // A value equal to the group's stored flag sends no request.
        if (group.autoAcceptJoin != value) {
            ActivityIndicatorController.StartActivityIndicator(this.gameObject, true);
            GroupManager.SetAutoAcceptJoin(
                group.id, value, 
                (Group data) => {
                    ActivityIndicatorController.StopActivityIndicator(this.gameObject); 

                    if (data.id == Singleton<GroupStore>.Instance.groupId) {
                        Singleton<GroupStore>.Instance.HandleGroupUpdate(data);
                    }
                }, 
                KrakenUtility.GetDefaultFailureCallback(this.gameObject));
        }
    }

    public void OnClanMessageValueChanged(bool value) {
    }

    public void OnNotificationValueChanged(bool value) {
    }

    public void OnLeaveClanButtonClicked() {
        var groupStore = Singleton<GroupStore>.Instance;

        // Only an OWNER goes through the hand-over path. Every other member, including
        // VP_OF_CONQUEST, gets the plain leave confirmation.
        if (groupStore.groupId == group.id && groupStore.groupInfo.val.role == Role.OWNER) {
          GroupManager.GetMembers(group.id,
            (GroupMembersPacket data) => {
              var members = data.groupMembers;

              // Sort members: First by role, then by power
              members.Sort((GroupMember gm1, GroupMember gm2) => {
                var roleComparison = gm1.role.CompareTo(gm2.role);
                if (roleComparison != 0) {
                  return roleComparison;
                }

                return ((int)gm2.power.GetValueOrDefault()).CompareTo((int)gm1.power.GetValueOrDefault());
              });

              // Owner is the only member. Delete group.
              if (members.Count == 1) {
                KrakenScreenController.Instance.ShowConfirmationModal(
                  (string)new LocalizedString("Warning"),
                  (string)new LocalizedString("This will disband the clan\n\nThis will make you ineligible to participate in current Clan Quests!\n\nContinue?"),
                  null,
                  () => {
                    DeleteGroup();
                  });
              }
              // Change ownership to the next on the list
              else {
                // members[1], the second entry after sorting, becomes the owner. The leave request
                // is sent only after ChangeGroupOwner succeeds.
                var newOwnerId = members[1].userId;
                KrakenScreenController.Instance.ShowConfirmationModal(
                  (string)new LocalizedString("Confirmation"),
                  (string)new LocalizedString("Are you sure you want to leave your clan?\n\nThis will make you ineligible to participate in current Clan Quests!\n\nContinue?"),
                  null,
                  () => {
                    GroupManager.ChangeGroupOwner(group.id, newOwnerId,
                      (Group groupData) => {
                        LeaveGroup();
                      },
                      KrakenUtility.GetDefaultFailureCallback(null));
                  });
              }
            },
            KrakenUtility.GetDefaultFailureCallback(this.gameObject));
        } else {
            KrakenScreenController.Instance.ShowConfirmationModal(
                (string)new LocalizedString("Confirmation"),
                (string)new LocalizedString("Are you sure you want to leave your clan?\n\nThis will make you ineligible to participate in current Clan Quests!\n\nContinue?"),
                null, 
                () => { LeaveGroup(); });
        }
    }

    /// <summary>
    /// Both DeleteGroup and LeaveGroup show the activity indicator, then stop it and close this
    /// dialog on success. Failures go to the default failure callback for this object.
    /// </summary>
    private void DeleteGroup() {
      ActivityIndicatorController.StartActivityIndicator(this.gameObject, true);
      GroupManager.DeleteGroup(
          group.id,
          (GroupInfoPacket data) => {
              ActivityIndicatorController.StopActivityIndicator(this.gameObject);
              KrakenScreenController.Instance.HideDialog<ClanSettingDialogController>();
          },
          KrakenUtility.GetDefaultFailureCallback(this.gameObject));
    }

    /// <summary>
    /// Also plays the leave sound once the server confirms.
    /// </summary>
    private void LeaveGroup() {
      ActivityIndicatorController.StartActivityIndicator(this.gameObject, true);
      GroupManager.LeaveGroup(
          group.id,
          (GroupInfoPacket data) => {
            ActivityIndicatorController.StopActivityIndicator(this.gameObject);
            KrakenScreenController.Instance.HideDialog<ClanSettingDialogController>();

            AudioController.Instance.PlayInterfaceGroupLeaveFinished();
          },
          KrakenUtility.GetDefaultFailureCallback(this.gameObject));
    }
}
