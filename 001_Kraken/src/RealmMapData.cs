/*********
 * SERIALIEZED Data Structures
 * 
 * This file should contain all "SERIALIZED" data structures
 * Any data in an object instance format is serialized at runtime to these objects.
 * 
 */

using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct RealmMapIsland {
    public int id;
    public RealmMapIslandDestination[] realmMapIslandDestinations;
    /// <summary>
    /// Cache built from the serialized array on the first read of destinations. The setter rebuilds
    /// the array from it, which keeps the two in step.
    /// </summary>
    private Dictionary<int,int[]> _destinations;

    public Dictionary<int,int[]> destinations
    {
        get {
            if(_destinations == null)
            {
                _destinations = new Dictionary<int, int[]>();
                // If the array holds duplicate ids, later entries overwrite earlier ones.
                foreach (var mapIslandDestinations in realmMapIslandDestinations) {
                    _destinations[mapIslandDestinations.id] = mapIslandDestinations.marchTypes;
                }
            }

            return _destinations;
        }
        set{ 
            _destinations = value;
            // The array is rebuilt in dictionary enumeration order. Each destination's marchTypes
            // array reference is shared, not copied.
            realmMapIslandDestinations = new RealmMapIslandDestination[_destinations.Count];
            int destinationIndex = 0;
            foreach (var _mapIslandDestinations in _destinations) {
                realmMapIslandDestinations[destinationIndex].id = _mapIslandDestinations.Key;
                realmMapIslandDestinations[destinationIndex].marchTypes = _mapIslandDestinations.Value;
                ++destinationIndex;
            }
        }
    }
}

[Serializable]
public class SerializableRealmMapTileTypePolygon {
    public string biome;
    public int[] points;
    public SerializableRealmMapTileTypePolygon(string biome, int[] points) {
        this.biome = biome;
        this.points = points;
    }
}

[Serializable]
public class SerializableRealmMapTileTypeData {
    public int id;
    public string biomeData;
    public SerializableRealmMapTileTypePolygon[] polygons;
    public string zone;
    public string name;
    public string dominantTerrainName;
    public bool isBiomeTransition;
    public int spriteId;
    public string[] adjacentBiomes = new string[4];
}

/// <summary>
/// Here baseTileType and elevationTileType hold ids, where the runtime RealmMapTileData holds
/// RealmMapTileTypeData references. Parent coordinates of -1 mean the tile has no parent.
/// </summary>
[Serializable]
public class SerializableRealmMapTileData {
    public int id;
    public CompressedValues nearbyBiomes;
    public CompressedValues nearbyCliffs;
    public int baseTileType;
    public int elevationTileType = -1;   //Assume this could be null.
    public int islandId = -1;
    public bool teleportable = true;
    public bool shouldRender = true;
    public int parentTileX = -1;
    public int parentTileY = -1;
}

// Used to convert multiple int (byte) values, into a single 32-bit integer, with no heap allocations
[Serializable]
public struct CompressedValues
{
    public uint values;

    const int MaxCompressedCount = 4;
    const uint ByteMask = 0xFF;

    /// <summary>
    /// Packs up to four values, one byte each, with the first enumerated value in the lowest byte;
    /// for example, {3, 7} gives 3 | 7 &lt;&lt; 8 = 1795. More than four values, or any value
    /// outside 0 to 254, throws and leaves values unchanged, since values is written only at the
    /// end.
    /// </summary>
    public void Compress( ICollection<int> collection )
    {
        var count = collection.Count;
        if( count > MaxCompressedCount ) {
            throw new Exception( $"Too many values to compress ({count}), can only store {MaxCompressedCount}");
        }

        var enumerator = collection.GetEnumerator();

        uint result = 0;
        var shiftIndex = 0;

        while( enumerator.MoveNext() ) {
            var value = enumerator.Current;
            if( value < 0 || value >= ByteMask ) {
                throw new Exception( $"Cannot store value {value} in a single unsigned byte" );
            }

            result |= ( ( uint )value ) << shiftIndex;
            shiftIndex += 8;
        }

        values = result;
    }

    public bool Contains( int value )
    {
        // Scans all four byte slots, however many values were compressed. With values 1795 it
        // finds 3 at shift 0 and 7 at shift 8, and the slots at shifts 16 and 24 hold 0.
        for( int i = 0; i < 32; i += 8 ) {
            int extractedValue = ( int )( ( values >> i ) & ByteMask );
            if( value == extractedValue ) {
                return true;
            }
        }

        return false;
    }
}
