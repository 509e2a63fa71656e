/*
 * Turns a wrapping tile map asset's serialized arrays into runtime lookups. After deserialization,
 * OnAfterDeserialize copies zones, islands, tile types and tiles into dictionaries keyed by id,
 * resolving each tile's type references. OnEnable then reads the same serialized tile types to
 * build one PolygonCollider2D per polygon, and afterwards empties every serialized array and list.
 * Queries wrap coordinates into one id and return the stored tile, or a shared water tile for ids
 * with no entry. Occupied ids are tracked in a set, and OnEnable depends on tileTypes already
 * being filled by deserialization.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RealmMap : ScriptableObject, ISerializationCallbackReceiver
{
    // Map settings
    public int width;
    public int height;
    public int tileTextureSize;
    [HeaderAttribute("Raw Serialized Data")]
    public int serializedWaterTileTypeId;
    public RealmMapZone[] serializedZones;
    private List<RealmMapZone> _serializedZonesList;
    public RealmMapIsland[] serializedIslands;
    private List<RealmMapIsland> _serializedIslandsList;
    public SerializableRealmMapTileTypeData[] serializedTileTypes;
    private List<SerializableRealmMapTileTypeData> _serializedTileTypesList;
    public SerializableRealmMapTileData[] serializedTileData;
    private List<SerializableRealmMapTileData> _serializedTileDataList;

    // Runtime lookup
    private Dictionary<int, RealmMapTileData> tileData = new Dictionary<int, RealmMapTileData>();
    private Dictionary<int, RealmMapTileTypeData> tileTypes = new Dictionary<int, RealmMapTileTypeData>();
    private RealmMapTileTypeData waterTileType;
    /// Set of id's (x,y positions) on the map that currently have something on them
    private HashSet<int> occupiedTiles = new HashSet<int>();
    private Dictionary<int, RealmMapIsland> islandLookup = new Dictionary<int, RealmMapIsland>();

    public const int MAX_DISTANCE = 3;

    // Serializable Lists
    public List<RealmMapZone> serializedZonesList
    {
        // Copies the serialized array into a list on first read and returns that same list
        // afterwards, so later changes to the array are not seen. The other three list properties
        // work the same way.
        get
        {
            if (_serializedZonesList is null)
            {
                _serializedZonesList = new List<RealmMapZone>(serializedZones);
            }

            return _serializedZonesList;
        }
    }

    public List<RealmMapIsland> serializedIslandsList
    {
        get
        {
            if (_serializedIslandsList is null)
            {
                _serializedIslandsList = new List<RealmMapIsland>(serializedIslands);
            }

            return _serializedIslandsList;
        }
    }

    public List<SerializableRealmMapTileTypeData> serializedTileTypesList
    {
        get
        {
            if (_serializedTileTypesList is null)
            {
                _serializedTileTypesList = new List<SerializableRealmMapTileTypeData>(serializedTileTypes);
            }

            return _serializedTileTypesList;
        }
    }

    public List<SerializableRealmMapTileData> serializedTileDataList
    {
        get
        {
            if (_serializedTileDataList is null)
            {
                _serializedTileDataList = new List<SerializableRealmMapTileData>(serializedTileData);
            }

            return _serializedTileDataList;
        }
    }

    public void OnBeforeSerialize()
    {
    }

    public void OnAfterDeserialize()
    {
        // Ensure biome enumeration fits in a reasonable memory mask
        int largestBiomeValue = EnumUtils.GetLargestEnumValue<RealmMapBiome>();
        // Loading stops with an exception before any lookup is built when the largest
        // RealmMapBiome value is 128 or more.
        if (largestBiomeValue >= 128)
        {
            throw new Exception($"Largest biome enum value {largestBiomeValue} is too big, cannot fit into a half byte");
        }

        // Build all data
        var zoneLookup = new Dictionary<string, RealmMapZone>();
        // Zone ids are only needed to resolve tile types here, so this lookup stays local; Add
        // throws if two zones share an id.
        foreach (var zone in serializedZonesList)
        {
            zoneLookup.Add(zone.id, zone);
        }

        foreach (var island in serializedIslandsList)
        {
            // Island ids must be unique, since Add throws on a repeat. GetIsland reads this lookup
            // by each tile's islandId.
            islandLookup.Add(island.id, island);
        }

        foreach (var serializedTileType in serializedTileTypesList)
        {
            var tileType = new RealmMapTileTypeData();
            tileType.name = serializedTileType.name;
            tileType.isBiomeTransition = serializedTileType.isBiomeTransition;
            tileType.spriteId = serializedTileType.spriteId;
            // Each tile type's zone id must match a serialized zone, or the indexer throws
            // KeyNotFoundException.
            tileType.zone = zoneLookup[serializedTileType.zone];
            tileType.biomeData = RealmMapBiomeVariation.FromKey(serializedTileType.biomeData);
            // Exactly four adjacent biome keys are read, so each serialized adjacentBiomes array
            // needs at least four entries.
            for (int i = 0; i < 4; i++)
            {
                tileType.adjacentBiomes[i] = RealmMapBiomeVariation.FromKey(serializedTileType.adjacentBiomes[i]);
            }

            tileTypes.Add(serializedTileType.id, tileType);
        }

        // Tiles are built after all tile types because each tile resolves its base and elevation
        // types through tileTypes by id.
        foreach (var serializedTileData in serializedTileDataList)
        {
            var data = new RealmMapTileData();
            data.baseTileType = tileTypes[serializedTileData.baseTileType];
            data.islandId = serializedTileData.islandId;

            data.shouldRender = serializedTileData.shouldRender;
            data.teleportable = serializedTileData.teleportable;
            data.parentTileX = serializedTileData.parentTileX;
            data.parentTileY = serializedTileData.parentTileY;
            // An elevation id of zero or below means no elevation type, and the field keeps its
            // default.
            if (serializedTileData.elevationTileType > 0)
            {
                data.elevationTileType = tileTypes[serializedTileData.elevationTileType];
            }
            data.nearbyBiomes = serializedTileData.nearbyBiomes;
            data.nearbyCliffs = serializedTileData.nearbyCliffs;

            tileData.Add(serializedTileData.id, data);
        }

        // The water tile type id must be one of the deserialized tile types; WaterTile hands this
        // value out for unexplored positions.
        waterTileType = tileTypes[serializedWaterTileTypeId];
    }

    public void OnEnable()
    {
        // We need to generate a holder for all of our polygon colliders
        // They can't be placed anywhere, so we'll create a container off to
        // the side of the map and delete it when we leave the realm

        var container = new GameObject("Biome Polygon Container");
        // The container sits far above the map, and DontDestroyOnLoad keeps it alive across scene
        // loads.
        container.transform.position = new Vector3(0, 10000, 0);
        DontDestroyOnLoad(container);

        // We need to create polygon colliders for every tiletype
        foreach (var serializedTileType in serializedTileTypesList)
        {
            // Reads tileTypes filled during deserialization; a tile type id missing there throws.
            var tileType = tileTypes[serializedTileType.id];
            tileType.polygons = new Dictionary<string, PolygonCollider2D>();
            for (int i = 0; i < serializedTileType.polygons.Length; i++)
            {
                var serializedPolygon = serializedTileType.polygons[i];
                // Points are stored flat as x,y pairs, so the vector array is half the length. For
                // example, [0,0, 1,0, 1,1] gives (0,0), (1,0) and (1,1).
                var pointArray = new Vector2[serializedPolygon.points.Length / 2];
                // Each polygon gets its own collider, and all of them sit on the one container
                // GameObject.
                var collider = container.AddComponent<PolygonCollider2D>();
                for (int k = 0; k < serializedPolygon.points.Length; k += 2)
                {
                    pointArray[k / 2] = new Vector2(serializedPolygon.points[k], serializedPolygon.points[k + 1]);
                }
                collider.points = pointArray;

                // Colliders are keyed by biome name, so two polygons with the same biome in one
                // tile type make Add throw.
                tileType.polygons.Add(serializedPolygon.biome, collider);
            }
        }

        //! Wipe all serialized data after creating the lookup objects, we don't need it anymore!
        serializedZones = null;
        // Nulling the array leaves the cached list in place, so the property returns that list and
        // Clear empties it. A later OnEnable then iterates empty lists and builds no colliders.
        serializedZonesList.Clear();
        serializedIslands = null;
        serializedIslandsList.Clear();
        serializedTileTypes = null;
        serializedTileTypesList.Clear();
        serializedTileData = null;
        serializedTileDataList.Clear();
    }

    /// <summary>
    /// Returns the water tile data for regions we haven't explored yet
    /// </summary>
    private RealmMapTileData WaterTile
    {
        get
        {
            // The backing fields are static, so every RealmMap shares one water tile. Its base
            // type comes from whichever instance reads this property first.
            if (__waterTileInitialized is false)
            {
                __waterTile.baseTileType = waterTileType;
                __waterTile.islandId = -1;
                __waterTile.teleportable = false;
                __waterTile.shouldRender = true;
                __waterTile.parentTileX = -1;
                __waterTile.parentTileY = -1;

                __waterTileInitialized = true;
            }
            return __waterTile;
        }
    }

    private static bool __waterTileInitialized = false;
    private static RealmMapTileData __waterTile = new RealmMapTileData();

    public RealmMapTileData GetTileData(RealmCoordinate coordinates)
    {
        return GetTileData(coordinates.x, coordinates.y);
    }

    public RealmMapTileData GetTileData(int x, int y)
    {
        // GetID wraps the coordinates first, so positions up to one map width or height outside
        // the map land on existing tiles.
        var id = GetID(x, y);
        // If we explored around, there will be a tile here
        if (tileData.ContainsKey(id))
        {
            return tileData[id];
        }

        // Otherwise, we are in an unexplored region
        return WaterTile;
    }

    public RealmMapIsland? GetIsland(int x, int y)
    {
        RealmMapTileData data = GetTileData(x, y);
        // Unexplored positions return the water tile, whose islandId is -1, so they give null
        // unless an island is registered with id -1.
        return islandLookup.ContainsKey(data.islandId) ? islandLookup[data.islandId] : (RealmMapIsland?)null;
    }

    public void SetOccupied(int x, int y, bool occupied)
    {
        // Occupancy is stored by wrapped id, so coordinates that wrap to the same tile share one
        // flag. Adding twice or removing an absent id changes nothing.
        var id = GetID(x, y);
        if (occupied)
        {
            occupiedTiles.Add(id);
        }
        else
        {
            occupiedTiles.Remove(id);
        }
    }

    public bool IsOccupied(int x, int y)
    {
        var id = GetID(x, y);
        return occupiedTiles.Contains(id);
    }

    #region ID Helper Methods

    public int GetID(Vector2 coordinates)
    {
        // Casting truncates toward zero, so (-0.5, 2.7) becomes (0, 2) before wrapping.
        return GetID((int)coordinates.x, (int)coordinates.y);
    }

    public int GetID(int x, int y)
    {
        // Adding the size before the modulo wraps values from minus the size upward. With width
        // 10, x = -1 becomes 9 and x = 12 becomes 2, while values below -width stay negative.
        x = (x + width) % width;
        // Rows are flipped so id 0 is the top-left tile. With width 10 and height 5, (9, 0) gives
        // (5 - 0 - 1) * 10 + 9 = 49, and (0, 4) gives 0.
        y = (y + height) % height;

        // Top Left to Bottom Right
        return ((height - y - 1) * width) + x;
    }

    public Vector2 GetCoordinates(int id)
    {
        // Splits an id into column and row, with the row counted from the top of the id layout;
        // with width 10, id 43 gives (3, 4).
        int x = id % width;
        int y = id / width;
        return new Vector2(x, y);
    }

    #endregion
}
