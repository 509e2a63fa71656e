using System;
using System.Collections.Generic;

/// <summary>
/// A general implementation of PVE encounters.
/// </summary>
[Serializable]
public abstract class AbstractPve
{
    /// <summary>
    /// Serializable base for PvE encounters; the displayed* fields are only used on the client.
    /// </summary>
    public int id;
    public string name;
    public int energyCost;
    public long attack;
    public int experience;
    public bool isElite;

    // Client only fields. These could be overridden for displaying variants.
    public string displayedAsset;
    public string displayedPreviewBannerAsset;
    public string displayedResultBannerAsset;
    public int displayedTroopId;

    public List<RewardDescription> rewardDescriptions;
}
