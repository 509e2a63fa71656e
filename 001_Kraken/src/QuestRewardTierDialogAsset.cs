using UnityEngine;

/// <summary>
/// An AssetStore asset that defines all visual representation around a single reward tier for tournament/leaderboard quests.
/// </summary>
public class QuestRewardTierDialogAsset : ScriptableObject
{
    // Common Assets
    [Header("Common Assets (needed for either tier type)")]
    public Sprite rewardPanelDisplayIcon;
    public Sprite calloutIcon;

    // Leaderboard-specific Assets
    [Header("Leaderboard Reward Tier Assets")]
    public Color backgroundGradientTop;
    public Color backgroundGradientBottom;
    public Sprite backgroundBevelOverlay;
    public Sprite background;
    public Sprite leaderboardUserIcon;
    /// <summary>
    /// When false, the tier's rank range text is not shown.
    /// </summary>
    public bool displayRankRangeText;
}
