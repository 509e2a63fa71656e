/*
 * Inbox dialog that lists mail in a TableView, newest first, and shows an empty view when there is
 * none. OnShow turns trash mode off, draws the current mail and then observes the mail store.
 * OnHide stops observing. The table has one row per mail plus a fixed-height footer row. Switching
 * trash mode swaps the icon and reloads the table, because each row reads the toggle when it is
 * set up.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using JALMELIO.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using Tacticsoft;
using UnityEngine.UI;

public class InboxDialogController : KrakenDialogController, ITableViewDataSource
{
    /// <summary>
    /// Static, so the list is shared by all instances. It is rebuilt from the store on every
    /// update.
    /// </summary>
    private static List<Mail> mails = new List<Mail>();

    /// <summary>
    /// Height of the extra blank row at the end of the table.
    /// </summary>
    private static float TABLE_FOOTER_HEIGHT = 76f;

    public InboxDialogItemController itemController;

	public TableView tableView;
    public GameObject emptyView;

    public Toggle trashToggle;
    public Image trashIcon;
	
    protected override void Awake()
	{
		base.Awake();
		tableView.dataSource = this;
	}

    public override void Setup(params object[] args)
    {
        // Each Setup scrolls the table back to the top.
        tableView.scrollY = 0f;
    }

    public override void OnShow()
    {
        // Trash mode is off each time the dialog opens.
        trashToggle.isOn = false;

        // Draws once before observing, so the list does not wait for the first store change.
        OnMailsUpdate();
        MailStore.Instance.mails.Observe(OnMailsUpdate);

        base.OnShow();
    }

    public override void OnHide()
    {
        MailStore.Instance.mails.RemoveObservation(OnMailsUpdate);

        base.OnHide();
    }

    public void OnMailsUpdate()
    {
        mails.Clear();
        mails.AddRange(MailStore.Instance.mails.Values);
        // Compares m2 with m1 for a newest-first order. For example, timestamp 200 sorts above
        // 100.
        mails.Sort((m1, m2) => m2.timestamp.CompareTo(m1.timestamp));

        // When there is no mail, the table is hidden and not reloaded, and the empty view is shown
        // instead.
        if (mails.Count > 0)
        {
            tableView.ReloadData();
            tableView.gameObject.SetActive(true);
            emptyView.SetActive(false);
        }
        else
        {
            tableView.gameObject.SetActive(false);
            emptyView.SetActive(true);
        }
    }

    #region TableView Delegate
    public int GetNumberOfRowsForTableView(TableView tableView)
	{
        // In addition to the actual items, also add 1 for padding purposes.
		return mails.Count + 1;
	}
	
	public float GetHeightForRowInTableView(TableView tableView, int row)
	{
        if (row < mails.Count)
        {
            // Mail rows take the height of the item template's RectTransform.
            return (((RectTransform)itemController.transform).rect.height);
		}
		else
		{
            return InboxDialogController.TABLE_FOOTER_HEIGHT;
		}
	}
	
	public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
        if (row < mails.Count)
        {
            // The result is null when no reusable cell of this type exists, and then a new copy of
            // the template is made.
            InboxDialogItemController cell = tableView.GetReusableCell(itemController.reuseIdentifier) as InboxDialogItemController;

            if (cell == null)
            {
                cell = Instantiate(itemController);
                cell.name = "InboxDialogItem";

            }

            cell.Setup(this, mails[row]);
            return cell;
        }
        else
        {
            // The footer uses a bare TableViewCell on a new GameObject, shared through the
            // "EmptyItem" reuse id.
            TableViewCell cell = tableView.GetReusableCell("EmptyItem");

            if (cell == null)
            {
                GameObject obj = new GameObject("EmptyItem");
                cell = obj.AddComponent<TableViewCell>();
                cell.cellReuseIdentifier = "EmptyItem";
            }

            return cell;
        }
	}
    #endregion

    #region IBAs
    public void OnTrashButtonClicked(bool enabled)
    {
        UIAssetContainer uiAsset = AssetContainerController.Instance.uiAsset;
        trashIcon.sprite = enabled ? uiAsset.misc.trashIconOn : uiAsset.misc.trashIconOff;

        // Rows read trashToggle.isOn when set up, so a reload makes them switch between view and
        // delete controls.
        tableView.ReloadData();
    }

    public void OnComposeButtonClicked()
    {
        KrakenScreenController.Instance.ShowModal<InboxComposeModalController>();
    }
    #endregion
}
