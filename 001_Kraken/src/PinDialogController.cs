/*
 * Dialog that lists the player's map pins in a TableView and acts as its data source.
 * OnBookmarksUpdate copies RealmStore's bookmarks, sorts them by name, updates the used/maximum
 * slot header and reloads the table; it runs from Setup and, while the dialog is shown, on each
 * store change. Each row is a PinDialogItemController that reads this dialog's trash toggle to
 * switch between view and delete modes.
 */
using System.Collections.Generic;
using JALMELIO.Utility;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;

public class PinDialogController : KrakenDialogController, ITableViewDataSource
{
  private List<Bookmark> bookmarks = new List<Bookmark>();

  public PinDialogItemController itemController;
  public TableView tableView;
  public Text header;
  public Image trashIcon;
  public Toggle trashToggle;

  protected override void Awake()
  {
    base.Awake();
    tableView.dataSource = this;
  }

  public override void Setup(params object[] args)
  {
    this.trashToggle.isOn = false;
    
    this.OnBookmarksUpdate();
    this.tableView.scrollY = 0;
  }

  public override void OnShow()
  {
    base.OnShow();
    RealmStore.Instance.bookmarks.Observe(this.OnBookmarksUpdate);
  }

  public override void OnHide()
  {
    RealmStore.Instance.bookmarks.RemoveObservation(this.OnBookmarksUpdate);
    base.OnHide();
  }

  public void OnBookmarksUpdate()
  {
    this.bookmarks.Clear();
    this.bookmarks.AddRange(RealmStore.Instance.bookmarks.Values);
    // Sorted alphabetically by name using string.CompareTo, which follows the current culture.
    this.bookmarks.Sort((b1, b2) => b1.name.CompareTo(b2.name));
    
    // The header shows used slots over maximum slots; for example, 3 pins with 10 slots reads
    // "3/10".
    int current = RealmStore.Instance.bookmarks.Count;
    int max = ConfigStore.Instance.maxBookmarkSlots;
    this.header.text = string.Format(new LocalizedString("{0}/{1}"), current, max);
    this.tableView.ReloadData();
  }

  public int GetNumberOfRowsForTableView(TableView tableView)
  {
    return bookmarks.Count;
  }

  public float GetHeightForRowInTableView(TableView tableView, int row)
  {
    // Every row uses the template's fixed height.
    return (this.itemController.transform as RectTransform).rect.height;
  }

  public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
  {
    PinDialogItemController cell = tableView.GetReusableCell(this.itemController.reuseIdentifier) as PinDialogItemController;

    if (cell == null)
    {
      cell = Object.Instantiate(this.itemController);
      cell.name = "PinsMenuCell";
    }

    // parent is assigned before Setup because the cell's Setup reads parent.trashToggle.
    cell.parent = this;
    cell.Setup(this.bookmarks[row]);

    return cell;
  }

  /// <summary>
  /// The reload makes each cell run Setup again, and Setup reads trashToggle.isOn to switch modes.
  /// </summary>
  public void OnTrashButtonClicked(bool enabled)
  {
    var uiAssetContainer = AssetContainerController.Instance.uiAsset;
    this.trashIcon.sprite = enabled ? uiAssetContainer.misc.trashOn : uiAssetContainer.misc.trashOff;
    tableView.ReloadData();
  } 
}
