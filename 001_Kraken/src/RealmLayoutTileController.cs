/*
 * Places one terrain tile's base and elevation sprites in the layout and turns a click on it into
 * camera navigation. Setup stores the grid coordinates and display name, positions the tile on the
 * shared tile-size grid, and sets sorting orders from the tile type's biome. OnClick reads the
 * tile's map data inside the navigation callback. It then centres the camera on the tile, or on
 * the parent tile when that parent holds a site. RealmMapBiomeExtensions adds a biome comparer and
 * a cached largest enum value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public class RealmLayoutTileController : MonoBehaviour, IClickListener
{
    /// <summary>
    /// Grid spacing in world units used by GetTilePosition. The offsets below are fixed fractions
    /// of it; for example, TILE_TOP_LEFT is (-1.278, 2.13).
    /// </summary>
    public static readonly float TILE_SIZE = 4.26f;
    public static readonly Vector2 TILE_TOP_LEFT = new Vector2( -TILE_SIZE * 0.3f, TILE_SIZE * 0.5f );
    public static readonly Vector2 TILE_TOP_RIGHT = new Vector2( TILE_SIZE * 0.3f, TILE_SIZE * 0.5f );
    public static readonly Vector2 TILE_BOTTOM_LEFT = new Vector2( -TILE_SIZE * 0.3f, -TILE_SIZE * 0.5f );
    public static readonly Vector2 TILE_BOTTOM_RIGHT = new Vector2( TILE_SIZE * 0.3f, -TILE_SIZE * 0.5f );
    public static readonly Vector2 TILE_TOP = new Vector2( 0, TILE_SIZE / 2f );
    public static readonly Vector2 TILE_BOTTOM = new Vector2( 0, -TILE_SIZE / 2f );
    public static readonly Vector2 TILE_UPPER_CENTER = new Vector2( 0f, TILE_SIZE * 0.3f );
    public static readonly Vector2 TILE_LOWER_CENTER = new Vector2( 0f, -TILE_SIZE * 0.25f );

    public SpriteRenderer spriteRenderer;
    public SpriteRenderer elevationSpriteRenderer;

    GameObject masterContainer;

    int tileX;
    int tileY;

    public string displayName { get; private set; }
    public RealmCoordinate coordinate { get; private set; }

    RealmLayoutController layoutController;

    void Awake()
    {
        // Until Setup runs, both renderers use the Unknown biome's sorting orders. Setup then
        // overwrites them with orders from the tile type's biome.
        spriteRenderer.sortingOrder = RealmHelper.GetTerrainSortingOrder( RealmMapBiome.Unknown );
        elevationSpriteRenderer.sortingOrder = RealmHelper.GetTerrainElevationSortingOrder( RealmMapBiome.Unknown );
    }

    public void Setup(
        int x,
        int y,
        RealmMapTileTypeData tileType,
        Sprite baseTerrainSprite,
        Sprite elevationTerrainSprite,
        RealmLayoutController layoutController
    )
    {
        this.tileX = x;
        this.tileY = y;
        this.layoutController = layoutController;

        string name = tileType.name;

        // displayName comes from the tile type's name, and OnClick ignores the click while it is
        // null.
        displayName = name;
        RealmCoordinate coordinate = new RealmCoordinate() {
            x = x,
            y = y
        };
        this.coordinate = coordinate;

        Vector2 position = RealmLayoutTileController.GetTilePosition( x, y );
        // Set in local space, so the tile follows its parent's transform.
        transform.localPosition = position;

        spriteRenderer.sprite = baseTerrainSprite;
        elevationSpriteRenderer.sprite = elevationTerrainSprite;

        RealmMapBiome biome = tileType.biomeData.biome;
        spriteRenderer.sortingOrder = RealmHelper.GetTerrainSortingOrder( biome );
        elevationSpriteRenderer.sortingOrder = RealmHelper.GetTerrainElevationSortingOrder( biome );
    }

    /// <summary>
    /// Clears only the base sprite. The elevation sprite, coordinates and displayName are kept.
    /// </summary>
    public void Clean()
    {
        spriteRenderer.sprite = null;
    }

    /// <summary>
    /// Builds, for example, "Tile 2,3 Grass" for x 2, y 3 and terrain name Grass. The builder
    /// starts with room for 32 characters and grows if needed.
    /// </summary>
    static string CreateTileName( int x, int y, string terrainName )
    {
        var stringBuilder = new StringBuilder( 32 );

        stringBuilder.Append( "Tile " );
        stringBuilder.Append( x );
        stringBuilder.Append( "," );
        stringBuilder.Append( y );
        stringBuilder.Append( " " );
        stringBuilder.Append( terrainName );

        return stringBuilder.ToString();
    }

    #region IClickListener

    public bool OnClick()
    {
        if( displayName != null ) {
            var navigationController = SingletonBehaviour<NavigationController>.Instance;
            // The tile's map data is read inside the callback passed to NavigateToRealm, not
            // before the call. By default the camera centres on this tile and the menu opens for
            // this controller.
            navigationController.NavigateToRealm( null, () => {
                var tile = Singleton<RealmStore>.Instance.currentWorldMap.GetTileData( tileX, tileY );
                var parentX = tileX;
                var parentY = tileY;
                Site parentSite = null;
                var onComplete = new System.Action(() => {
                    KrakenScreenController.Instance.ShowRealmMenu( this, false );
                });
                // A parent coordinate of -1, the serialized default, means the tile has no parent.
                // If a parent exists but holds no site, the defaults are kept.
                if( tile.parentTileX != -1 && tile.parentTileY != -1 ) {
                    parentSite = Singleton<RealmStore>.Instance.GetSiteAt( tile.parentTileX, tile.parentTileY );
                    // this means the parent is a site, we need to overwrite the default coordinates
                    if( parentSite != null ) {
                        parentX = tile.parentTileX;
                        parentY = tile.parentTileY;
                        // The menu then opens for the parent site instead of for this tile.
                        onComplete = new System.Action(() => {
                            KrakenScreenController.Instance.ShowRealmMenu( parentSite, false );
                        });
                    }
                }
                // onComplete runs when the camera animation completes and opens whichever menu was
                // chosen above.
                SingletonBehaviour<NavigationController>.Instance.realmCameraController.CenterAt(parentX, parentY, RealmHelper.OBJECT_ONSCREEN_OFFSET, true, onAnimationStart: null, onAnimationComplete: onComplete );
            });
            return true;
        } else {
            return false;
        }
    }

    #endregion

    public static Vector2 GetTilePosition(int x, int y)
    {
        // Same formula as RealmLayoutPropController.GetTilePosition, so tiles and their props
        // share one grid.
        return new Vector2( x + 0.5f, y + 0.5f ) * RealmLayoutTileController.TILE_SIZE;
    }
}

public static class RealmMapBiomeExtensions
{
    /// <summary>
    /// Set after the first GetLargestEnumValue call, which tells a computed 0 apart from a value
    /// not yet computed.
    /// </summary>
    static bool hasLargestEnumValue = false;
    static int largestEnumValue = 0;

    public static IEqualityComparer<RealmMapBiome> GetEqualityComparer()
    {
        return new RealmMapBiomeExtensions.EqualityComparer();
    }

    public static int GetLargestEnumValue()
    {
        if( !hasLargestEnumValue ) {
            largestEnumValue = EnumUtils.GetLargestEnumValue<RealmMapBiome>();
            hasLargestEnumValue = true;
        }

        return largestEnumValue;
    }

    class EqualityComparer : IEqualityComparer<RealmMapBiome>
    {
        public EqualityComparer()
        {
        }

        public bool Equals( RealmMapBiome x, RealmMapBiome y )
        {
            return x == y;
        }

        public int GetHashCode( RealmMapBiome obj )
        {
            // Hashes to the enum's integer value without boxing.
            return ( int )obj;
        }
    }
}
