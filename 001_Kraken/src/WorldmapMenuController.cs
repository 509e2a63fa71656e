/*
 * Shows the current world's map image as a pannable view and converts between realm tile
 * coordinates and map pixels with a linear mapping inside fixed border offsets. Setup loads the
 * map sprite, works out the pan limits and the usable map area, then centers the view on the tile
 * it is given, clamped to the map edges. While pushed, it observes the user's city site and keeps
 * one home indicator for it, placed at its map pixel position plus the current pan offset; panning
 * moves the map and repositions the indicators the same way. A tap converts the touch back to a
 * tile, centers the realm camera there and closes the menus.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using JALMELIO;

public class WorldMapMenuController : KrakenMenuController, IRealmDiscoveryIndicatorParent
{
    public Image mapImage;

    public ObjectPool POIPool;
    public GameObject POIContainer;
    public GameObject closeButton;

    /// <summary>
    /// Pan limits: the map image's local position is kept between -max and 0 on each axis, so the
    /// view stays inside the map; the max values are set in Setup.
    /// </summary>
    private float minMapPosX = 0;
    private float minMapPosY = 0; 
    private float maxMapPosX;
    private float maxMapPosY;

    private float mapWidthPx;
    private float mapHeightPx;

    /// <summary>
    /// Tile coordinate range that the map image covers; X 6..505 gives a span of 499 and Y 224..784
    /// a span of 560, which the conversions spread over the usable pixel area.
    /// </summary>
    private const int minCoordX = 6;
    private const int maxCoordX = 505;

    private const int minCoordY = 224;
    private const int maxCoordY = 784;

    private const int mapCoordinaticWidth = maxCoordX - minCoordX;
    private const int mapCoordinaticHeight = maxCoordY - minCoordY;
    /// <summary>
    /// Border pixels around the tile area of the image; the top offset only shrinks the usable
    /// height, because Y positions are measured up from the bottom offset.
    /// </summary>
    private const int mapLeftOffsetPx = 225;
    private const int mapRightOffsetPx = 225;
    private const int mapTopOffsetPx = 120;
    private const int mapBottomOffsetPx = 140;

    // Spawn some markers
    private Dictionary<RealmKey, RealmDiscoveryIndicatorController> indicators = new Dictionary<RealmKey, RealmDiscoveryIndicatorController>();
    /// <summary>
    /// Passed to every indicator's Setup as its vertical offset.
    /// </summary>
    static readonly float INDICATOR_OFFSET_Y = 55;
    /// <summary>
    /// City site whose key is currently observed; kept so the observation can be removed when the
    /// site changes or the menu pops.
    /// </summary>
    private Site userCitySite = null;

    /// <summary>
    /// Indicators are parented under POIContainer and get no padding from this parent.
    /// </summary>
    public float LeftPadding { get { return 0f; } }
    public float RightPadding { get { return 0f; } }
    public float TopPadding { get { return 0f; } }
    public float BottomPadding { get { return 0f; } }
    public Transform Transform { get { return POIContainer.transform; } }

    public void OnIndicatorClick()
    {
        KrakenScreenController.Instance.HideRealmMenu();
        OnBackButtonClick();
    }

    public override void Setup(params object[] args)
    {
        // With fewer than two arguments only the error is logged and the map sizes stay zero, so
        // later conversions return the origin.
        if (args.Length <= 1)
        {
            JALMELIO.Utility.Logging.LogError("{0}: 2 parameters expected [(int) x, (int) y], got {1}",
                JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
        }
        else
        {
            // The arguments are unboxed as int, so each must be a boxed int, or the cast throws
            // InvalidCastException.
            int x = (int)args[0];
            int y = (int)args[1];

            string mapAssetName = AssetStore.GetAssetName(AssetChannel.WorldMap, Singleton<RealmStore>.Instance.CurrentWorld.meta.filename);
            // Queried against this gameObject so OnPop can release it with ClearQueriedAssets.
            Sprite map = AssetStore.Instance.GetAsset<Sprite>(gameObject, mapAssetName);
            mapImage.sprite = map;

            Rect screenSize = (transform as RectTransform).rect;
            Rect mapSize = mapImage.rectTransform.rect;

            maxMapPosX = mapSize.width - screenSize.width;
            maxMapPosY = mapSize.height - screenSize.height;

            // Usable map area without the border offsets
            mapWidthPx = mapSize.width - mapLeftOffsetPx - mapRightOffsetPx;
            mapHeightPx = mapSize.height - mapTopOffsetPx - mapBottomOffsetPx;

            Vector3 playerMapPos = ConvertTileCoordToWorldMapPos(new Vector2(x, y));

            // Subtracting half the screen centers the player, then the value is clamped to [0,
            // max]; e.g. a 2000 wide map on a 1000 wide screen with the player at x 300 gives 300
            // - 500 = -200, clamped to 0.
            float mapPosX = Mathf.Min(maxMapPosX, Mathf.Max(minMapPosX, playerMapPos.x - screenSize.width / 2));
            float mapPosY = Mathf.Min(maxMapPosY, Mathf.Max(minMapPosY, playerMapPos.y - screenSize.height / 2));
            // The image moves opposite to the view, hence the negation; this matches the range
            // OnRecognize clamps to.
            mapImage.transform.localPosition = new Vector3(-mapPosX, -mapPosY);
        }
    }

    public override void OnPush()
    {
        base.OnPush();

        StartObservation();
    }

    public override void OnPop()
    {
        StopObservation();

        // Remove and returns all generated indicators to the pool
        foreach (var indicator in indicators.Values)
        {
            indicator.Reset();
            indicator.Destroy();
        }
        indicators.Clear();

        AssetStore.Instance.ClearQueriedAssets(gameObject);

        base.OnPop();
    }

    public void OnUserCitySiteUpdate(Site oldSite, Site newSite)
    {
        // The arguments do not pick the new site; the store's current UserCitySite is read
        // instead, which lets StartObservation call this with nulls.
        Site site = Singleton<RealmStore>.Instance.UserCitySite;
        RealmDiscoveryIndicatorController indicator = null;

        // Remove the handler
        if (userCitySite != null)
        {
            // Observation moves from the previous site key to the current one, so only the latest
            // city site is watched.
            Singleton<RealmStore>.Instance.userSites.RemoveObservationOnKey(userCitySite.key, OnUserCitySiteUpdate);
        }

        // Update the object
        userCitySite = site;
        if (userCitySite != null)
        {
            Singleton<RealmStore>.Instance.userSites.ObserveKey(userCitySite.key, OnUserCitySiteUpdate);
        }

        // Remove old marker
        if (oldSite != null)
        {
            // The old marker is removed only when the city is gone or its key changed; with the
            // same key the marker is updated below instead.
            if (userCitySite == null || !oldSite.key.Equals(userCitySite.key))
            {
                if (indicators.ContainsKey(oldSite.key))
                {
                    indicator = indicators[oldSite.key];
                    indicator.Reset();
                    indicator.Destroy();
                    indicators.Remove(oldSite.key);
                }
            }
        }

        // Bail if there's no user city site
        if (userCitySite == null)
            return;

        // Add new marker
        Vector3 mapPos = ConvertTileCoordToWorldMapPos(new Vector2(userCitySite.x, userCitySite.y));
        // Indicators live in POIContainer space, so the map's current pan offset is added to the
        // map pixel position.
        mapPos += mapImage.transform.localPosition;
        indicator = null;
        indicators.TryGetValue(userCitySite.key, out indicator);
        if (indicator == null)
        {
            // Create indicator
            indicator = POIPool.GetObject<RealmDiscoveryIndicatorController>();
            indicator.transform.SetParent(POIContainer.transform, false);
            indicator.parent = this;
            indicator.Setup(mapPos.x, mapPos.y, KrakenScreenController.Instance.realmDiscovery.homeIcon, 
                      userCitySite, false, true, true, INDICATOR_OFFSET_Y);
            indicator.gameObject.tag = closeButton.gameObject.tag;
            indicators.Add(userCitySite.key, indicator);
        }
        else
        {
            // Update indicator
            indicator.Reset();
            indicator.Setup(mapPos.x, mapPos.y, KrakenScreenController.Instance.realmDiscovery.homeIcon, 
                      userCitySite, false, true, true, INDICATOR_OFFSET_Y
                );
        }
    }

    public void OnRecognize(TKPanRecognizer recognizer)
    {
        // Each axis adds the pan delta and clamps to [-max, 0], the range Setup uses with its sign
        // flipped.
        float localPositionX = mapImage.transform.localPosition.x + recognizer.deltaTranslation.x;
        localPositionX = Mathf.Max(-maxMapPosX, Mathf.Min(minMapPosX, localPositionX));

        float localPositionY = mapImage.transform.localPosition.y + recognizer.deltaTranslation.y;
        localPositionY = Mathf.Max(-maxMapPosY, Mathf.Min(minMapPosY, localPositionY));

        mapImage.transform.localPosition = new Vector3(localPositionX, localPositionY);

        // Update indicator positions when panning
        foreach (var indicator in indicators)
        {
            RealmDiscoveryIndicatorController poiController = indicator.Value;
            // Only indicators whose realm object is a Site are moved; any other stays where it was
            // placed.
            Site site = poiController.RealmObject as Site;
            if (site != null)
            {
                Vector3 mapPos = ConvertTileCoordToWorldMapPos(new Vector2(site.x, site.y));
                mapPos += mapImage.transform.localPosition;
                poiController.SetPosition(mapPos);
            }
        }
    }

    public void OnRecognize(TKTapRecognizer recognizer)
    {
        Vector2 localPoint = recognizer.touchLocation();
        Vector2 tileCoord = ConvertScreenPosToTileCoord(localPoint);

        // The menus close in the callback passed to CenterAt rather than right after the call.
        NavigationController.Instance.realmCameraController.CenterAt((int)tileCoord.x, (int)tileCoord.y,
            RealmHelper.OBJECT_ONSCREEN_OFFSET, true,
            () =>
            {
                KrakenScreenController.Instance.HideRealmMenu();
                OnBackButtonClick();
            }
        );
    }

    public void OnBackButtonClick()
    {
        // Close all menus
        KrakenScreenController.Instance.HideMenus();
    }

    private void StartObservation()
    {
        // Without a city site nothing is observed and no indicator is created; the call with nulls
        // places the first marker.
        userCitySite = Singleton<RealmStore>.Instance.UserCitySite;
        if (userCitySite != null)
        {
            Singleton<RealmStore>.Instance.userSites.ObserveKey(userCitySite.key, OnUserCitySiteUpdate);
            OnUserCitySiteUpdate(null, null);
        }
    }

    private void StopObservation()
    {
        if (userCitySite != null)
        {
            Singleton<RealmStore>.Instance.userSites.RemoveObservationOnKey(userCitySite.key, OnUserCitySiteUpdate);
        }
    }

    private Vector3 ConvertTileCoordToWorldMapPos(Vector2 tileCoord)
    {
        // Before Setup has measured the map, or when the offsets leave no usable area, the origin
        // is returned.
        if (mapWidthPx <= 0 || mapHeightPx <= 0)
        {
            return new Vector3(0, 0, 0);
        }

        // Coordinates are truncated to ints first, so fractional positions inside one tile map to
        // the same pixel.
        int tileCoordX = (int)tileCoord.x;
        int tileCoordY = (int)tileCoord.y;

        // E.g. a 2000 x 1500 map gives 1550 x 1240 usable pixels; tile (255, 504) gives factors
        // 249/499 ≈ 0.499 and 280/560 = 0.5, so the position is about (773.4 + 225, 620 + 140) =
        // (998.4, 760).
        float localPosFactorX = (float)(tileCoordX - minCoordX) / mapCoordinaticWidth;
        float localPosFactorY = (float)(tileCoordY - minCoordY) / mapCoordinaticHeight;

        float mapPosX = localPosFactorX * mapWidthPx + mapLeftOffsetPx;
        float mapPosY = localPosFactorY * mapHeightPx + mapBottomOffsetPx;

        return new Vector3(mapPosX, mapPosY, 0);
    }

    private Vector2 ConvertScreenPosToTileCoord(Vector2 screenPos)
    {
        // Avoids dividing by a zero or negative usable width or height below.
        if (mapWidthPx <= 0 || mapHeightPx <= 0)
        {
            return new Vector2(0, 0);
        }

        // The touch is normalized by the main camera's pixel size, scaled to this menu's rect and
        // shifted by the pan offset, then the tile mapping is inverted and truncated to whole
        // tiles.
        Rect viewportRect = Camera.main.pixelRect;
        float viewportX = screenPos.x / viewportRect.width;
        float viewportY = screenPos.y / viewportRect.height;

        Rect rect = (transform as RectTransform).rect;
        float mapX = viewportX * rect.width - mapImage.transform.localPosition.x;
        float mapY = viewportY * rect.height - mapImage.transform.localPosition.y;

        float localPosFactorX = (mapX - mapLeftOffsetPx) / mapWidthPx;
        float localPosFactorY = (mapY - mapBottomOffsetPx) / mapHeightPx;

        float tileCoordX = localPosFactorX * mapCoordinaticWidth + minCoordX;
        float tileCoordY = localPosFactorY * mapCoordinaticHeight + minCoordY;

        return new Vector2((int)tileCoordX, (int)tileCoordY);
    }
}
