using UnityEngine;

/// <summary>
/// An AssetStore asset that defines all visual representation around a single reward tier for tournament/leaderboard quests.
/// </summary>
public class QuestRewardTierHUDAsset : ScriptableObject
{
    /// <summary>
    /// Single sprite for the HUD form of a reward tier, loaded separately from the dialog art.
    /// </summary>
    public Sprite hudIcon;
}
