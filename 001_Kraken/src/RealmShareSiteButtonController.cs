/*
 * Shows a coordinate label and a share button for one realm coordinate, and shares that coordinate
 * to chat when the button is clicked. Setup stores the coordinate, name and optional Site,
 * subscribes to group changes, writes the label, and shows the share button only while the user is
 * in a group. Group updates re-run just that group check, and OnDestroy unsubscribes. Both UI
 * references are optional, so every use is null-checked.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using JALMELIO;

public class RealmShareSiteButtonController : MonoBehaviour
{
    public TMP_Text coordinatesText;
    public Button shareButton;

    private RealmCoordinate? coordinates;
    private string coordinatesName;
    private Site site;

    void Awake()
    {
        Clean();
    }

    void OnDestroy()
    {
        if (GroupStore.Instance != null)
        {
            GroupStore.Instance.groupInfo.RemoveObservation(OnGroupUpdate);
        }
    }

    public void Setup(Site site)
    {
        this.site = site;
        InternalSetup(site.Coordinate, site.displayName);
    }

    public void Setup(RealmCoordinate coordinates, string coordinatesName)
    {
        site = null;
        InternalSetup(coordinates, coordinatesName);
    }

    /// <summary>
    /// Unlike the Setup overloads, calling this directly leaves site as it was.
    /// </summary>
    public void InternalSetup(RealmCoordinate coordinates, string coordinatesName)
    {
        this.coordinates = coordinates;
        this.coordinatesName = coordinatesName;

        GroupStore.Instance.groupInfo.Observe(OnGroupUpdate);

        SetupCoordinates();
        SetupShareButton();
    }

    public void Clean()
    {
        if (shareButton != null)
        {
            shareButton.gameObject.SetActive(false);
        }

        if (coordinatesText != null)
        {
            coordinatesText.gameObject.SetActive(false);
        }
    }

    void SetupCoordinates()
    {
        if (coordinatesText != null)
        {
            if (this.coordinates != null)
            {
                this.coordinatesText.gameObject.SetActive(true);
                // On a nullable with a value, ToString returns the RealmCoordinate's own ToString,
                // so the label shows that coordinate's text.
                this.coordinatesText.text = this.coordinates.ToString();
            }
        }
    }

    void SetupShareButton()
    {
        if (shareButton != null)
        {
            // A missing GroupStore counts as not being in a group, which hides the button.
            bool isInGroup = GroupStore.Instance != null ? GroupStore.Instance.isInGroup : false;
            shareButton.gameObject.SetActive(isInGroup);
        }
    }

    void OnGroupUpdate()
    {
        SetupShareButton();
    }

    public void OnShareButtonClicked()
    {
        if (shareButton != null)
        {
            if (coordinates != null)
            {
                // The button stays disabled until the share request finishes; both the success and
                // failure callbacks re-enable it.
                shareButton.interactable = false;
                ChatService.ShareCoordinate(coordinates.Value.x, coordinates.Value.y, coordinatesName, (data) =>
                {
                    shareButton.interactable = true;
                }, KrakenUtility.GetDefaultFailureCallback(null, (data, message) =>
                {
                    shareButton.interactable = true;
                }, null, false));
            }
        }
    }
}
