/*
 * Drives the realm context menu for a selected site, march or map tile. Show stores the targets,
 * points the camera or selection marker at them and lays out the menu. ObserveModel, run on
 * enable, watches the site, march and group info, so updates either redo the layout or close the
 * menu. The context properties resolve what the menu describes, preferring site, then march, then
 * tile, and items receive this controller in Setup to read them.
 */
using System.Collections.Generic;
using JALMELIO.UI;
using JALMELIO.Observation;
using JALMELIO.Extension;
using UnityEngine;

public class RealmContextControlController : AbstractViewController
{
    /// <summary>
    /// The menu was laid out for this canvas height, and Awake scales it by actual height over this
    /// value; for example, 1704 / 1136 = 1.5.
    /// </summary>
    private static float DESIGN_CANVAS_HEIGHT = 1136f;
    public Site site
    {
        get;
        private set;
    }

    public March march
    {
        get;
        private set;
    }

    public RealmLayoutTileController tile
    {
        get;
        private set;
    }

    public RealmObject contextObject
    {
        get
        {
            if (site != null)
            {
                return site;
            }
            if (march != null)
            {
                return march;
            }

            return null;
        }
    }

    public string contextName
    {
        get
        {
            var obj = contextObject;
            if (obj != null)
            {
                return obj.name;
            }

            if (tile != null)
            {
                return tile.displayName;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// The site wins over the march's position, so once OnMarchUpdate assigns the destination site,
    /// the menu reports that site's coordinate.
    /// </summary>
    public RealmCoordinate contextCoordinate
    {
        get
        {
            if (site != null)
            {
                return site.Coordinate;
            }

            if (march != null)
            {
                return march.CurrentCoordinate;
            }

            if (tile != null)
            {
                return tile.coordinate;
            }

            return RealmCoordinate.Empty;
        }
    }

    [Header("Context Menu")]
    public RectTransform contextMenu;
    /// <summary>
    /// Captured in Awake from the layout as designed. RefreshContextMenu always starts from it, so
    /// repeated refreshes do not shrink the menu further.
    /// </summary>
    private float contextMenuFullHeight;

    public RectTransform contextMenuHeader;
    public RectTransform contextMenuBody;
    /// <summary>
    /// This is the baseline body offset, so header shrinkage is applied from the original position
    /// on every refresh.
    /// </summary>
    private float contextMenuBodyAnchoredPosY;

    public RealmContextControlItemController[] contextMenuItems;

    protected override void Awake()
    {
        base.Awake();
        contextMenuFullHeight = contextMenu.rect.height;
        contextMenuBodyAnchoredPosY = contextMenuBody.anchoredPosition.y;

        var canvas = KrakenScreenController.Instance.rootCanvas.transform as RectTransform;
        var scale = canvas.rect.height / DESIGN_CANVAS_HEIGHT;
        contextMenu.localScale = new Vector3(scale, scale, scale);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        ObserveModel();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (SingletonBehaviour<RealmController>.Instance != null)
        {
            SingletonBehaviour<RealmController>.Instance.layoutController.HideSelection();
        }

        // Observations are removed while site and march still hold their keys; nulling them first
        // would leave the observers registered.
        RemoveModelObservation();

        site = null;
        march = null;
        tile = null;

        AssetStore.Instance.ClearQueriedAssets(this);
    }

    public override void OnBack()
    {
        KrakenScreenController.Instance.HideRealmMenu();
    }

    /// <summary>
    /// Targets are only stored here. Observation happens in OnEnable through ObserveModel, which
    /// reads whatever site and march are set at that moment.
    /// </summary>
    public void Show(Site site, March march, RealmLayoutTileController tile)
    {
        this.site = site;
        this.march = march;
        this.tile = tile;

        if (march != null)
        {
            if (SingletonBehaviour<NavigationController>.Instance.inRealmView)
            {
                var cameraController = SingletonBehaviour<NavigationController>.Instance.realmCameraController;
                // A march is followed by the camera instead of getting a fixed selection marker.
                cameraController.FollowMarch(march, RealmHelper.OBJECT_ONSCREEN_OFFSET);
            }
        }
        else
        {
            if (SingletonBehaviour<RealmController>.Instance != null)
            {
                SingletonBehaviour<RealmController>.Instance.layoutController.ShowSelection(contextCoordinate);
            }
        }

        RefreshContextMenu();
    }

    /// <summary>
    /// Each item sets itself up and reports how much shorter it should be, and the sum is taken off
    /// the full height. The header item also shrinks the header by its diff and raises the body by
    /// the same amount. For example, a full height of 600 with diffs 40 and 0 gives 560.
    /// </summary>
    private void RefreshContextMenu()
    {
        var height = contextMenuFullHeight;

        foreach (var item in contextMenuItems)
        {
            item.Setup(this);

            var diff = item.GetAdjustedHeightDiff();
                        
            height -= diff;

            var headerController = item as RealmContextControlHeaderController;
            if (headerController != null)
            {
                contextMenuHeader.sizeDelta = new Vector2(contextMenuHeader.sizeDelta.x, headerController.FullHeight - diff);
                contextMenuBody.anchoredPosition = new Vector2(contextMenuBody.anchoredPosition.x, contextMenuBodyAnchoredPosY + diff);
            }
        }

        contextMenu.sizeDelta = new Vector2(contextMenu.rect.width, height);
    }

    private void ObserveModel()
    {
        if (site != null)
        {
            var realmKey = site.key;
            RealmStore.Instance.sites.ObserveKey(realmKey, OnSiteUpdate);
        }

        if (march != null)
        {
            RealmStore.Instance.marches.ObserveKey(march.key, OnMarchUpdate);
        }

        GroupStore.Instance.groupInfo.Observe(OnGroupInfoUpdate);
    }

    private void RemoveModelObservation()
    {
        if (site != null)
        {
            var realmKey = site.key;
            RealmStore.Instance.sites.RemoveObservationOnKey(realmKey, OnSiteUpdate);
        }

        if (march != null)
        {
            RealmStore.Instance.marches.RemoveObservationOnKey(march.key, OnMarchUpdate);
        }

        GroupStore.Instance.groupInfo.RemoveObservation(OnGroupInfoUpdate);
    }

    public void OnSiteUpdate(Site oldValue, Site newValue)
    {
        if (newValue != null)
        {
            // Matching coordinates mean the same site was updated and the menu refreshes; a site
            // that moved or disappeared closes the menu.
            if (site == null || (site.x == newValue.x && site.y == newValue.y))
            {
                site = newValue;
                RefreshContextMenu();
            }
            else 
            {
                KrakenScreenController.Instance.HideRealmMenu();
            }
        }
        else
        {
            KrakenScreenController.Instance.HideRealmMenu();
        }
    }

    public void OnMarchUpdate(March oldValue, March newValue)
    {
        if (newValue != null)
        {
            march = newValue;
            var now = TimeSyncStore.Instance.CurrentServerTimestamp;
            // Once a returning march reaches its source time it no longer refers to a site, so the
            // site observation is dropped and re-registration covers only the march and group
            // info.
            if (newValue.returning)
            {
                if (now >= newValue.sourceTime)
                {
                    RemoveModelObservation();
                    site = null;
                    ObserveModel();
                }
            }
            else 
            {
                var destSitekey = newValue.DestinationSiteKey;
                // An outbound march past its destination time switches the menu to the destination
                // site if the store has it. Observers are removed first so the old site key stops
                // being watched.
                if (destSitekey != null && now >= newValue.destinationTime)
                {
                    var destSite = RealmStore.Instance.sites.GetValueOrNull(destSitekey);
                    if (destSite != null)
                    {
                        RemoveModelObservation();
                        site = destSite;
                        ObserveModel();
                    }
                }
            }
            RefreshContextMenu();
        }
        else 
        {
            KrakenScreenController.Instance.HideRealmMenu();
        }
    }

    public void OnActivityUpdate(Dictionary<string, Activity> oldValue, Dictionary<string, Activity> newValue)
    {
        // Only site menus are refreshed on activity changes.
        if (site != null)
        {
            RefreshContextMenu();
        }
    }

    public void OnGroupInfoUpdate()
    {
        RefreshContextMenu();
    }
}
