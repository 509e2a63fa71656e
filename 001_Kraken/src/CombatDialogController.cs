/*
 * Shows combat-related notices, newest first, in a table. OnNoticesUpdate rebuilds the list from
 * NoticeStore using eight notice types and runs again on every store change while the dialog is
 * shown. OnShow also dismisses related toast categories. OnHide records the newest shown notice's
 * timestamp as the last one viewed.
 */
using System;
using System.Collections.Generic;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class CombatDialogController : KrakenDialogController, ITableViewDataSource {
    public CombatDialogItemController itemController;
    public TableView tableView;
    public Image trashIcon;
    public Toggle trashToggle;

    private List<Notice> notices = new List<Notice>();

    #region UnityEvent

    protected override void Awake() {
        base.Awake();

        tableView.dataSource = this;
    }

    /// <summary>
    /// Setup turns off trash mode, rebuilds the list and scrolls back to the top each time the
    /// dialog is configured.
    /// </summary>
    public override void Setup(params object[] args) {
        trashToggle.isOn = false;
        OnNoticesUpdate();
        tableView.scrollY = 0f;
    }

    public override void OnShow() {
        base.OnShow();

        NoticeStore.Instance.notices.Observe(OnNoticesUpdate);

        KrakenToastOverlayController overlay = KrakenScreenController.Instance.toastOverlay;
        overlay.DismissCategory(ToastType.BattleComplete);
        overlay.DismissCategory(ToastType.CityAttacked);
        overlay.DismissCategory(ToastType.ScoutingComplete);
        overlay.DismissCategory(ToastType.GatheringComplete);
        overlay.DismissCategory(ToastType.Scouted);
        overlay.DismissCategory(ToastType.GiftReceived);
        overlay.DismissCategory(ToastType.GiftReturned);
        tableView.ReloadData();
    }

    public override void OnHide() {
        NoticeStore.Instance.notices.RemoveObservation(OnNoticesUpdate);
        // notices[0] is the newest notice because of the descending sort. This only runs when at
        // least one notice is listed.
        if (notices.Count > 0) {
            NoticeStore.Instance.SetLastViewedCombatTimestamp(notices[0].timestamp);
        }
        base.OnHide();
    }
    #endregion

    public void OnNoticesUpdate() {
        notices.Clear();

        foreach (Notice notice in NoticeStore.Instance.notices.Values) {
            if (notice.type == NoticeType.COMBAT ||
                notice.type == NoticeType.SCOUT ||
                notice.type == NoticeType.GATHERING ||
                notice.type == NoticeType.SCOUTED ||
                notice.type == NoticeType.OFFENSIVE_REINFORCEMENT ||
                notice.type == NoticeType.DEFENSIVE_REINFORCEMENT ||
                notice.type == NoticeType.RESOURCES_RECEIVED ||
                notice.type == NoticeType.RESOURCES_RETURNED) {
                notices.Add(notice);
            }
        }

        // The comparison arguments are reversed, so the sort is descending by timestamp and the
        // newest notice comes first.
        notices.Sort((n1, n2) => n2.timestamp.CompareTo(n1.timestamp));
        tableView.ReloadData();
    }

    #region ITableViewDataSource

    public int GetNumberOfRowsForTableView(TableView tableView) {
        return notices.Count;
    }

    public float GetHeightForRowInTableView(TableView tableView, int row) {
        // Every row uses the template's current rect height, so all cells must be the same height.
        return (itemController.transform as RectTransform).rect.height;
    }

    public TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
        // Cells are reused by identifier when one is available. Otherwise a new copy of the
        // template is created and named. The parent and notice are set on every reuse.
        CombatDialogItemController cell = tableView.GetReusableCell(itemController.reuseIdentifier) as CombatDialogItemController;
        if (cell == null) {
            cell = Instantiate(itemController);
            cell.name = "CombatMenuCell";
        }

        cell.parent = this;

        cell.Setup(notices[row]);

        return cell;
    }

    #endregion

    public void OnTrashButtonClicked(bool enabled) {
        UIAssetContainer uiAsset = SingletonBehaviour<AssetContainerController>.Instance.uiAsset;
        trashIcon.sprite = enabled ? uiAsset.misc.trashOn : uiAsset.misc.trashOff;
        // Reloading makes every visible cell set itself up again after the trash mode changes.
        tableView.ReloadData();
    }
}
