/*
 * Modal for viewing a clan member and changing their rank. Setup takes the member, their group
 * info and their power, and reads the sorted role list and the viewer's own role. The modal then
 * acts as data source for a collection view with one row per role, marked as the member's current
 * role, the selected role, or locked. Selecting a row changes selectedRole and refreshes the list.
 * Saving transfers ownership after a confirmation, sets the new role, or shows an alert, depending
 * on the selected role and the viewer's role. Setup must run before OnShow, which reloads the list
 * from roles.
 */
using JALMELIO;
using JALMELIO.UI;
using JALMELIO.Utility;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClanMemberModalController : KrakenModalController, ICollectionViewDataSource
{
    private List<ClanRankModalItemController> rankModalItems = new List<ClanRankModalItemController>();

    public Image rankIcon;
    public TextMeshProUGUI username;
    public TextMeshProUGUI userPower;
    public CollectionView rankCollectionView;

    private User user;
    private GroupInfo groupInfo;
    private ulong power;

    private RoleStringContainer roleStrings;
    private List<Role> roles;
    private Role ownRole;
    private Role selectedRole;

    public override void Setup(params object[] args)
    {
        // A wrong count is only logged. The fields keep their earlier values and the rest of Setup
        // still runs on them.
        if (args.Length != 3)
        {
            Logging.LogError("{0}: 3 parameters expected [(User) user, (GroupInfo) groupInfo, (ulong) power], got {1}", Logging.GetLogPrefix(this), args.Length);
        } else
        {
            user = (User)args[0];
            groupInfo = (GroupInfo)args[1];
            power = (ulong)args[2];
        }

        rankCollectionView.SetDataSource(this);

        roleStrings = AssetStore.Instance.GetRolePermissionStrings(this);
        roles = Singleton<TechTreeStore>.Instance.GetSortedRoles();
        // The viewer's own role, read from the current group store. It is not the role of the
        // member being shown.
        ownRole = Singleton<GroupStore>.Instance.groupInfo.val.role;
        // The selection starts at the member's current role, so Save with no change just closes
        // the modal.
        selectedRole = groupInfo.role;

        username.text = user.username;
        userPower.text = KrakenUtility.FormatDecimal(power);

        RoleInfo roleInfo = roleStrings.getRoleInfo((int)groupInfo.role);
        rankIcon.sprite = roleInfo.icon;
    }

    public override void OnShow()
    {
        rankCollectionView.OnDataSetChanged();

        base.OnShow();
    }

    protected override void OnDisable()
    {
        rankCollectionView.Clean();
        AssetStore.Instance.ClearQueriedAssets(this);
    }

    public void OnSaveButtonClicked()
    {
        if (groupInfo.role != selectedRole)
        {
            // Chosen only when the owner picks the owner role. The transfer needs a confirmation,
            // and the store is updated only if the returned group is the viewer's current group.
            if (selectedRole == Role.OWNER && ownRole == Role.OWNER)
            {

                KrakenScreenController.Instance.ShowConfirmationModal(new LocalizedString("Transfer clan ownership?"), new LocalizedString("Are you sure you want to transfer the ownership of your clan?"), null, () => {
                     GroupManager.ChangeGroupOwner(groupInfo.groupId, user.userId, (Group data) =>
                        {
                            if (data.id == Singleton<GroupStore>.Instance.groupId)
                                Singleton<GroupStore>.Instance.HandleGroupUpdate(data);

                            KrakenScreenController.Instance.HideModal<ClanMemberModalController>();
                        }, KrakenUtility.GetDefaultFailureCallback(), true);
     
                }, null);
            }
            else if (selectedRole > ownRole)
            {
                GroupManager.SetMemberRole(groupInfo.groupId, user.userId, (int)selectedRole, (GroupMember data) =>
                {
                    Singleton<GroupStore>.Instance.HandleUpdateMember(data);
                    KrakenScreenController.Instance.HideModal<ClanMemberModalController>();
                }, KrakenUtility.GetDefaultFailureCallback(), true);
            }
            else
            {
                KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Ooops"), new LocalizedString("You can't promote this clan member to this rank."));
            }
        }
        else
        {
            KrakenScreenController.Instance.HideModal<ClanMemberModalController>();
        }
    }

    public void OnInfoButtonClicked()
    {
        // Closes this modal before the permissions dialog opens.
        KrakenScreenController.Instance.HideModal<ClanMemberModalController>();
        KrakenScreenController.Instance.ShowDialog<ClanRankPermissionDialogController>();
    }

    public int GetItemCount()
    {
        return roles.Count;
    }

    public string GetReuseIdentifier(int index)
    {
        return "ClanRankModalItem";
    }

    /// <summary>
    /// Each row gets three flags: player when it is the member's current role, selected when it
    /// matches selectedRole, and locked when the viewer is not owner and the role value is at most
    /// the viewer's own.
    /// </summary>
    public BasePoolableObject GetItemAt(int index)
    {
        string reuseIdentifier = GetReuseIdentifier(index);
        ClanRankModalItemController modalItem = rankCollectionView.GetItemInstance(index, reuseIdentifier).GetComponent<ClanRankModalItemController>();

        if (modalItem != null)
        {
            var role = roles[index];
            var roleInfo = roleStrings.getRoleInfo((int)role);

            var player = role == groupInfo.role;
            var selected = role == selectedRole;
            var locked = ownRole != Role.OWNER && role <= ownRole;

            modalItem.Setup(role, roleInfo, player, selected, locked);
        }
        else
        {
            Logging.LogError("{0}: grid view returned null item for reuseIdentifier {1}", Logging.GetLogPrefix(this), reuseIdentifier);
        }

        return modalItem.poolableComponent;
    }

    /// <summary>
    /// Taps on locked rows are ignored, so selectedRole never takes a value this viewer cannot
    /// assign.
    /// </summary>
    public void OnItemSelected(int index)
    {
        if (ownRole != Role.OWNER && roles[index] <= ownRole)
            return;

        selectedRole = roles[index];
        rankCollectionView.OnDataSetChanged();
    }
}
