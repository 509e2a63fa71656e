/*
 * Context menu row showing a user city's biome and coordinate, with a button that shares it to
 * group chat. Setup hides the row for any other target and allows sharing only while the player is
 * in a group.
 */
using TMPro;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public class RealmContextControlCoordinateItemController : RealmContextControlItemController
{
    public TMP_Text coordinate;

    public Button shareButton;

    public GameObject shareIcon;

    public override void Setup(RealmContextControlController parent)
    {
        InternalSetup(parent);

        if (parent.site != null && parent.site.siteType == SiteType.USER_CITY)
        {
            gameObject.SetActive(true);

            var realmCoord = parent.site.Coordinate;
            coordinate.text = string.Format(new LocalizedString("{0} {1}"), WorldService.GetBiomeName(realmCoord), realmCoord.ToString());

            var available = GroupStore.Instance.isInGroup;
            shareButton.interactable = available;
            shareIcon.SetActive(available);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    public void OnShareButtonClicked()
    {
        var realmCoord = parent.site.Coordinate;
        // The button is disabled while the request is pending. Success re-enables it only if the
        // player is still in a group, and failure re-enables it unconditionally.
        shareButton.interactable = false;
        ChatService.ShareCoordinate(realmCoord.x, realmCoord.y, parent.site.displayName, delegate(GroupChat data)
        {
            shareButton.interactable = GroupStore.Instance.isInGroup;
        }, KrakenUtility.GetDefaultFailureCallback(null, delegate(JObject data, string message)
        {
            shareButton.interactable = true;
        }));
    }
}
