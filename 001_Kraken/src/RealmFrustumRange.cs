/*
 * Works out which realm tiles a camera sees and keeps them as a set of tile indices that callers
 * can enumerate or query. Cull scans rows from max.y down to min.y. It projects tile corner points
 * through the ground transform into the viewport and trims each row to its first and last visible
 * tile. That span then narrows the next row's search. Parent tiles of visible tiles are added from
 * the current world map, and Cull reports whether the set differs from the previous call's.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RealmFrustumRange {

    public static readonly float TILE_SIZE = 4.26f;

    private HashSet<int> renderedCoordinateIndices = new HashSet<int>();
    
    /// <summary>
    /// Snapshot of the previous Cull result, reused across calls so change detection needs no new
    /// set each time.
    /// </summary>
    private HashSet<int> lastRenderedCoordinateIndices = new HashSet<int>();

    /// <summary>
    /// A struct enumerator lets callers foreach over the range directly without boxing.
    /// </summary>
    public HashSet<int>.Enumerator GetEnumerator() {
        return renderedCoordinateIndices.GetEnumerator();
    }

    public int Count {
        get { return renderedCoordinateIndices.Count; }
    }

    public bool Contains(RealmCoordinate coordinate) {
        return Contains(coordinate.ToIndex());
    }

    public bool Contains(int index) {
        return renderedCoordinateIndices.Contains(index);
    }

    /// <summary>
    /// min and max are inclusive tile bounds; returns true when a tile was added or the count
    /// changed since the last call.
    /// </summary>
    public bool Cull(Camera camera, RealmCoordinate min, RealmCoordinate max, Transform groundTransform) {
        // Clone
        lastRenderedCoordinateIndices.Clear();
        foreach (int index in renderedCoordinateIndices) {
            lastRenderedCoordinateIndices.Add(index);
        }
        
        bool changed = false;

        renderedCoordinateIndices.Clear();
        int rowLength = max.y - min.y + 1;
        // With no rows the set is left empty and no change is reported.
        if (rowLength < 1) {
            return false;
        }

        float tileSize = RealmLayoutTileController.TILE_SIZE;

        // Top row
        int left = min.x;
        int right = max.x;
        float z = groundTransform.position.z;
        Vector3 position;

        int y = max.y;
        int x; // Used in 2nd loop in below
        int lastX;

        for (x = left; x <= right; x++)
        {
            // The top row's left scan samples each tile's corner at (x + 1, y) in tile units; the
            // right scan samples (lastX, y).
            position = new Vector3((x + 0.5f + .5f) * tileSize, (y + 0.5f - .5f) * tileSize, z * tileSize);
            position = groundTransform.TransformPoint(position);
            Vector3 viewPortPoint = camera.WorldToViewportPoint(position);
            if (IsPointInViewport(viewPortPoint))
            {
                break;
            }
        }
        
        // x keeps its value after the left scan so this scan stops there; if nothing is visible, x
        // ends at right + 1, lastX stays at right, and the count is -1, so the row adds nothing.
        for (lastX = right; lastX >= x; lastX--)
        {
            position = new Vector3((lastX + 0.5f - .5f) * tileSize, (y + 0.5f - .5f) * tileSize, z * tileSize);
            position = groundTransform.TransformPoint(position);
            Vector3 viewPortPoint = camera.WorldToViewportPoint(position);
            if (IsPointInViewport(viewPortPoint))
            {
                break;
            }
        }

        int count = lastX - x;
        if (count > 0) {
            for (int i = x; i <= lastX; i++) {
                int index = RealmCoordinate.IndexFromCoordinates(i, y);
                renderedCoordinateIndices.Add(index);
                // Any index missing from the snapshot marks a change; the lookup is skipped once
                // changed is set.
                if (!changed && !lastRenderedCoordinateIndices.Contains(index))
                {
                    changed = true;
                }
            }
            // The span bounds the next row: with left 0 and right 9, hits at 2 and 7 add tiles 2
            // to 7, and the next row scans only 2 to 7.
            left = x;
            right = lastX;
        }

        
        // The rest of the rows
        for (y = max.y - 1; y >= min.y; y--) {
            
            // Find leftmost and rightmost rendered tiles in this row
            for (x = left; x <= right; x++) {
                // Lower rows sample at y + 1 instead of y as in the top row.
                position = new Vector3((x + 0.5f + .5f) * tileSize, (y + 0.5f + .5f) * tileSize, z * tileSize);
                position = groundTransform.TransformPoint(position);
                Vector3 viewPortPoint = camera.WorldToViewportPoint(position);
                if (IsPointInViewport(viewPortPoint)) {
                    break;
                }
            }
            
            for (lastX = right; lastX >= x; lastX--) {
                position = new Vector3((lastX + 0.5f - .5f) * tileSize, (y + 0.5f + .5f) * tileSize, z * tileSize);
                position = groundTransform.TransformPoint(position);
                Vector3 viewPortPoint = camera.WorldToViewportPoint(position);
                if (IsPointInViewport(viewPortPoint)) {
                    break;
                }
            }

            int rowCount = lastX - x;
            if (rowCount > 0) {
                for (int i = x; i <= lastX; i++) {
                    int index = RealmCoordinate.IndexFromCoordinates(i, y);
                    renderedCoordinateIndices.Add(index);
                    if (!changed && !lastRenderedCoordinateIndices.Contains(index)) {
                        changed = true;
                    }
                }

                left = x;
                right = lastX;
            }
        }

        // We need a second loop because depending on camera angle a number of tiles might show up at the edges
        // that are not hit by the above loop but still fall into the kingdom's frustum bounds.
        HashSet<int> tileIndicesToAdd = new HashSet<int>();
        // Parents go into a separate set because adding to renderedCoordinateIndices while
        // enumerating it would throw.
        foreach (int tileIndex in renderedCoordinateIndices)
        {
            int tileX, tileY;
            RealmCoordinate.CoordinatesFromIndex(tileIndex, out tileX, out tileY);
            RealmMapTileData tile = Singleton<RealmStore>.Instance.currentWorldMap.GetTileData(tileX, tileY);
            // A tile has a parent only when neither parent coordinate is -1.
            if (tile.parentTileX != -1 && tile.parentTileY != -1)
            {
                int parentTileIndex = RealmCoordinate.IndexFromCoordinates(tile.parentTileX, tile.parentTileY);
                if (!renderedCoordinateIndices.Contains(parentTileIndex) && !tileIndicesToAdd.Contains(parentTileIndex))
                {
                    tileIndicesToAdd.Add(parentTileIndex);
                }
            }
        }

        foreach (int tileIndex in tileIndicesToAdd)
        {
            renderedCoordinateIndices.Add(tileIndex);
        }
        
        // The per-index check sees only additions; comparing counts catches tiles that dropped
        // out, e.g. 12 before and 10 now with none new.
        if (!changed && renderedCoordinateIndices.Count != lastRenderedCoordinateIndices.Count)
        {
            changed = true;
        }

        return changed;
    }

    private bool IsPointInViewport(Vector3 viewportPoint) {
        // Points behind the camera can still map into 0..1, so z must be positive as well.
        bool inFrontOfCamera = viewportPoint.z > 0;
        return inFrontOfCamera && 0f <= viewportPoint.x && viewportPoint.x <= 1f && 0f <= viewportPoint.y && viewportPoint.y <= 1f;
    }
}
