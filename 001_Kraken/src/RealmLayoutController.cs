using UnityEngine;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Utility;

/// <summary>
/// This script manges the layout and display of realm tiles and props.
/// </summary>
public class RealmLayoutController : MonoBehaviour, ISceneLoadingController
{
    public static readonly int DEFAULT_GID = 205;
    [Header("Scene Objects")]
    public RealmCameraController cameraController;
    public RealmRangeController rangeController;
    [Header("Layout Objects")]
    public GameObject tileContainer;
    public GameObject tilePrefab;
    public GameObject propPrefab;
    [Header("UI Objects")]
    public Transform selectionTransform;
    
    /// <summary>
    /// Dictionary which matches visible tile indices to their rendering components.
    /// </summary>
    private Dictionary<int, RealmLayoutTileController> tileControllers = new Dictionary<int, RealmLayoutTileController>();

    /// <summary>
    /// Queue which holds unused tile controllers. This is based on the assumption that the number of frustum tiles is at a consistent amount.
    /// </summary>
    private Queue<RealmLayoutTileController> availableTileControllers = new Queue<RealmLayoutTileController>();


    // -----------------------------
    // Scene Loading
    // -----------------------------

    private Dictionary<string, Sprite> terrainSprites;
    private List<int> culledIndices = new List<int>();
    private List<LoadingStatus> loadingOps = new List<LoadingStatus>();

    /// <summary>
    /// Moves the container to the camera's offset so tile positions line up with the camera, and
    /// hides the selection marker until a tile is chosen.
    /// </summary>
    private void Start()
    {
        tileContainer.transform.position = cameraController.offset;
        selectionTransform.gameObject.SetActive(false);
    }


    // -----------------------------
    // Scene Loading
    // -----------------------------

    public List<LoadingStatus> StartInternalSceneLoad()
    {
        loadingOps.Clear();
        // Subscribes before the terrain load starts, so range changes during loading are already
        // routed to UpdateTiles, which returns early until the sprites arrive.
        rangeController.OnRealmFrustumChanged += OnRenderRangeUpdate;
        var results = AssetStore.Instance.GetAllChannelAssetsInBackgroundWithProgress<Sprite>(this, AssetChannel.MapTerrain, OnTerrainLoaded);
        if (results != null)
        {
            // A null result leaves the list empty, so the caller gets no progress entries to wait
            // on.
            loadingOps.AddRange(results.Values);
        }
        return loadingOps;
    }

    public void EnableScene()
    {
        this.gameObject.SetActive(true);
    }

    public void DisableScene()
    {
        this.gameObject.SetActive(false);
    }

    public void StartInternalSceneUnload()
    {
        // Unsubscribes and clears the sprite dictionary, so any later range change is ignored by
        // the null check in UpdateTiles.
        rangeController.OnRealmFrustumChanged -= OnRenderRangeUpdate;
        terrainSprites = null;
        AssetStore.Instance.ClearQueriedAssets(this);
        loadingOps.Clear();
    }

    private void OnTerrainLoaded(Dictionary<string, Sprite> loadedSprites)
    {
        // Tiles are drawn here for the first time, because every earlier UpdateTiles call returned
        // early while the sprites were null.
        terrainSprites = loadedSprites;
        UpdateTiles(false);
    }


    // -----------------------------
    // Tile Updates
    // -----------------------------

    /// <summary>
    /// Event handler for when the camera range has updated, so that tiles and props are rendered accordingly.
    /// </summary>
    private void OnRenderRangeUpdate()
    {
        UpdateTiles(false);
    }

    /// <summary>
    /// Updates all of the visible tiles that are in frustum view, culling and removing any tiles not in view and rendering new ones that are within the frustum.
    /// </summary>
    public void UpdateTiles(bool force = false)
    {
        if (terrainSprites == null)
        {
            // Realm tiles and props rely on assets to render, do not attempt to update if the assets have yet to load..
            return;
        }
        if (Singleton<RealmStore>.Instance.currentWorldMap == null)
        {
            // This logs and returns, so the loop below never runs with a null map.
            Logging.LogError("Realm Map Generation Error! The Realm Map is null. Most likely because the world id has not been defined.");
            return;
        }
        RealmFrustumRange range = rangeController.frustumRange;
        // Attempt to cull the tiles from any tiles no in the range.
        culledIndices.Clear();
        foreach (var tileIndex in tileControllers.Keys)
        {
            if (!range.Contains(tileIndex))
            {
                culledIndices.Add(tileIndex);
            }
        }
        foreach (var cullIndex in culledIndices)
        {
            var controller = tileControllers[cullIndex];
            controller.Clean();
            // Culled controllers are queued for reuse instead of destroyed;
            // GetAvailableTileController reactivates them.
            availableTileControllers.Enqueue(controller);
            tileControllers.Remove(cullIndex);
        }
        
        // Update any new tiles that need to be added or resfreshed.
        var map = Singleton<RealmStore>.Instance.currentWorldMap;
        foreach (int index in range)
        {
            // Tiles already shown are skipped unless force is set, so a normal camera move only
            // builds the tiles that newly entered the range.
            if (!force && tileControllers.ContainsKey(index))
            {
                continue;
            }
            RealmLayoutTileController tileController = null;
            if (tileControllers.ContainsKey(index))
            {
                tileController = tileControllers[index];
                // With force set, an existing controller is cleaned and set up again in place,
                // keeping its dictionary entry.
                tileController.Clean();
            }
            else
            {
                tileController = GetAvailableTileController();
            }
            int x;
            int y;
            RealmCoordinate.CoordinatesFromIndex(index, out x, out y);
            RealmMapTileData tileData = map.GetTileData(x, y);
            RealmMapTileTypeData tileType = tileData.tileType;
            Sprite terrainSprite = null;
            Sprite elevationSprite = null;
            SiteController siteController = null;

            // A parent of -1 on either axis means the tile belongs to no site.
            if (tileData.parentTileX != -1 && tileData.parentTileY != -1)
            {
                Site site = Singleton<RealmStore>.Instance.GetSiteAt(tileData.parentTileX, tileData.parentTileY);
                if (site != null)
                {
                    siteController = SingletonBehaviour<RealmController>.Instance.GetSiteController(site.key);
                }
            }

            // Sprites are looked up only for tiles that render their own terrain or that have no
            // site controller. Site tiles that are not shouldRender get null sprites, so
            // presumably the site draws them instead.
            if (tileData.shouldRender || siteController == null)
            {
                string thName = AssetStore.Instance.GetAssetName(AssetChannel.MapTerrain, tileData.baseTileType.spriteId);
                // A name missing from the loaded set gives a null sprite rather than throwing.
                terrainSprite = terrainSprites.GetValueOrDefault(thName);

                if (tileData.elevationTileType != null)
                {
                    thName = AssetStore.Instance.GetAssetName(AssetChannel.MapTerrain, tileData.elevationTileType.spriteId);
                    elevationSprite = terrainSprites.GetValueOrDefault(thName);
                }
            }

            tileController.Setup(x, y, tileType, terrainSprite, elevationSprite, this);

            // Only new controllers are added; reused ones with force set are already stored under
            // this index.
            if (!tileControllers.ContainsKey(index))
            {
                tileControllers.Add(index, tileController);
            }
        }
    }
    /// <summary>
    /// This returns the tile controller at the given x and y index.
    /// </summary>
    /// <param name="x">The x index.</param>
    /// <param name="y">The y index.</param>
    /// <returns></returns>
    public RealmLayoutTileController GetTileController(int x, int y)
    {
        int index = RealmCoordinate.IndexFromCoordinates(x, y);
        return tileControllers.GetValueOrDefault(index);
    }

    /// <summary>
    /// This methods goes about creating and reusing tile controlers for rendering tiles.
    /// </summary>
    /// <returns></returns>
    private RealmLayoutTileController GetAvailableTileController()
    {
        RealmLayoutTileController tileController = null;
        if (availableTileControllers.Count > 0)
        {
            tileController = availableTileControllers.Dequeue();
            tileController.gameObject.SetActive(true);
        }
        else
        {
            GameObject obj = GameObject.Instantiate(tilePrefab, tileContainer.transform);
            tileController = obj.GetComponent<RealmLayoutTileController>();
        }
        return tileController;
    }

    public void ShowSelection(RealmCoordinate coordinate)
    {
        ShowSelection(coordinate.x, coordinate.y);
    }

    public void ShowSelection(int x, int y)
    {
        // Lifts the marker by a fifth of a tile above the tile's center. For example, a TILE_SIZE
        // of 1 gives an offset of 0.2 units.
        selectionTransform.localPosition = RealmLayoutTileController.GetTilePosition(x, y) + (Vector2.up * RealmLayoutTileController.TILE_SIZE *0.2f);
        selectionTransform.gameObject.SetActive(true);
    }

    public void HideSelection()
    {
        selectionTransform.gameObject.SetActive(false);
    }
}
