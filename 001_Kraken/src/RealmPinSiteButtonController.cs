/*
 * Shows either an add-pin button or a remove-pin button for one realm coordinate, or neither, and
 * runs the matching bookmark action when clicked. A Setup overload stores the coordinate, an
 * optional display name and an optional Site, then computes button visibility from RealmStore. It
 * also subscribes to bookmark changes so visibility is recomputed on each update, and OnDestroy
 * unsubscribes. Until Setup runs, coordinates is null, so every handler returns early and both
 * buttons stay hidden as Awake left them.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;
using Newtonsoft.Json.Linq;

public class RealmPinSiteButtonController : MonoBehaviour
{
    public Button addPinButton;
    public Button removePinButton;

    private RealmCoordinate? coordinates;
    private string coordinatesName;
    private Site site;

    void Awake()
    {
        Clean();
    }

    void OnDestroy()
    {
        if (RealmStore.Instance != null)
        {
            // RealmStore.Instance can be null during teardown, hence the check before
            // unsubscribing.
            RealmStore.Instance.bookmarks.RemoveObservation(OnBookmarkUpdate);
        }
    }

    public void Setup(Site site)
    {
        this.site = site;
        InternalSetup(site.Coordinate, site.displayName);
    }

    public void Setup(RealmCoordinate coordinates, string coordinatesName)
    {
        // Site is cleared because SetupBookmarkButtons uses it for the wonder-site exception, and
        // a Site left from an earlier Setup would otherwise apply to these coordinates.
        site = null;
        InternalSetup(coordinates, coordinatesName);
    }

    private void InternalSetup(RealmCoordinate coordinates, string coordinatesName)
    {
        this.coordinates = coordinates;
        this.coordinatesName = coordinatesName;
        SetupBookmarkButtons();
        RealmStore.Instance.bookmarks.Observe(OnBookmarkUpdate);
    }

    public void Clean()
    {
        addPinButton.gameObject.SetActive(false);
        removePinButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// An existing bookmark at the coordinate wins and shows only remove. Otherwise add is shown
    /// only when all of these hold: the place is teleportable or is a wonder site, the user has a
    /// city site, and that city is not at this coordinate.
    /// </summary>
    void SetupBookmarkButtons()
    {
        if (coordinates == null)
        {
            return;
        }

        Bookmark existingPin = RealmStore.Instance.GetBookmarkAt(coordinates.Value.x, coordinates.Value.y);

        if (existingPin != null)
        {
            this.addPinButton.gameObject.SetActive(false);
            this.removePinButton.gameObject.SetActive(true);
            return;
        }

        // Because && binds tighter than ||, this reads as (not teleportable and not a wonder site)
        // or no city or city here. For example, a non-teleportable wonder site away from the
        // user's city still gets the add button, while a coordinate equal to the user's city hides
        // both buttons.
        if (!WorldService.CanTeleport(coordinates.Value) &&
            !(site != null && KrakenUtility.wonderSiteTypes.Contains(site.siteType)) ||
            RealmStore.Instance.UserCitySite == null ||
            RealmStore.Instance.UserCitySite.Coordinate == coordinates.Value)
        {
            this.addPinButton.gameObject.SetActive(false);
            this.removePinButton.gameObject.SetActive(false);
            return;
        }

        this.addPinButton.gameObject.SetActive(true);
        this.removePinButton.gameObject.SetActive(false);
    }

    void OnBookmarkUpdate()
    {
        if (coordinates == null)
        {
            return;
        }

        SetupBookmarkButtons();
    }

    public void OnAddPinClicked()
    {
        if (coordinates == null)
        {
            return;
        }

        // Falls back to a localized generic name when no name was given; the Site, which may be
        // null, is passed through to the dialog.
        KrakenScreenController.Instance.ShowDialog<CreatePinDialogController>(
            coordinates.Value.x,
            coordinates.Value.y,
            (!string.IsNullOrEmpty(coordinatesName) ? coordinatesName : (string)new LocalizedString("Realm Location")),
            site);
    }

    public void OnRemovePinClicked()
    {
        if (coordinates == null)
        {
            return;
        }

        // The bookmark is looked up again at click time rather than cached, so a pin removed since
        // the last refresh leads to the 'does not exist' alert.
        Bookmark existingPin = RealmStore.Instance.GetBookmarkAt(coordinates.Value.x, coordinates.Value.y);

        if (existingPin != null)
        {
            // Disabling the button blocks repeat deletes while the request runs; both the success
            // and failure callbacks re-enable it.
            removePinButton.interactable = false;
            WorldManager.DeleteBookmark(existingPin.bookmarkId, (JObject data) =>
            {
                removePinButton.interactable = true;
                // Visibility is refreshed directly once the delete succeeds.
                SetupBookmarkButtons();
            }, KrakenUtility.GetDefaultFailureCallback(null, (data, message) =>
            {
                removePinButton.interactable = true;
                KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot Delete Pin"), message);
            }));
        }
        else
        {
            KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("Cannot Delete Pin"), new LocalizedString("Pin does not exist."));
        }
    }
}
