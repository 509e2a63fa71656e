/*
 * Table cell for one notice in the news dialog. Setup fills the title from a per-type lookup that
 * falls back to "News", the message from the notice's data, and a relative timestamp. It then sets
 * up the view and delete controls from the parent dialog's trash toggle. The view button runs a
 * per-type callback when one is registered.
 */
using System.Collections.Generic;
using JALMELIO.Utility;
using JALMELIO.Extension;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class NewsDialogItemController : TableViewCell
{
  private delegate void NewsDialogItemOnClickCallback(Notice notice);

  private static readonly string newsTypeTitleDefault = "News";

  private static Dictionary<NoticeType, string> newsTypeTitles = new Dictionary<NoticeType, string>
  {
    { NoticeType.IMPORTANT_NEWS, "IMPORTANT NEWS" },
    { NoticeType.MESSAGE, "Message" },
    { NoticeType.COMBAT, "Battle report" },
    { NoticeType.SCOUT, "Scout report" },
    { NoticeType.GROUP_MESSAGE, "Clan message" },
    { NoticeType.GROUP_ALERT, "Clan alert" },
    { NoticeType.TROOPS_RECEIVED, "Troops received" },
    { NoticeType.SPEEDUP_RECEIVED, "Speed up received" }
  };

  /// <summary>
  /// A notice type counts as actionable only when it has an entry here; both Setup and
  /// OnViewButtonClicked look it up by notice.type.
  /// </summary>
  private static readonly Dictionary<NoticeType, NewsDialogItemOnClickCallback> actionableCallbacks =
    new Dictionary<NoticeType, NewsDialogItemOnClickCallback>();

  public Image icon;
  public Text title;
  public Text message;
  public Text timestamp;
  public Button viewButton;
  public Image viewImage;
  public Button deleteButton;

  private NewsDialogController parent;
  private Notice notice;

  public void Setup(NewsDialogController parent, Notice notice, int lastViewedId)
  {
    this.parent = parent;
    this.notice = notice;

    this.title.text = newsTypeTitles.GetValueOrDefault(notice.type, newsTypeTitleDefault);
    // A missing key gives an empty string, while a value that is not a string gives null through
    // the as cast.
    this.message.text = notice.data.GetValueOrDefault("message", string.Empty) as string;
    this.timestamp.text = KrakenUtility.TimestampToTimeSince(notice.timestamp);

    bool actionable = actionableCallbacks.ContainsKey(notice.type);
    bool isTrashMode = this.parent.trashToggle.isOn;
    // The view button needs both an actionable type and trash mode off. The image's enabled flag
    // follows actionability while its GameObject follows trash mode, so the image shows only when
    // both hold.
    this.viewButton.interactable = actionable && !isTrashMode;
    this.viewImage.enabled = actionable;
    this.viewImage.gameObject.SetActive(!isTrashMode);
    this.deleteButton.gameObject.SetActive(isTrashMode);
  }

  public void OnViewButtonClicked()
  {
    // An unregistered type returns null, so clicking such a notice does nothing.
    NewsDialogItemOnClickCallback callback = actionableCallbacks.GetValueOrDefault(notice.type);

    if (callback != null)
    {
      callback(notice);
    }
  }
  
  public void OnDeleteButtonClicked()
  {
    KrakenScreenController.Instance.ShowAlertModal("Not There Yet", "Notice deletion has not been implemented yet.");
  }
}
