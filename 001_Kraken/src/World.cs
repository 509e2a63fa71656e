/*
 * Describes a world grid and maps tile coordinates to the ids of square segments, numbered row by
 * row. It can collect every segment covering a rectangle and translates between biome names and
 * ids.
 */
using System.Collections.Generic;
using JALMELIO.Extension;
using Newtonsoft.Json;
using UnityEngine;

public class World {
    public int gameId;
	public int worldId;
    public string name;
	public int segmentSize;
	public int width;
	public int height;
	public WorldMeta meta = null;
	public Dictionary<string, int> biomes = null;
	
	public int GetSegmentId( int x, int y, bool forceInRange = false ) {
		if ( x < 0 || x >= width ) {
			if ( forceInRange ) {
				// With forceInRange, an out-of-range coordinate is clamped to the nearest edge;
				// otherwise the method returns -1.
				x = Mathf.Min( width - 1, Mathf.Max( 0, x ) );
			}
			else {
				return -1;
			}
		}
		if ( y < 0 || y >= height ) {
			if ( forceInRange ) {
				y = Mathf.Min( height - 1, Mathf.Max( 0, y ) );
			}
			else {
				return -1;
			}
		}
		// For example, width 100, segmentSize 10 and tile (25, 37) give 3 * 10 + 2 = 32.
		return ( y / segmentSize ) * ( width / segmentSize ) + x / segmentSize;
	}
	
	public HashSet<int> GetSegmentIds( int minX, int minY, int maxX, int maxY ) {
		int numSegmentRow = width / segmentSize;
		int a = GetSegmentId( minX, minY, true );
		int b = GetSegmentId( maxX, maxY, true );
		// Turns the two clamped corner ids back into a segment column and row, then adds every
		// segment in the rectangle between them.
		int ax = a % numSegmentRow;
		int ay = a / numSegmentRow;
		int bx = b % numSegmentRow;
		int by = b / numSegmentRow;
		var segmentIds = new HashSet<int>();
		for ( int sx = ax; sx <= bx; ++sx ) {
			for ( int sy = ay; sy <= by; ++sy ) {
				segmentIds.Add( sy * numSegmentRow + sx );
			}
		}
		return segmentIds;
	}
	
	public int GetBiomeId( string biome ) {
		return biomes.GetValueOrDefault( biome );
	}
	
	public string GetBiomeName( int biomeId ) {
		// A linear scan. If several names share an id, the first one the dictionary yields wins.
		foreach ( var item in biomes ) {
			if ( item.Value == biomeId ) {
				return item.Key;
			}
		}
		return null;
	}
}
