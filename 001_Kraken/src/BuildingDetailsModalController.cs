/*
 * Shows a building's level, name, description, attribute list and a 3D model in a modal. Setup
 * only stores the building id and level. OnShow looks them up in the tech tree, and if either
 * lookup fails it logs, hides the modal and skips base.OnShow. PopulateView fills the text,
 * requests the prefab asynchronously and, after the frame ends, decides whether the details list
 * needs scrolling. Hiding destroys the model and clears the asset queries made for this modal.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using TMPro;
using JALMELIO.Extension;
using JALMELIO.Utility;

public class BuildingDetailsModalController : KrakenModalController
{
    [Header("Header Components")]
    public Text header;
    public Text description;

    [Header("3D Building")]
    public RectTransform clipRectTransform;
    public Transform buildingPerspectiveTarget;
    public Transform buildingLocation;

    [Header("Details Components")]
    public GameObject detailsList;
    public ScrollRect detailsScrollRect;
    public Scrollbar detailsScrollBar;
    public AttributeDisplay detailsAttributeDisplay;

    private Building building;
    private BuildingStats buildingStats;
    private BuildingController buildingController;
    /// <summary>
    /// Stays -1 until Setup succeeds. A wrong argument count keeps the earlier values, and OnShow
    /// then looks up those.
    /// </summary>
    private int buildingId = -1;
	private int buildingLevel = -1;

    public override void Setup(params object[] args)
    {
        if (args.Length != 2)
        {
            Logging.LogError("{0}: 2 parameters expected [(int) buildingId, (int) buildingLevel], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }

        // Convert.ToInt32 also accepts convertible values such as longs or numeric strings, and
        // throws on values it cannot convert.
        buildingId = Convert.ToInt32(args[0]);
		buildingLevel = Convert.ToInt32(args[1]);
    }

    public override void OnShow()
    {
        // 0 is the bottom of ScrollRect's normalized range, and the list is reset there before
        // each rebuild.
        detailsScrollRect.verticalNormalizedPosition = 0f;
        if (!Singleton<TechTreeStore>.Instance.techTree.buildings.TryGetValue(buildingId, out building))
        {
            Logging.LogError("{0}: building with id {1} does not exist.", Logging.GetLogPrefix(this), buildingId);
            KrakenScreenController.Instance.HideModal<BuildingDetailsModalController>();
            return;
        }

        if (!building.stats.TryGetValue(buildingLevel, out buildingStats))
        {
            Logging.LogError("{0}: building stats with id {1} level {2} do not exist.", Logging.GetLogPrefix(this), buildingId, buildingLevel);
            KrakenScreenController.Instance.HideModal<BuildingDetailsModalController>();
            return;
        }

        PopulateView();
        base.OnShow();
    }

    public override void OnHide()
    {
        Clean();
        detailsAttributeDisplay.Clean();
        base.OnHide();
    }

    public void Clean()
    {
        if (buildingController != null)
        {
            Destroy(buildingController.gameObject);
            buildingController = null;
        }

        assetStore.ClearQueriedAssets(this);
    }

    /// <summary>
    /// Callback for the prefab request; a null prefab keeps any existing model. The earlier model
    /// is destroyed before the new copy is made, so at most one exists.
    /// </summary>
    public void OnBuildingPrefabLoaded(GameObject loadedBuilding)
    {
        if (loadedBuilding != null)
        {
            if (buildingController != null)
            {
                Destroy(buildingController.gameObject);
                buildingController = null;
            }

            GameObject building = Instantiate<GameObject>(loadedBuilding);
            buildingController = building.GetComponent<BuildingController>();
            buildingController.SetupForUI(buildingPerspectiveTarget.position, Color.white);
            var trans = buildingController.transform;
            trans.SetParent(buildingLocation, false);
            trans.SetToIndentity();
        }
    }

    protected void PopulateView()
    {
        header.text = string.Format(new LocalizedString("LV {0} {1}"), buildingLevel, building.name);
        assetStore.ClearQueriedAssets(this);
        assetStore.GetCityBuildingPrefabAsync(this, buildingId, buildingLevel, OnBuildingPrefabLoaded, true);
        // Uses fixed placeholder text when the stats carry no description.
        description.text = buildingStats.descriptionText != null ? buildingStats.descriptionText : (string)new LocalizedString("Some awesome building just sitting around!");

        detailsAttributeDisplay.SetStyle(AttributeDisplay.DisplayStyle.DISPLAY);
		// we need to show all  attributes that the building of the current level can have
		HashSet<string> attributesToShow = new HashSet<string>();
		if (buildingStats != null && buildingStats.attributes != null)
		{
			attributesToShow.UnionWith(buildingStats.attributes.Keys);
		}
		Dictionary<string, float> attributes = Singleton<LandStore>.Instance.GetAttributesFromBuildingStats(buildingStats, attributesToShow);
		// The list passed in is built from the same set, so only this level's attribute names are
		// displayed; stats without attributes show none.
		detailsAttributeDisplay.DisplayAttributes(null, attributes, new List<string>(attributesToShow));

        StartCoroutine(UpdateScrollability());
    }

    private IEnumerator UpdateScrollability()
    {
        // Have to wait a frame for UI to update
        yield return new WaitForEndOfFrame();
        // Scrolling and its bar are turned on only when the list is at least as tall as the view.
        // For example, a 600-unit list in a 500-unit view scrolls and a 400-unit list does not.
        var scrolling = (detailsList.transform as RectTransform).rect.height >= (detailsScrollRect.transform as RectTransform).rect.height;
        detailsScrollRect.vertical = scrolling;
        detailsScrollBar.gameObject.SetActive(scrolling);
    }

    public void OnClosePressed()
    {
        KrakenScreenController.Instance.HideModal<BuildingDetailsModalController>();
    }
}
