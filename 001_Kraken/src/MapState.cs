/*
 * Land updates keyed by int id, plus an optional cost and time cost for the next land.
 */
using System.Collections.Generic;

public class MapState {
    public Dictionary<int, LandUpdate> landUpdates;
    public float? nextLandCost;
    public int? nextLandTimeCost;
}
