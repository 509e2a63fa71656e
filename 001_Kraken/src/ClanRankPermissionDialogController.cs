/*
 * Builds a rank permission list. For each role in sorted order it adds one role entry followed by
 * that role's permissions, sorted by ascending enum value. It then signals the display once with
 * OnDataSetChanged. OnHide clears the display.
 */
using System;
using System.Collections.Generic;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class ClanRankPermissionDialogController : KrakenDialogController {
    public RankDisplay rankDisplay;

    #region Events
    public override void Setup(params object[] args) {
        rankDisplay.gameObject.SetActive(true);
    }

    public override void OnShow() {
        base.OnShow();

        SetupPermissions();
    }
    #endregion
    
    void SetupPermissions() {
        List<Role> roles = TechTreeStore.Instance.GetSortedRoles();

        for (int i = 0; i < roles.Count; i++) {
            int role = (int)roles[i];
            rankDisplay.AddData(new RoleDatum(role));
            List<Permission> permissions = TechTreeStore.Instance.PermissionsForRole(roles[i]);
            permissions.Sort((p1, p2) => ((int)p1).CompareTo((int)p2));
            for (int j = 0; j < permissions.Count; j++) {
                int permission = (int)permissions[j];
                rankDisplay.AddData(new PermissionDatum(role, permission));
            }
        }
        rankDisplay.OnDataSetChanged();
    }
	
	public override void OnHide() {
        // Clearing on hide matters because OnShow appends entries to the display without resetting
        // it. Without this, each reopen would add a duplicate set of rows.
        rankDisplay.Clean();
        base.OnHide();
    }
}
