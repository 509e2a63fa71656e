/*
 * Rank entry for one role key. The constructor fetches the role string container from AssetStore
 * with this datum as owner and looks up that role's info once. Name, description and icon are read
 * from that info. When the lookup returned null, they fall back to empty strings and a null icon.
 * Clean releases the queried assets.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;

public class RoleDatum : IRankDatum
{
    public int roleKey;
    public RoleStringContainer roleContainer;
    RoleInfo roleInfo;
    public RoleDatum(int key)
    {
        roleKey = key;
        roleContainer = AssetStore.Instance.GetRolePermissionStrings(this);
        roleInfo = roleContainer.getRoleInfo(roleKey);
    }
    public string ReuseId
    {
        get { return "Role"; }
    }

    public string DisplayName
    {
        get { return roleInfo != null ? roleInfo.name : string.Empty; }
    }

    public string DisplayValue
    {
        get { return roleInfo != null ? roleInfo.description : string.Empty; }
    }

    public Sprite DisplayIcon
    {
        get { return roleInfo != null ? roleInfo.icon : null; }
    }

    public void Clean()
    {
        AssetStore.Instance.ClearQueriedAssets(this);
    }
}
