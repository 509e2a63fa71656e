using System;
using System.Collections.Generic;
using UnityEngine;

public class RealmMapTileTypeData {
    public RealmMapBiomeVariation biomeData;
    public RealmMapZone zone;
    public bool isBiomeTransition;
    public String name;
    public int spriteId;
    public RealmMapBiomeVariation[] adjacentBiomes = new RealmMapBiomeVariation[4];
    public Dictionary<String, PolygonCollider2D> polygons = new Dictionary<string, PolygonCollider2D>();
}

/// <summary>
/// Runtime tile data; where present, the elevation layer overrides the base layer in every biome
/// lookup.
/// </summary>
public class RealmMapTileData {
    public CompressedValues nearbyBiomes;
    public CompressedValues nearbyCliffs;
    public RealmMapTileTypeData baseTileType;
    public RealmMapTileTypeData elevationTileType;
    public int islandId;
    public bool shouldRender;
    public bool teleportable;
    public int parentTileX;
    public int parentTileY;

    public RealmMapTileTypeData tileType => baseTileType;
    
    public bool IsBiomeNearby(RealmMapBiome biome) {
        return this.nearbyBiomes.Contains( (int)biome );
    }
    
    public bool IsCliffNearby(RealmMapBiome biome) {
        return this.nearbyCliffs.Contains( (int)biome );
    }
    
    /// <summary>
    /// A negative variation matches any variation of the biome. Only the base tile type's
    /// isBiomeTransition flag gates the search.
    /// </summary>
    public bool IsBiomeTransition(RealmMapBiome biome, int variation = -1 ) {
        if( !this.tileType.isBiomeTransition ) {
            return false;
        }
        
        // The elevationTileType should take priority over baseTileType when both are defined
        if( this.elevationTileType != null ) {
            foreach( RealmMapBiomeVariation neighborBiome in this.elevationTileType.adjacentBiomes) {
                if( neighborBiome.biome == biome ) {
                    if( neighborBiome.variation == variation || variation < 0 ) {
                        return true;
                    }
                }
            }
        }
        
        foreach( RealmMapBiomeVariation neighborBiome in this.baseTileType.adjacentBiomes) {
            if( neighborBiome.biome == biome ) {
                if( neighborBiome.variation == variation || variation < 0 ) {
                    return true;
                }
            }
        }
        
        return false;
    }
    
    public bool IsInBiomePolygon(Vector2 point, RealmMapBiomeVariation biomeData) {
        string toKey = biomeData.ToKey();
        
        // The elevationTileType should take priority over baseTileType when both are defined
        if( this.elevationTileType != null ) {
            if( this.elevationTileType.polygons.ContainsKey(toKey) ){
                return this.elevationTileType.polygons[toKey].OverlapPoint(point);
            }
            
            // Where the elevation layer has no empty polygon, the point counts as empty and the
            // base layer is checked.
            string emptyKey = RealmMapBiomeVariation.Empty.ToKey();
            bool isEmptyPoint = true;
            if( this.elevationTileType.polygons.ContainsKey(emptyKey) ) {
                isEmptyPoint = this.elevationTileType.polygons[emptyKey].OverlapPoint(point);
            }
            
            // Since convex polygons are being used, empty areas are behind biome polygon data.
            // if the check point overlapped an empty polygon, but didn't return true when testing against
            // the biome polygon, it means those tile positions are not in the biome, and probing lower
            // layers is unnecessary.
            if( !isEmptyPoint ){
                return false;
            }
        }
        
        // check the base layer
        if( this.baseTileType.polygons.ContainsKey(toKey) ){
            return this.baseTileType.polygons[toKey].OverlapPoint(point);
        }
        
        return false;
    }
    
    public RealmMapBiomeVariation GetBiome(Vector2 point) {
        String biomeKey = null;
        RealmMapBiomeVariation result;
        
        // The elevationTileType should take priority over baseTileType when both are defined
        if( this.elevationTileType != null ) {
            foreach( var kvp in this.elevationTileType.polygons ) {
                if( kvp.Value.OverlapPoint(point) ){
                    biomeKey = kvp.Key;
                    break;
                }
            }
        }
        
        // Covers a missing elevation layer, a miss on the elevation layer, and elevation hits on
        // the Empty biome; each of these checks the base layer.
        if( this.elevationTileType == null || biomeKey == null || RealmMapBiomeVariation.FromKey( biomeKey ).biome == RealmMapBiome.Empty ) {
            // If there is no elevation type, or we did not get a biome from the elevation type, check actual
            // data model to make sure that we aren't missing data due to our polygon checks
            biomeKey = null;
            foreach( var kvp in this.baseTileType.polygons ) {
                if( kvp.Value.OverlapPoint(point) ){
                    biomeKey = kvp.Key;
                    break;
                }
            }
        }
        
        // With no polygon hit, biomeKey stays null and the result is
        // RealmMapBiomeVariation.Unknown.
        result = RealmMapBiomeVariation.FromKey( biomeKey );
        
        // if we didn't find biome feature at that point, we're in ocean
        return result;
    }

	#region Cached Values
	private Dictionary<Vector2, RealmMapBiomeVariation> cachedGetBiomeResults;
	/// <summary>
	/// Exact float equality: points that differ by rounding become different keys.
	/// </summary>
	private class Vector2Comparer : IEqualityComparer<Vector2> {
		public bool Equals(Vector2 a, Vector2 b) {
			return a.x == b.x && a.y == b.y;
		}

		public int GetHashCode (Vector2 obj)
		{
			int hash = 17;
			hash = hash * 23 + obj.x.GetHashCode();
			hash = hash * 23 + obj.y.GetHashCode();
			return hash;
		}
    }
    #endregion
}
