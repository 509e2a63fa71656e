/*
 * Loads the city layout prefab in the background through AssetStore and instantiates it under this
 * object once it arrives, while EnableScene and DisableScene toggle the camera and layout objects.
 * StartInternalSceneLoad hands back the list of loading statuses for the caller to track, and
 * StartInternalSceneUnload destroys the spawned root and releases assets queried by this
 * controller.
 */
using UnityEngine;
using System.Collections.Generic;

public class CityLoadingController : MonoBehaviour, ISceneLoadingController
{
    [Header("Scene References")]
    public Camera cityCamera;
    public GameObject cityLayout;
    private GameObject cityRoot;

    [Header("Post Scene Loading")]
    private string cityPrefabName = "CityLayout";

    /// <summary>
    /// Emptied only on unload, so loading twice without unloading returns both statuses.
    /// </summary>
    private List<LoadingStatus> loadingOps = new List<LoadingStatus>();

    public List<LoadingStatus> StartInternalSceneLoad()
    {
        LoadingStatus ops = AssetStore.Instance.GetAssetInBackgroundWithProgress<GameObject>(this, AssetChannel.City, cityPrefabName, OnCityLoaded);

        if (ops != null)
        {
            loadingOps.Add(ops);
        }

        return loadingOps;
    }

    public void EnableScene()
    {
        this.cityCamera.gameObject.SetActive(true);
        this.cityLayout.gameObject.SetActive(true);
    }

    public void DisableScene()
    {
        this.cityCamera.gameObject.SetActive(false);
        this.cityLayout.gameObject.SetActive(false);
    }

    public void StartInternalSceneUnload()
    {
        if (cityRoot != null)
        {
            Destroy(cityRoot);
        }

        loadingOps.Clear();

        AssetStore.Instance.ClearQueriedAssets(this);
    }

    private void OnCityLoaded(GameObject cityLayoutPrefab)
    {
        // worldPositionStays false keeps the prefab's own local transform under this object.
        this.cityRoot = GameObject.Instantiate<GameObject>(cityLayoutPrefab, this.transform, false);
    }
}
