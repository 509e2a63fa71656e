/*
 * Indexes role descriptions, icons and permission lists by integer key when the asset is enabled.
 * getRoleInfo returns the role for a key, or logs an error and returns null.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Utility;
using UnityEngine;

[Serializable]
public class RoleStringContainer : ScriptableObject
{
    public RoleInfo[] roleInfos;

    private Dictionary<int, RoleInfo> roleInfoMapping = new Dictionary<int, RoleInfo>();

    private void OnEnable()
    {
        ReconstructRoleInfoMapping();
    }

    public void ReconstructRoleInfoMapping()
    {
        roleInfoMapping.Clear();

        if (roleInfos != null)
        {
            for (int i = 0; i < roleInfos.Length; ++i)
            {
                // Add throws on a repeated key, so each role key must be unique in roleInfos.
                roleInfoMapping.Add(roleInfos[i].key, roleInfos[i]);
            }
        }
    }

    public RoleInfo getRoleInfo(int key)
    {
        RoleInfo roleInfo = null;
        // Callers receive null on a miss and must check for it.
        if(!roleInfoMapping.TryGetValue(key, out roleInfo))
        {
            Logging.LogError("{0}: Failed to get role info for: {1}", Logging.GetLogPrefix(this),  key);
        }

        return roleInfo;
    }

}

[Serializable]
public class RoleInfo
{
    public int key;
    public string name;
    public Sprite icon;
    public string description;
    public List<PermissionInfo> permissions = new List<PermissionInfo>();

    /// <summary>
    /// Defaults to key 0 with empty texts, and permissions starts as an empty list.
    /// </summary>
    public RoleInfo()
    {
        key = 0;
        name = string.Empty;
        description = string.Empty;
        icon = null;
    }
}

[Serializable]
public class PermissionInfo
{
    public string name;
    public string description;
    public int key;

    public PermissionInfo()
    {
        name = string.Empty;
        description = string.Empty;
        key = 0;
    }
}
