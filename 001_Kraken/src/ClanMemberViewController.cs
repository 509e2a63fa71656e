/*
 * Fills one member row with the member's name, avatar, rank icon and power. It shows map
 * coordinates only for members of the viewer's current group who have both coordinates. Tapping
 * the row passes the stored member to the delegate.
 */
using Tacticsoft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClanMemberViewController : TableViewCell {
    [Header("Indentifiers")]
    public Image memberIcon;
    public Image rankIcon;
    public TextMeshProUGUI memberName;

    [Header("Stats")]
    public TextMeshProUGUI power;
    public GameObject locationMount;
    public TextMeshProUGUI location;

    const string NO_POWER_STRING = "--";

    IClanMemberViewDelegate viewDelegate;
    GroupMember groupMember;

    /// <summary>
    /// roleInfo is read without a null check, so the caller must pass a resolved role.
    /// </summary>
    public void Setup(IClanMemberViewDelegate viewDelegate, GroupMember groupMember, RoleInfo roleInfo) {
        rankIcon.sprite = roleInfo.icon;

        this.viewDelegate = viewDelegate;
        this.groupMember = groupMember;

        SetupInfo(groupMember);
    }

    public void ViewGroupMember() {
        viewDelegate.ViewGroupMember(groupMember);
    }

    void SetupInfo(GroupMember groupMember) {
        memberName.text = groupMember.username;

        var avatarId = (groupMember.avatarType == UserAvatarType.AVATAR) ? groupMember.avatarId : 0;
        AssetStore.Instance.GetItemAssetAsync(this, avatarId, sprite => {
            memberIcon.sprite = sprite;
        });

        // A missing power value shows the placeholder string, not zero.
        if (groupMember.power.HasValue) {
            power.text = KrakenUtility.FormatDecimal(groupMember.power.Value);
        } else {
            power.text = NO_POWER_STRING;
        }

        var currentGroupId = GroupStore.Instance.groupId;
        // Coordinates appear only when the member's group matches the current group id, that id is
        // not null, and both x and y are present. In any other case the location view is hidden.
        if (currentGroupId == groupMember.groupId && currentGroupId != null && groupMember.x != null && groupMember.y != null) {
            locationMount.SetActive(true);
            location.text = KrakenUtility.FormatCoordinate(groupMember.x.Value, groupMember.y.Value);
        } else {
            locationMount.SetActive(false);
        }
    }
}
