/*
 * Static helpers that turn a short name into a full asset-store name, request the asset
 * asynchronously and hand the result to a callback. Each public method follows the same path. It
 * optionally fetches a default asset synchronously. It then either passes the built name and that
 * default to AssetStore.Instance.GetAssetAsync, or, when the name is null, calls the callback at
 * once with the default.
 */
using System;
using UnityEngine;

public class AssetBundleService
{
    public static void GetStoryCharacterAssetAsync(object caller,string characterName, Action<StoryCharacterAsset> callback, bool withDefault = false)
    {
        // The default is fetched synchronously before the name is checked, so with withDefault
        // true it is loaded even when a named asset is requested.
        StoryCharacterAsset defaultAsset = withDefault ? GetDefaultStoryCharacterAsset(caller) : null;
        
        if (characterName != null)
        {
            string assetName = AssetStore.GetAssetName(AssetChannel.Story,"Character",characterName,null);
            AssetStore.Instance.GetAssetAsync<StoryCharacterAsset>(caller,assetName, callback, defaultAsset);
        }
        else
        {
            // With a null name the callback runs synchronously, before this method returns, and
            // receives the default, or null when withDefault is false.
            callback(defaultAsset);
        }
    }

    private static StoryCharacterAsset GetDefaultStoryCharacterAsset(object caller)
    {
        // Looks up the asset named by the Story channel and the "Character" and "Default"
        // segments.
        return AssetStore.Instance.GetAsset<StoryCharacterAsset>(caller,AssetChannel.Story,"Character","Default");
    }

    /// <summary>
    /// Retrieve the QuestRewardTierDialogAsset asset built from the given name
    /// </summary>
    public static void GetQuestRewardTierDialogAssetAsync(object caller,string assetName, Action<QuestRewardTierDialogAsset> callback, bool withDefault = false)
    {
        QuestRewardTierDialogAsset defaultAsset = withDefault ? GetDefaultQuestRewardTierDialogAsset(caller) : null;

        if (assetName != null)
        {
            string fullAssetName = AssetStore.GetAssetName(AssetChannel.QuestRewardTier,"Dialog",assetName,null);
            AssetStore.Instance.GetAssetAsync<QuestRewardTierDialogAsset>(caller,fullAssetName, callback, defaultAsset);
        }
        else
        {
            callback(defaultAsset);
        }
    }

    private static QuestRewardTierDialogAsset GetDefaultQuestRewardTierDialogAsset(object caller)
    {
        return null;
    }

    /// <summary>
    /// Retrieve the QuestRewardTierHUDAsset asset built from the given name
    /// </summary>
    public static void GetQuestRewardTierHUDAssetAsync(object caller, string assetName, Action<QuestRewardTierHUDAsset> callback, bool withDefault = false)
    {
        QuestRewardTierHUDAsset defaultAsset = withDefault ? GetDefaultQuestRewardHUDDialogAsset(caller) : null;

        if (assetName != null)
        {
            string fullAssetName = AssetStore.GetAssetName(AssetChannel.QuestRewardTier, "HUD", assetName, null);
            AssetStore.Instance.GetAssetAsync<QuestRewardTierHUDAsset>(caller, fullAssetName, callback, defaultAsset);
        }
        else
        {
            callback(defaultAsset);
        }
    }

    private static QuestRewardTierHUDAsset GetDefaultQuestRewardHUDDialogAsset(object caller)
    {
        return null;
    }

    /// <summary>
    /// Retrieve the QuestThemeAsset asset built from the given name
    /// </summary>
    public static void GetQuestThemeAsset(object caller, string assetName, Action<QuestThemeAsset> callback, bool withDefault = false)
    {
        QuestThemeAsset defaultAsset = withDefault ? GetDefaultQuestThemeAsset(caller) : null;

        if (assetName != null)
        {
            // Unlike the other requests, the given name is the second segment and there is no
            // fixed category, so a theme name resolves directly under the QuestTheme channel.
            string fullAssetName = AssetStore.GetAssetName(AssetChannel.QuestTheme, assetName, null, null);
            AssetStore.Instance.GetAssetAsync<QuestThemeAsset>(caller, fullAssetName, callback, defaultAsset);
        }
        else
        {
            callback(defaultAsset);
        }
    }

    /// <summary>
    /// Loads the default Quest Theme from the asset store.
    /// </summary>
    private static QuestThemeAsset GetDefaultQuestThemeAsset(object caller)
    {
        // Uses the same channel-plus-name shape as the named theme lookup, with "Default" as the
        // name.
        return AssetStore.Instance.GetAsset<QuestThemeAsset>(caller, AssetChannel.QuestTheme, "Default");
    }
}
