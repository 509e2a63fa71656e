/// <summary>
/// Describes one permission of one role for rank lists. The constructor fetches role strings from
/// the asset store with this object as the owner key, and Clean releases them. The reuse id is the
/// localized "Permission" string, and only DisplayValue carries content: the permission's
/// description. The name is always empty and the icon is null.
/// </summary>
public class PermissionDatum : IRankDatum {
    public int roleKey;
    public int permissionKey;
    public RoleStringContainer roleContainer;

    public PermissionDatum(int roleKey, int permissionKey){
        this.roleKey = roleKey;
        this.permissionKey = permissionKey;
        this.roleContainer = AssetStore.Instance.GetRolePermissionStrings(this);
    }

    public string ReuseId {
        get {
            return new LocalizedString("Permission");
        }
    }

    public string DisplayName {
        get {
            return string.Empty;
        }
    }

    public string DisplayValue{
        get {
            
            string permission = string.Empty;
            // Returns an empty string when the role is unknown or when none of its permissions has
            // the key. If several permissions share the key, the last one wins.
            RoleInfo roleInfo = roleContainer.getRoleInfo(roleKey);
            if (roleInfo == null) {
                return permission;
            }
            for(int i=0; i<roleInfo.permissions.Count; i++){
                if(roleInfo.permissions[i].key == permissionKey){
                    permission = roleInfo.permissions[i].description;
                }
            }
            return permission; 
        }
    }

    public UnityEngine.Sprite DisplayIcon {
        get {
            return null;
        }
    }

    public void Clean(){
        AssetStore.Instance.ClearQueriedAssets(this);
    }
}
