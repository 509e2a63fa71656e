/*
 * Supplies the asset-bundle settings that the shared base configuration reads. Values are resolved
 * in priority order: a local override on KrakenConfig first, then the runtime ConfigStore
 * singleton once it and its sub-configs exist, then base-class or built-in defaults. The server
 * address is built from the chosen bundle version, so changing the version lookup also changes
 * where bundles are fetched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 0067

public class AssetConfig : BaseAssetConfig
{
    public static readonly AssetConfig instance = new AssetConfig();

    public AssetConfig()
    {
    }
    
    protected override BaseAssetBuildConfig GetAssetBuildConfig()
    {
        return AssetBuildConfig.instance;
    }

    public string ASSET_BUNDLE_VERSION
    {
        get
        {
            // Order is a non-empty override, then AssetBundleConfig.version when the store, the
            // config and the version are all present, then a fixed built-in string, then "latest".
            // The null checks let this run before ConfigStore has loaded.
            return
                !string.IsNullOrEmpty(KrakenConfig.Instance.assetBundleVersionOverride)
                    ? KrakenConfig.Instance.assetBundleVersionOverride
                    : (
                          Singleton<ConfigStore>.Instance != null
                              && Singleton<ConfigStore>.Instance.AssetBundleConfig != null
                              && !string.IsNullOrEmpty(Singleton<ConfigStore>.Instance.AssetBundleConfig.version)
                              ? Singleton<ConfigStore>.Instance.AssetBundleConfig.version
                              : !string.IsNullOrEmpty("bdb9621c11c72af3b840eabebd8485a55dda02e6")
                                      ? "bdb9621c11c72af3b840eabebd8485a55dda02e6"
                                      : "latest"
                      );
        }
    }

    public override string ASSET_SERVER_URL
    {
        get
        {
            return string.Format(KrakenConfig.Instance.serverConfiguration.assetServerFormat, string.Format(KrakenConfig.Instance.serverConfiguration.AssetServerUrl, System.Environment.UserName), ASSET_BUNDLE_VERSION);
        }
    }

    public override RemoteClientConfiguration ASSET_SERVER_CONFIG
    {
        get
        {
            return KrakenConfig.Instance.serverConfiguration;
        }
    }

    public override string DOWNLOADED_BUNDLE_RELATIVE_BASE_PATH
    {
        get
        {
            return "AssetBundlesDownloaded";
        }
    }

    /// <summary>
    /// These are fixed tuning numbers whose units are set by the base class that reads them.
    /// </summary>
    public override float PRE_GAME_DOWNLOAD_CAPACITY
    {
        get
        {
            return 50f;
        }
    }

    public override float BUNDLE_STALE_TIME_LIMIT
    {
        get
        {
            return 5f;
        }
    }
    public override float CALLER_TRIM_TIME_INTERVAL
    {
        get
        {
            return 1f;
        }
    }

    public override float MEMORY_PRESSURE_LIMIT
    {
        get { return 350f; }
    }
    
    // Configurable asset bundle variant name preferred list.
    public override List<string> OVERRIDE_PREFERRED_BUNDLE_VARIANTS
    {
        get
        {
            // The device list is returned as-is once DeviceConfig exists. The base value is used
            // only when the store or DeviceConfig is missing.
            return Singleton<ConfigStore>.Instance != null && Singleton<ConfigStore>.Instance.DeviceConfig != null
                ? Singleton<ConfigStore>.Instance.DeviceConfig.AssetBundleVariantPreferredList
                : base.OVERRIDE_PREFERRED_BUNDLE_VARIANTS;

        }
    }

   //Configurable asset bundle variant undesirable list.
   public override List<string> OVERRIDE_UNDESIRABLE_BUNDLE_VARIANTS
   {
        get
        {
            return Singleton<ConfigStore>.Instance != null && Singleton<ConfigStore>.Instance.DeviceConfig != null
                ? Singleton<ConfigStore>.Instance.DeviceConfig.AssetBundleVariantUndesirableList
                : base.OVERRIDE_UNDESIRABLE_BUNDLE_VARIANTS;
        }
   }

    public override bool SKIP_CDN
    {
        get
        {
            // This uses the same fallback as the variant lists, keyed on AssetBundleConfig
            // instead.
            return (Singleton<ConfigStore>.Instance != null && Singleton<ConfigStore>.Instance.AssetBundleConfig != null) ? Singleton<ConfigStore>.Instance.AssetBundleConfig.skipCdn : base.SKIP_CDN;
        }
    }
}
