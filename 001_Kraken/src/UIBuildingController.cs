/*
 * Shows a 3D building model in UI for the land a timer tracker points to. Setup clears any
 * previous model and request, then looks up the land. It returns early if the land is missing, has
 * no construction, or the building id is unknown. Otherwise it asynchronously requests the prefab
 * for the chosen building id and level. When the prefab arrives, any older instance is destroyed,
 * and a coroutine instantiates the new one a frame later and places it under buildingLocation.
 * Clean undoes all of this and must run before a new setup.
 */
using System.Collections;
using UnityEngine;
using JALMELIO.Extension;
using JALMELIO.Utility;

public class UIBuildingController : MonoBehaviour
{
    public RectTransform clipRectTransform;
    public Transform buildingPerspectiveTarget;
    public Transform buildingLocation;
    private AssetStore assetStore;
    private BuildingController buildingController;
    private Coroutine delayedInstantiateRoutine;
    private float expectedHeight = 0.75f;
    private float heightOffset = 0.2f;
    private float scaleRatio = 0.75f;

    public void Setup(AbstractTimerTracker abstractTimerTracker)
    {
        Clean();

        Land land;
        if (!Singleton<LandStore>.Instance.lands.TryGetValue(abstractTimerTracker.ID, out land))
        {
            return;
        }

        if (land.construction != null)
        {
            // An existing building supplies its own id and level; without one, the construction's
            // id is used at one level below its target.
            int building_id = land.userBuilding != null ? land.userBuilding.levelRegenUnitId : land.construction.levelRegenUnitId;
            int building_level = land.userBuilding != null ? land.userBuilding.level : land.construction.level - 1;
            int construction_level = land.construction != null ? land.construction.level : int.MinValue;
            // Unknown building ids are logged and nothing is loaded.
            Building building = Singleton<TechTreeStore>.Instance.techTree.buildings.GetValueOrNull(building_id);
            if (building == null)
            {
                Logging.LogError("{0}: Unknown building id: LandId{1} LevelRegenUnitId:{2}", Logging.GetLogPrefix(this), land.landId, building_id);
                return;
            }
            // A positive construction level wins. For example, with an existing level 2 building
            // under construction to level 3, level 3 is requested.
            int level = construction_level > 0 ? construction_level : building_level;

            AssetStore.Instance.GetCityBuildingPrefabAsync(this, building_id, level, OnBuildingPrefabLoaded, true);
        }
    }

    public void Clean()
    {
        if (buildingController != null)
        {
            Destroy(buildingController.gameObject);
            buildingController = null;
        }
        if (delayedInstantiateRoutine != null)
        {
            StopCoroutine(delayedInstantiateRoutine);
            delayedInstantiateRoutine = null;
        }
        // Passes this as the owner, the same owner given to the prefab request in Setup.
        AssetStore.Instance.ClearQueriedAssets(this);
    }

    private void OnBuildingPrefabLoaded(GameObject loadedBuilding)
    {
        if (buildingController != null)
        {
            Destroy(buildingController.gameObject);
            buildingController = null;
        }

        // Stops a pending instantiate, so only the latest loaded prefab is placed.
        if (delayedInstantiateRoutine != null)
        {
            StopCoroutine(delayedInstantiateRoutine);
        }
        delayedInstantiateRoutine = StartCoroutine(DelayedInstantiate(loadedBuilding));
    }

    private IEnumerator DelayedInstantiate(GameObject loadedBuilding)
    {
        if (loadedBuilding != null)
        {
            // Instantiation is deferred by one frame; a null prefab places nothing.
            yield return null;
            buildingController = Instantiate(loadedBuilding).GetComponent<BuildingController>();
            var scalar = buildingController.SetupForUI(buildingPerspectiveTarget.position, Color.white);
            Transform buildingTransform = buildingController.transform;
            // SetParent with worldPositionStays false keeps the local values, and the transform is
            // then reset to identity.
            buildingTransform.SetParent(buildingLocation, false);
            buildingTransform.SetToIndentity();
        }
    }
}
