/*
 * Shows a resource-collection control for a land whose building yields resources per tap: it
 * displays the per-tap amount and collects on click. Setup centres the city camera on the land
 * and, when the id changes, moves the land observer and runs OnLandUpdate. OnLandUpdate finds the
 * building's resource type, moves the attribute observers to that type's keys and renders once
 * through OnAttributeUpdate, which also runs on later attribute changes. The attribute keys are
 * built from resType, so observers must be removed before resType changes.
 */
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;

using UnityEngine;
using UnityEngine.UI;

public class CityCreationControlController : AbstractViewController
{
    [Header("Components")]
    public Text actionText;
    public Image actionIcon;

    private int landId = 0;
    private CityLayoutLandController landController;
    /// <summary>
    /// Resource type found by OnLandUpdate; it starts at the enum default and every observed
    /// attribute key is built from it.
    /// </summary>
    private ResourceType resType;

    #region Lifecycle

    public void Setup(int landId)
    {
        // Null when no CityLayoutController exists, which also makes OnClick do nothing.
        landController = SingletonBehaviour<CityLayoutController>.Instance != null ? SingletonBehaviour<CityLayoutController>.Instance.GetLandController(landId) : null;
        if (landController != null)
        {
            // Moves the camera to the land's position, using the viewport point 0.5, 0.4.
            NavigationController.Instance.cityCameraController.SetCameraTarget(landController.transform.position, new Vector2(0.5f, 0.4f), true, true);
        }
        if (this.landId != landId)
        {
            ResetLandObserver(this.landId, landId);
            this.landId = landId;
            Land newLand;
            // Passes null as the old value; OnLandUpdate uses only the new land.
            OnLandUpdate(null, LandStore.Instance.lands.TryGetValue(landId, out newLand) ? newLand : null);
        }
    }

    public override void OnBack()
    {
        CityLayoutController.Instance.OnLandClicked(-1, true);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (landId > 0)
        {
            LandStore.Instance.lands.ObserveKey(landId, OnLandUpdate);
            // Only the bonus key is observed here; OnLandUpdate adds the addition key.
            AttributeStore.Instance.attributes.ObserveKey(AttributeStore.Instance.GetAttributeKey(string.Format("res{0}_per_tap_bonus", (int)resType)), OnAttributeUpdate);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        LandStore.Instance.lands.RemoveObservationOnKey(landId, OnLandUpdate);
    }
    
    /// <summary>
    /// Drops the land observer for the old id and the bonus observer for the current resType. Both
    /// are added back only when the object is active and the new id is positive.
    /// </summary>
    protected void ResetLandObserver(int oldLandId, int newLandId)
    {
        LandStore.Instance.lands.RemoveObservationOnKey(oldLandId, OnLandUpdate);
        AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeStore.Instance.GetAttributeKey(string.Format("res{0}_per_tap_bonus", (int)resType)), OnAttributeUpdate);
        if (gameObject.activeInHierarchy && newLandId > 0)
        {
            LandStore.Instance.lands.ObserveKey(newLandId, OnLandUpdate);
            AttributeStore.Instance.attributes.ObserveKey(AttributeStore.Instance.GetAttributeKey(string.Format("res{0}_per_tap_bonus", (int)resType)), OnAttributeUpdate);
        }
    }
    #endregion

    #region Observers

    public void OnLandUpdate(Land oldLand, Land newLand)
    {
        // A landId of 0 or below deactivates the control and clears the land controller.
        bool wasActive = landId > 0;
        gameObject.SetActive(wasActive);
        if (!wasActive)
        {
            landController = null;
            return;
        }
        // Without a land entry there is nothing to collect, so every screen is hidden.
        if(newLand == null)
        {
            landController = null;
            KrakenScreenController.Instance.HideAll();
            return;
        }

        // A land without a building likewise hides everything.
        if(newLand.userBuilding == null)
        {
            landController = null;
            KrakenScreenController.Instance.HideAll();
            return;
        }
        Building building = TechTreeStore.Instance.techTree.buildings[newLand.userBuilding.levelRegenUnitId];
        BuildingStats buildingStats = building.stats[newLand.userBuilding.level];
        // Removed under the old resType before the scan below may change it; removing later would
        // leave the old keys subscribed.
        AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeStore.Instance.GetAttributeKey(string.Format("res{0}_per_tap_addition", (int)resType)), OnAttributeUpdate);
        AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeStore.Instance.GetAttributeKey(string.Format("res{0}_per_tap_bonus", (int)resType)), OnAttributeUpdate);
        bool land = true;
        float attribute;
        // The first enum value with a positive per-tap addition wins; land stays true when none
        // matches.
        foreach (ResourceType enumeratedType in System.Enum.GetValues(typeof(ResourceType)))
        {
            if (buildingStats != null && buildingStats.attributes.TryGetValue(string.Format("res{0}_per_tap_addition", (int)enumeratedType), out attribute) && attribute > 0)
            {
                resType = enumeratedType;
                land = false;
                break;
            }
        }
        if(land)
        {
            landController = null;
            Logging.LogError("{0}: land Id: {1} does not generate resources.", Logging.GetLogPrefix(this), landId);
            KrakenScreenController.Instance.HideAll();
            return;
        }
        switch (resType)
        {
            case ResourceType.GOLD:
                actionIcon.sprite = AssetContainerController.Instance.uiAsset.activity.collectGold;
                break;
            case ResourceType.FOOD:
                actionIcon.sprite = AssetContainerController.Instance.uiAsset.activity.collectFood;
                break;
            case ResourceType.STONE:
                actionIcon.sprite = AssetContainerController.Instance.uiAsset.activity.collectGold;
                break;
            default:
                Logging.LogError("{0}: Building Attempting to generate non-gold non-food resource!", Logging.GetLogPrefix(this), landId);
                break;
        }
        AttributeStore.Instance.attributes.ObserveKey(AttributeStore.Instance.GetAttributeKey(string.Format("res{0}_per_tap_addition", (int)resType)), OnAttributeUpdate);
        AttributeStore.Instance.attributes.ObserveKey(AttributeStore.Instance.GetAttributeKey(string.Format("res{0}_per_tap_bonus", (int)resType)), OnAttributeUpdate);
        // Renders the amount once now; later changes arrive through the two observers just added.
        OnAttributeUpdate(0f, 0f);
    }
    /// <summary>
    /// Ignores both arguments and recomputes from AttributeStore, so it can be called directly with
    /// zeros.
    /// </summary>
    public void OnAttributeUpdate(object oldObject, object newObject)
    {
        AttributeStore attributeStore = AttributeStore.Instance;
        // The queried total is divided by 100, so a query of 250 becomes 2.5 before it is
        // formatted with a leading plus sign.
        float totalAddition = attributeStore.Query(attributeStore.ParseAttributeType("RES{0}_PER_TAP", (int)resType)) / 100f;
        actionText.text = string.Format("+{0}", ResourceTypeExtension.FormatAmount(resType, KrakenUtility.FormatDouble(totalAddition, true, true)));
    }

    public void OnClick()
    {
        // landController is null whenever the last update found no resource building, so clicks
        // then do nothing.
        if (landController != null)
        {
            landController.CreateResource();
        }
    }

    #endregion
}
