/*
 * Dialog that creates a map pin at a world coordinate. Setup receives the coordinate, a suggested
 * name and an optional site, shows them, and picks the pin type from the site. OnPinClicked
 * refuses a coordinate that already has a pin, then sends x, y, the edited name and the chosen
 * type to WorldManager.CreateBookmark. On success it marks each returned bookmark visible in
 * PreferenceStore and closes the dialog. OnHide resets the stored coordinate to -1 so a previous
 * showing's coordinate is not kept.
 */
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.UI;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;

public class CreatePinDialogController : KrakenDialogController
{
  public Text coordinateText;
  public InputField input;

  private int x;
  private int y;
  private Bookmark.Type pinType;

  private PreferenceStore preferenceStore;

  protected override void Awake()
  {
    base.Awake();
    this.preferenceStore = PreferenceStore.Instance;
  }

  public override void Setup(params object[] args)
  {
    // On a wrong argument count Setup returns early, so x, y, the text fields and pinType keep
    // whatever the previous call set.
    if (args.Length != 4)
    {
      JALMELIO.Utility.Logging.LogError("{0}: 4 parameters expected [(int) x, (int) y, (string) name, (Site) site], got {1}", JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
      return;
    }
    
    // Convert.ToInt32 accepts any convertible value, such as a long or a numeric string, not only
    // an int.
    this.x = System.Convert.ToInt32(args[0]);
    this.y = System.Convert.ToInt32(args[1]);

    coordinateText.text = KrakenUtility.FormatCoordinate(x, y);
    input.text = args[2].ToString();
    
    // DEFAULT stays unless the site is a user city or a world PvE site; a null or non-Site fourth
    // argument also keeps DEFAULT.
    this.pinType = Bookmark.Type.DEFAULT;
    Site site = args[3] as Site;
    if (site != null)
    {
      if (site.siteType == SiteType.USER_CITY)
      {
        int? myClanId = GroupStore.Instance.groupId;
        // A user with no clan has a null groupId, so every user city then becomes an opponent pin;
        // only a city whose ownerGroupId equals the user's group is a clan-mate pin.
        if (myClanId != null && myClanId == site.ownerGroupId)
        {
          this.pinType = Bookmark.Type.CLAN_MATE;
        }
        else
        {
          this.pinType = Bookmark.Type.OPPONENT;
        }
      }
      else if (site.siteType == SiteType.WORLD_PVE)
      {
        this.pinType = Bookmark.Type.PVE;
      }
    }
  }

  public override void OnHide()
  {
    this.x = this.y = -1;

    base.OnHide();
  }

  public void OnPinClicked()
  {
    // The duplicate test uses RealmStore's local bookmark cache only, so it reflects whatever that
    // cache currently holds.
    bool alreadyBooked = RealmStore.Instance.GetBookmarkAt(this.x, this.y) != null;

    if (alreadyBooked)
    {
      KrakenScreenController.Instance.ShowAlertModal(
        new LocalizedString("Already Pinned!"),
        string.Format(new LocalizedString("A pin already exists for {0}."), KrakenUtility.FormatCoordinate(this.x, this.y)));
      return;
    }
    
    ActivityIndicatorController.StartActivityIndicator(this.gameObject);
    WorldManager.CreateBookmark(
      this.x, this.y, this.input.text, this.pinType,
      (BookmarksPacket bookmarksPacket) =>
      {
        // Every bookmark in the returned packet is set visible, then the spinner stops and the
        // dialog closes.
        foreach (KeyValuePair<int, Bookmark> idBookPair in bookmarksPacket.bookmarks)
        {
          preferenceStore.SetBookmarkVisibility(idBookPair.Value.bookmarkId, true);
        }
        ActivityIndicatorController.StopActivityIndicator(this.gameObject);
        KrakenScreenController.Instance.HideDialog<CreatePinDialogController>();
      },
      this.gameObject.GetDefaultFailureCallback(),
      false
    );
  }
}
