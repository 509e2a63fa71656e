/*
 * Table cell for one pin in the pins dialog. Setup shows the pin's coordinate and name, loads its
 * visibility from PreferenceStore into the toggle, switches between delete and view/link controls
 * from the parent's trash toggle, and picks an icon by bookmark type. The buttons move the realm
 * view to the pin, delete it on the server, or store a new visibility.
 */
using JALMELIO;
using JALMELIO.UI;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class PinDialogItemController : TableViewCell
{
  public Button deleteButton;
  public Button viewButton;
  public Text coordinateText;
  public Image icon;
  public Text nameText;
  public ToggleController toggle;
  public GameObject linkContainer;
  
  [HideInInspector]
  public PinDialogController parent;
  
  private Bookmark bookmark;
  private PreferenceStore preferenceStore;

  private void Awake()
  {
    this.preferenceStore = PreferenceStore.Instance;
  }

  public void Setup(Bookmark bookmark)
  {
    this.bookmark = bookmark;
    this.coordinateText.text = KrakenUtility.FormatCoordinate(bookmark.x, bookmark.y);
    this.nameText.text = bookmark.name;
    // Visibility is stored locally per bookmark id in PreferenceStore, separate from the bookmark
    // data.
    this.toggle.isOn = preferenceStore.GetBookmarkVisibility(bookmark.bookmarkId);
    
    this.deleteButton.gameObject.SetActive(this.parent.trashToggle.isOn);
    this.linkContainer.SetActive(!this.parent.trashToggle.isOn);
    // Only the Button component is disabled, so the view button stays visible but stops responding
    // in trash mode.
    this.viewButton.enabled = !this.parent.trashToggle.isOn;
    
    // The bookmark type indexes otherIcons, so each type needs a matching entry.
    this.icon.sprite = KrakenScreenController.Instance.realmDiscovery.otherIcons[bookmark.bookmarkType];
  }

  public void OnViewButtonClicked()
  {
    if (this.bookmark == null)
    {
      return;
    }
    
    NavigationController.Instance.ViewTargetInRealm(this.bookmark.x, this.bookmark.y);
  }

  public void OnDeleteButtonClicked()
  {
    if (this.bookmark == null)
    {
      return;
    }

    // The id is copied first so the success callback clears the right preference even if this
    // pooled cell is reused for another bookmark in the meantime.
    int deletedBookmarkId = this.bookmark.bookmarkId;

    ActivityIndicatorController.StartActivityIndicator(this.parent.gameObject);
    WorldManager.DeleteBookmark(deletedBookmarkId,
      (JObject data) =>
      {
        // The row itself is not removed here; the list refreshes through the pins dialog's
        // bookmark observer when RealmStore changes.
        preferenceStore.SetBookmarkVisibility(deletedBookmarkId, false);
        ActivityIndicatorController.StopActivityIndicator(this.parent.gameObject);
      },
      this.gameObject.GetDefaultFailureCallback(),
      true
    );
  }

  public void OnToggleValueChange(bool visible)
  {
    // The new toggle state is saved straight to PreferenceStore under this cell's current bookmark
    // id.
    this.preferenceStore.SetBookmarkVisibility(bookmark.bookmarkId, visible);
  }
}
