/*
 * Site is a realm map object at integer tile coordinates whose derived data is computed lazily and
 * cached. Setting x or y clears the cached Position, so the next read asks the tile layout
 * controller again. The pve, resourceNode and wonder getters use the site's level as the key into
 * tech tree tables, but only when the site type matches, and they cache a non-null result.
 * IsInRange accepts the site's own tile, or any perimeter tile of the range whose parent tile is
 * the site. The quad tree sees the site at its raw tile coordinates, not at its laid-out Position.
 */
using System;
using System.Collections.Generic;
using Kraken;
using UnityEngine;

[Serializable]
public class Site : RealmObject, IQuadTreeObject
{
    int _x;
    public int x {
        get {
            return _x;
        }
        set {
            // Only a real change clears the position cache, so writing the same value keeps it.
            if (value != _x) {
                _x = value;
                _position = null;
            }
        }
    }
    
    int _y;
    public int y {
        get {
            return _y;
        }
        set {
            if (value != _y) {
                _y = value;
                _position = null;
            }
        }
    }
    
    public RealmCoordinate Coordinate {
        get {
            return new RealmCoordinate { x = this.x, y = this.y };
        }
    }
    
    public string CoordinateString {
        get {
            return RealmCoordinate.ToString(x, y);
        }
    }
    
    public SiteType siteType {
        get {
            return (SiteType)objectType;
        }
    }
    
    /// <summary>
    /// True when the state is SHIELD and either no expiry is set or the current server time is
    /// still before the expiry, so a null expiry means a shield with no end.
    /// </summary>
    public bool isShielded {
        get {
            // state 1: shielded
            return state == (int)SiteState.SHIELD && (!stateExpiryTime.HasValue || Singleton<TimeSyncStore>.Instance.CurrentServerTime < BaseUtility.TimestampToDateTime((double)stateExpiryTime.Value));
        }
    }
    
    public bool IsInRange(RealmRange range) {
        if (range.Contains(x, y)) {
            return true;
        }
        
        // Scans the range's perimeter for tiles whose parent is this site. Interior columns check
        // only the bottom and top rows: with Bottom 0 and Top 5, j goes 0, then 5, then 10, which
        // ends the loop. The left and right columns are scanned row by row, and when Top equals
        // Bottom the Max(1, …) still moves j forward by one.
        for (int i = range.Left; i <= range.Right; ++i) {
            for (int j = range.Bottom; j <= range.Top; ) {
                var map = Singleton<RealmStore>.Instance.currentWorldMap;
                var data = map.GetTileData(i, j);
                if (data.parentTileX == x && data.parentTileY == y) {
                    return true;
                }
                else if (i > range.Left && i < range.Right) {
                    j += Mathf.Max(1, range.Top - range.Bottom);
                }
                else {
                    ++j;
                }
            }
        }
        return false;
    }
    
    public bool IsInFrustumRange(RealmFrustumRange frustumRange) {
        return frustumRange.Contains(Coordinate);
    }

    Vector2? _position = null;
    public Vector2 Position {
        get {
            if (!_position.HasValue) {
                // Computed once per coordinate change, because the x and y setters reset this
                // cache.
                _position = RealmLayoutTileController.GetTilePosition(x, y);
            }
            return _position.Value;
        }
    }

    WorldPve _pve;
    public WorldPve pve {
        get {
            if (siteType == SiteType.WORLD_PVE) {
                if (_pve == null) {
                    // The level is the key into the pves table, and since only a non-null result
                    // is cached, a failed lookup runs again on every read.
                    _pve = Singleton<TechTreeStore>.Instance.techTree.pves.GetValueOrDefault((int)this.level, false);
                }
                return _pve;
            }
            return null;
        }
    }

    ResourceNode _resourceNode;
    public ResourceNode resourceNode {
        get {
            if (siteType == SiteType.RESOURCE_NODE) {
                if (_resourceNode == null) {
                    _resourceNode = Singleton<TechTreeStore>.Instance.techTree.resourceNodes.GetValueOrDefault((int)this.level, false);
                }
                return _resourceNode;
            }
            return null;
        }
    }

    Wonder _wonder;
    public Wonder wonder {
        get {
            // Every site type listed in KrakenUtility.wonderSiteTypes resolves to a wonder
            // definition, keyed by level.
            if ( KrakenUtility.wonderSiteTypes.Contains( siteType ) ) {
                if ( _wonder == null ) {
                    _wonder = Singleton<TechTreeStore>.Instance.techTree.wonders.GetValueOrDefault( (int)level.Value, false );
                }
                return _wonder;
            }
            return null;
        }
    }

    #region IQuadTreeObject implementation

    /// <summary>
    /// Uses tile coordinates rather than the laid-out Position.
    /// </summary>
    public Vector2 GetQuadTreePosition() {
        return new Vector2( x, y );
    }

    #endregion
}
