/*
 * Project-wide settings asset exposed through a lazily resolved static Instance that is registered
 * with SingletonUtility. The getter searches loaded objects for a KrakenConfig only while the
 * cached reference is null. The setter swaps the registered instance, and ClearSingletonInstance
 * drops the cache so the next read searches again.
 */
using System;
using UnityEngine;

/// <summary>
/// Scriptable object which contains project-wide
/// configuration.
/// </summary>
[Serializable]
public class KrakenConfig : ScriptableObject, IClearableSingleton
{
    /// <summary>
    /// Stored with backslash separators and, being a static that is not readonly, can be reassigned
    /// at runtime.
    /// </summary>
    public static string CONFIG_ASSET_PATH = "Assets\\Config\\KrakenConfig.asset";

    private static KrakenConfig instance;

    [Header("Editor")]
    public bool dragonImporterEnabled;
    public bool troopImporterEnabled;

    [Header("Server")]
    public RemoteClientConfiguration serverConfiguration;

    [Header("Tech Tree")]
    public int techTreeDataModelVersion;

    [Tooltip("Use locally built asset bundles when running the game in editor (in AssetBundles/ within project)")]
    public bool assetStoreEditorDownloadBundle;

    [Tooltip("Download asset bundles from remote server like the client would (implies Editor Download Bundle)")]
    public bool assetStoreEditorDownloadRemoteBundle;

    [Space]
    public bool assetStoreSuspendBundle;
    public bool assetStoreTrimBundleCaller;
    public bool assetStoreDontUnloadBundle;

    [Space]
    [Tooltip("Enable more detailed debug logging from the asset store")]
    public bool assetStoreLogging;

    [Space]
    [Tooltip("Only use preloaded asset bundles, and do not download anything - requires an asset bundle build prior to client build to make it work properly.")]
    public bool assetStoreIgnoreRemoteBundles;

    [Tooltip("Asset bundle version to use instead of 'latest'")]
    public string assetBundleVersionOverride;

    [Header("Asset Store Debugging Configuration")]
    [Tooltip("Use raw assets when running the game in editor (overrides any other editor download setting below)")]
    public bool assetStoreEditorBundleRaw = true;

    [Header("Game")]
    public float maxCreationSyncPeriod = 30f; // Maximum number of seconds unsynced creations have been sitting on client before we log error
    public int constructionSlots = 1;
    public int explorationSlots = 1;
    public int maxLockedRewardContainer = 3; // Maximum number of open locked reward containers a player is allowed to have

    private KrakenConfig()
    {

    }

    public static KrakenConfig Instance
    {
        get
        {
            // If no KrakenConfig is loaded, the field stays null and every later read repeats the
            // search and the registration call.
            if (instance == null)
            {
                instance = FindObjectOfType(typeof(KrakenConfig)) as KrakenConfig;
                SingletonUtility.RegisterSingleton(instance);
            }

            return instance;
        }
        set
        {
            if (instance != null)
            {
                // Unregistering first keeps registration paired: each instance stored in the field
                // is registered once and unregistered when it is replaced.
                SingletonUtility.UnregisterSingleton(instance);
            }

            instance = value;
            SingletonUtility.RegisterSingleton(instance);
        }
    }

    public void ClearSingletonInstance()
    {
        // Only clears the cached reference; it does not unregister, and the next Instance read
        // looks the object up again.
        instance = null;
    }
}
