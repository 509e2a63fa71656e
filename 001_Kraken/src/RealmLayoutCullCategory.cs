/*
 * Cull regions: eight compass directions numbered 0–7, going counterclockwise from North, then
 * Interior at 8.
 */
using UnityEngine;

public enum RealmLayoutCullCategory
{
    North = 0,
    NorthWest = 1,
    West = 2,
    SouthWest = 3,
    South = 4,
    SouthEast = 5,
    East = 6,
    NorthEast = 7,
    Interior = 8
}
