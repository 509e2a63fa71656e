/*
 * One pooled row in the building list, set up in build, locked or max mode. Each Setup method
 * first calls Clean to drop state left over from the row's previous use, then stores the parent
 * dialog, requests the building's 3D prefab, sets the name and count texts, and switches buttons
 * and texts for its mode. It also stores the callbacks that the Info and Build button handlers
 * invoke. When the prefab arrives, OnBuildingPrefabLoaded puts a live copy under the thumbnail.
 * Clean and Destroy remove that copy and clear the asset queries this row made.
 */
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using UnityEngine;
using UnityEngine.UI;

public class BuildingListDialogItemController : PoolableObject
{
    ////////////////////////////////////////////////////////////////
    // Inspector Objects
    ////////////////////////////////////////////////////////////////
    
    [Header("Building Details")]
    public Transform thumbnailLocation;
    public Text nameText;
    public Text benefitText;
    public Text countText;
    public Text restrictionText;

    [Header("Buttons")]
    public ButtonStyleController buildButton;
    public ButtonStyleController infoButton;

    [Header("Settings")]
    public Color enabledTimerColor;
    public Color disabledTimerColor;

    [Header("Tutorial")]
    public TutorialUIItem tutorialItem;
    public TutorialUIItem buttonTutorialItem;

    /////////////////////////////////////////////////////////////////
    /// Properties
    /////////////////////////////////////////////////////////////////
    private ObserverCallback infoCallback;
    /// <summary>
    /// A null callback makes the matching button handler do nothing.
    /// </summary>
    private ObserverCallback buildCallback;

    private BuildingListDialogController controller;
    /// <summary>
    /// The instantiated thumbnail copy owned by this row; at most one exists at a time.
    /// </summary>
    private BuildingController buildingController;

    private AssetStore assetStore
    {
        get
        {
            return AssetStore.Instance;
        }
    }

    /////////////////////////////////////////////////////////////////
    // Controller Methods
    /////////////////////////////////////////////////////////////////
    private void UpdateVisuals(Building building, BuildingConstructability buildingConstructability, int level = 1)
    {
        this.nameText.text = building.name;

        // The load is asynchronous; OnBuildingPrefabLoaded receives the result, possibly after
        // this method returns.
        this.assetStore.GetCityBuildingPrefabAsync(this, building.id, level, OnBuildingPrefabLoaded, false);

        // Level 1 shows the built count against the limit, e.g. "2/3"; any other level shows
        // "Level 4". All three Setup methods pass level 1.
        if (level == 1)
        {
            this.countText.text = string.Format(new LocalizedString("{0}/{1}"), buildingConstructability.currentBuiltCount, buildingConstructability.maxBuiltCount);
        }
        else
        {
            this.countText.text = string.Format(new LocalizedString("Level {0}"), level);
        }
    }

    public void OnBuildingPrefabLoaded(GameObject loadedBuilding)
    {
        if (loadedBuilding != null)
        {
            // Any earlier copy is destroyed first, so a repeated load still leaves only one
            // thumbnail.
            if (this.buildingController != null)
            {
                UnityEngine.GameObject.Destroy(this.buildingController.gameObject);
                this.buildingController = null;
            }

            // Unity copies the active state of the source, so the copy starts inactive and is only
            // activated after SetupForUI, parenting and SetToIndentity. The source is reactivated
            // at once and left as it was found.
            loadedBuilding.SetActive(false);
            this.buildingController = UnityEngine.GameObject.Instantiate(loadedBuilding).GetComponent<BuildingController>();
            loadedBuilding.SetActive(true);
            // Depends on controller having been set, which every Setup method does before calling
            // UpdateVisuals.
            this.buildingController.SetupForUI(controller.perspectiveTarget.position, Color.white);

            Transform buildingTransform = this.buildingController.transform;
            // worldPositionStays false keeps the copy's local transform relative to the thumbnail
            // slot.
            buildingTransform.SetParent(this.thumbnailLocation, false);
            buildingTransform.SetToIndentity();
            this.buildingController.gameObject.SetActive(true);
        }
    }

    public void SetupBuild(BuildingListDialogController controller, Building building, BuildingConstructability buildingConstructability, ObserverCallback infoCallback = null, ObserverCallback buildCallback = null)
    {
        this.Clean();

        this.controller = controller;

        this.UpdateVisuals(building, buildingConstructability, 1);

        this.infoCallback = infoCallback;
        this.buildCallback = buildCallback;

        this.buildButton.gameObject.SetActive(true);
        this.infoButton.gameObject.SetActive(false);
        // The row is shown even without a free construction spot, but then Build cannot be
        // pressed.
        this.buildButton.interactable = buildingConstructability.constructionSpotAvailable;

        this.benefitText.text = building.description;

        this.benefitText.gameObject.SetActive(true);
        this.restrictionText.gameObject.SetActive(false);

        // Tutorial names are only assigned while a tutorial runs. They carry the building id and a
        // mode suffix (none, Locked or Max), plus "-Button" for the button item, so each row and
        // mode can be targeted separately.
        if (TutorialController.RunningInstance != null)
        {
            if (this.tutorialItem != null)
            {
                this.tutorialItem.SetTutorialItemName(string.Format("BuildingListDialogItemController-{0}", building.id));
            }
            if (this.buttonTutorialItem != null)
            {
                this.buttonTutorialItem.SetTutorialItemName(string.Format("BuildingListDialogItemController-{0}-Button", building.id));
            }
        }
    }

    public void SetupLocked(BuildingListDialogController controller, Building building, BuildingConstructability buildingConstructability, ObserverCallback infoCallback = null)
    {
        this.Clean();

        this.controller = controller;

        this.UpdateVisuals(building, buildingConstructability, 1);

        this.infoCallback = infoCallback;
        // Locked rows get no build callback, so Build does nothing.
        this.buildCallback = null;

        this.buildButton.gameObject.SetActive(false);
        this.infoButton.gameObject.SetActive(true);
        this.infoButton.interactable = true;

        this.benefitText.gameObject.SetActive(false);
        this.restrictionText.gameObject.SetActive(true);

        if (TutorialController.RunningInstance != null)
        {
            if (this.tutorialItem != null)
            {
                this.tutorialItem.SetTutorialItemName(string.Format("BuildingListDialogItemController-{0}Locked", building.id));
            }
            if (this.buttonTutorialItem != null)
            {
                this.buttonTutorialItem.SetTutorialItemName(string.Format("BuildingListDialogItemController-{0}Locked-Button", building.id));
            }
        }
    }

    public void SetupMax(BuildingListDialogController controller, Building building, BuildingConstructability buildingConstructability, ObserverCallback infoCallback = null)
    {
        this.Clean();

        this.controller = controller;

        this.UpdateVisuals(building, buildingConstructability, 1);

        this.infoCallback = infoCallback;
        this.buildCallback = null;

        this.buildButton.gameObject.SetActive(false);
        this.infoButton.gameObject.SetActive(true);
        // In max mode the info button is visible but cannot be pressed, although the callback is
        // still stored.
        this.infoButton.interactable = false;

        this.restrictionText.text = new LocalizedString("Cannot build more of this building");

        this.restrictionText.gameObject.SetActive(true);
        this.benefitText.gameObject.SetActive(false);

        if (TutorialController.RunningInstance != null)
        {
            if (this.tutorialItem != null)
            {
                this.tutorialItem.SetTutorialItemName(string.Format("BuildingListDialogItemController-{0}Max", building.id));
            }
            if (this.buttonTutorialItem != null)
            {
                this.buttonTutorialItem.SetTutorialItemName(string.Format("BuildingListDialogItemController-{0}Max-Button", building.id));
            }
        }
    }

    /// <summary>
    /// Cleans first, so the thumbnail copy and asset queries are released before the pooled object
    /// itself goes.
    /// </summary>
    public override bool Destroy()
    {
        this.Clean();
        return base.Destroy();
    }

    public void Clean()
    {
        this.infoCallback = null;
        this.buildCallback = null;
        // Dropping the controller reference detaches the row from the dialog it last served.
        this.controller = null;

        if (this.buildingController != null)
        {
            GameObject.Destroy(this.buildingController.gameObject);
            this.buildingController = null;
        }

        // Clears the asset queries registered under this row as owner.
        this.assetStore.ClearQueriedAssets(this);
    }

    /////////////////////////////////////////////////////////////////
    // Inspector Methods
    /////////////////////////////////////////////////////////////////
    public void Info()
    {
        if (this.infoCallback != null)
        {
            AudioController.Instance.PlayInterfaceGenericInfoButton();
            this.infoCallback();
        }
    }

    public void Build()
    {
        if (this.buildCallback != null)
        {
            AudioController.Instance.PlayInterfaceGenericForward();
            this.buildCallback();
        }
    }
}
