/*
 * Header cell that shows a rank's name and icon from role strings it requests with itself as the
 * owner. An unknown role key gives empty text and no icon. Cleanup releases the queried assets and
 * drops the references.
 */
using Tacticsoft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClanMemberRankHeaderController : TableViewCell {
    public TextMeshProUGUI rankText;
    public Image rankIcon;

    private RoleStringContainer roleContainer;

    public void Setup(int roleKey) {
        this.roleContainer = AssetStore.Instance.GetRolePermissionStrings(this);
        var roleInfo = this.roleContainer.getRoleInfo(roleKey);

        rankText.text = roleInfo != null ? roleInfo.name : string.Empty;
        rankIcon.sprite = roleInfo != null ? roleInfo.icon : null;
    }

    public void Cleanup() {
        AssetStore.Instance.ClearQueriedAssets(this);
        roleContainer = null;
        rankIcon = null;
    }
}
