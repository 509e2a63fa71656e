/*
 * Holds marches, sites, activities and segments by key, along with separate last-named maps of
 * marches, sites and activities.
 */
using System.Collections.Generic;
using JALMELIO.Extension;
using Kraken;

public class WorldStatePacket
{
	public Dictionary<string, March> marches;
    public Dictionary<string, Site> sites;
    public Dictionary<string, Activity> activities;
    public Dictionary<int, object> segments;
    public Dictionary<string, March> lastMarches;
    public Dictionary<string, Site> lastSites;
    public Dictionary<string, Activity> lastActivities;
}
