/*
 * Holds the colours and TextMeshPro gradients the interface uses for text, titles, stats, tabs,
 * troops, chat and rarity, as fields of one ScriptableObject asset that start with plain defaults.
 * Callers read most fields directly. GetRarityColor is the only lookup: it turns a 1-based rarity
 * into an index into one of two parallel arrays, and falls back to textNormal when that array has
 * no entry for the rarity.
 */
using System;
using TMPro;
using UnityEngine;

/// <summary>
/// The interface's named text and marker colours, kept in one asset so every screen uses the same
/// ones; reached through AssetContainerController.colorAsset.
/// </summary>
public class ColorAssetContainer : ScriptableObject
{
    /// <summary>
    /// Serializable, so the inspector shows the three chat colours as one nested group under the
    /// chat field and saves them with the asset.
    /// </summary>
    [Serializable]
    public class ChatColors
    {
        public Color chatTopicTitle = Color.white;
        public Color chatCostAvailable = Color.white;
        public Color chatCostUnavailable = Color.red;
    }

    [Header("Text")]
    public Color textNormal = Color.white;
    public Color textMinor = Color.gray;
    public Color textMeta = Color.gray;
    public Color textWarning = Color.red;
    public Color textBenefit = Color.green;
    public Color textClan = Color.cyan;
    public Color textPublicClan = Color.green;
    public Color textOther = Color.white;
    public Color textCurrentRank = Color.yellow;
    public Color resourceNotMet = Color.red;
    public Color usernameOther = Color.white;
    public Color leaderboardUsername = Color.white;

    [Header("Titles")]
    public Color titleNormal = Color.white;
    public Color titleClan = Color.cyan;
    public Color titleOther = Color.red;

    [Header("Outlined text")]
    public Color outlinedTextDefensive = Color.cyan;
    public Color outlinedTextOffensive = Color.red;

    [Header("Stats")]
    public Color statNameText = Color.white;
    public Color statValueAbsoluteText = Color.white;
    public Color statValueBonusText = Color.green;

    [Header("Tabs")]
    public Color activeTabText = Color.white;
    public Color inactiveTabText = Color.gray;

    [Header("Realm troops")]
    public Color troopClan = Color.cyan;
    public Color troopEnemy = Color.red;
    public Color troopOther = Color.white;

    [Header("Gradients")]
    public TMP_ColorGradient goldGradient;
    public TMP_ColorGradient blueGradient;
    public TMP_ColorGradient redGradient;
    [Tooltip("Amounts the player already owns.")]
    public TMP_ColorGradient rewardOwned;

    /// <summary>
    /// The inline initialiser means a new asset already has chat colours before anyone edits it.
    /// </summary>
    public ChatColors chat = new ChatColors();

    [Header("Rarity")]
    [Tooltip("Rarity 1 first.")]
    public Color[] rarityColors = new Color[0];
    [Tooltip("Lighter rarity colours for text on dark backgrounds, rarity 1 first.")]
    public Color[] rarityColorsLight = new Color[0];

    /// <summary>
    /// The colour of a rarity (1-based); an unknown rarity gives the normal text colour.
    /// </summary>
    public Color GetRarityColor(int rarity, bool light = false)
    {
        // Each array is checked separately. If rarityColorsLight is shorter than rarityColors, a
        // rarity can have a normal colour but still fall back to textNormal when light is asked
        // for.
        Color[] colors = light ? rarityColorsLight : rarityColors;
        // For example, with three colours rarity 3 returns colors[2], while rarity 0 or 4 fails
        // the range check. The null test covers an array that has been set to null after the
        // initialiser ran.
        if (colors == null || rarity < 1 || rarity > colors.Length)
        {
            return textNormal;
        }
        return colors[rarity - 1];
    }
}
