/*
 * Dialog that lists the player's notices in a Tacticsoft TableView and acts as its data source.
 * OnNoticesUpdate rebuilds a filtered, newest-first list from NoticeStore and reloads the table;
 * it runs from Setup and, while the dialog is shown, on every store change. Setup first records
 * the store's last-viewed id for the cells, then advances the stored id to the highest notice id
 * seen. Row heights grow with the wrapped length of each message, measured with the cell
 * template's text settings.
 */
using JALMELIO.Utility;
using JALMELIO.Extension;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using JALMELIO;

public class NewsDialogController : KrakenDialogController, ITableViewDataSource
{
  public NewsDialogItemController itemController;
  public TableView tableView;
  public Toggle trashToggle;
  public Image trashIcon;

  /// <summary>
  /// Because the list is static, every instance of this dialog shares it, and each rebuild clears
  /// it.
  /// </summary>
  private static List<Notice> notices = new List<Notice>();

  /// <summary>
  /// Captured before Setup updates the store, so cells receive the id as it stood before this
  /// opening.
  /// </summary>
  private int previousLastViewedId;
  private int maxNoticeId;

  protected override void Awake()
  {
    base.Awake();
    tableView.dataSource = this;
  }

  public override void Setup(params object[] args)
  {
    this.trashToggle.isOn = false;
    
    this.previousLastViewedId = NoticeStore.Instance.lastViewedId;
    this.OnNoticesUpdate();

    this.tableView.scrollY = 0;
    
    if (this.maxNoticeId >= 0 && this.maxNoticeId > NoticeStore.Instance.lastViewedId)
    {
      NoticeStore.Instance.SetLastViewedId(this.maxNoticeId);
    }
  }

  public override void OnShow()
  {
    base.OnShow();
    NoticeStore.Instance.notices.Observe(this.OnNoticesUpdate);
  }

  public override void OnHide()
  {
    NoticeStore.Instance.notices.RemoveObservation(this.OnNoticesUpdate);
    base.OnHide();
  }

  public void OnNoticesUpdate()
  {
    notices.Clear();
    // -1 means there are no notices. The maximum covers every notice, including those filtered out
    // below.
    this.maxNoticeId = -1;
    foreach (Notice notice in NoticeStore.Instance.notices.Values)
    {
      // Combat, scouting, gathering, reinforcement and defended-city-attack notices, and any ally
      // notice, are left out of the list.
      if (notice.type != NoticeType.COMBAT &&
          notice.type != NoticeType.SCOUT &&
          notice.type != NoticeType.DEFENDED_CITY_UNDER_ATTACK &&
          notice.type != NoticeType.GATHERING &&
          notice.type != NoticeType.SCOUTED &&
          notice.type != NoticeType.OFFENSIVE_REINFORCEMENT &&
          notice.type != NoticeType.DEFENSIVE_REINFORCEMENT && 
          notice.isAllyNotice == false)
      {
        notices.Add(notice);
      }

      if (notice.id > this.maxNoticeId)
      {
        this.maxNoticeId = notice.id;
      }
    }

    // Sorted descending by timestamp, so the newest notice is row 0.
    notices.Sort((n1, n2) => n2.timestamp.CompareTo(n1.timestamp));

    tableView.ReloadData();
  }

  public int GetNumberOfRowsForTableView(TableView tableView)
  {
    return notices.Count;
  }

  public float GetHeightForRowInTableView(TableView tableView, int row)
  {
    Notice notice = notices[row];
    string message = notice.data.GetValueOrDefault("message", string.Empty) as string;

    Text messageText = this.itemController.message;

    TextGenerationSettings settings = messageText.GetGenerationSettings(
      messageText.GetComponent<RectTransform>().rect.size);

    // A two-line reference string gives the height of two lines, and only text beyond that adds
    // padding; Max keeps the padding from going negative. For example, a template 100 high with a
    // message needing 90 against a 40 baseline gives a row of 150.
    float baseLineHeight = messageText.cachedTextGenerator.GetPreferredHeight(".\n.", settings);
    float msgHeightPadding = Mathf.Max(
      messageText.cachedTextGenerator.GetPreferredHeight(message, settings) - baseLineHeight, 0);

    return (this.itemController.transform as RectTransform).rect.height + msgHeightPadding;
  }

  public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
  {
    // Reuses a pooled cell with the template's reuse identifier, otherwise clones the template.
    NewsDialogItemController cell = tableView.GetReusableCell(this.itemController.reuseIdentifier) as NewsDialogItemController;

    if (cell == null)
    {
      cell = UnityEngine.Object.Instantiate(this.itemController);
      cell.name = "NewsMenuCell";
    }

    cell.Setup(this, notices[row], this.previousLastViewedId);

    return cell;
  }
  
  /// <summary>
  /// Only the icon changes here before the reload; each cell reads trashToggle.isOn itself during
  /// Setup.
  /// </summary>
  public void OnTrashButtonClicked(bool enabled)
  {
    var uiAssetContainer = AssetContainerController.Instance.uiAsset;
    this.trashIcon.sprite = enabled ? uiAssetContainer.misc.trashOn : uiAssetContainer.misc.trashOff;
    tableView.ReloadData();
  }
}
