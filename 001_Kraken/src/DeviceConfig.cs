using JALMELIO.Extension;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Device-dependent configurations.
/// </summary>
public class DeviceConfig
{
    public class AssetDisplayConfig
    {
        public bool showUnique;
        public string commonDisplayedAsset;

        public AssetDisplayConfig()
        {
            // By default unique assets are shown with no shared fallback asset.
            this.showUnique = true;
            this.commonDisplayedAsset = string.Empty;
        }
    }

    public AssetDisplayConfig realmCharacterDisplay;
    public AssetDisplayConfig realmDragonDisplay;
    public AssetDisplayConfig realmTroopDisplay;
    /// <summary>
    /// The initializers are the defaults when the config leaves a field out.
    /// </summary>
    public bool isLowMemoryDevice = true;
    public bool unloadScenes = true;
    public bool enableQuestPolling = true;
    public bool enableColorGrading;
    public int clientMetricsFlushInterval = 60;

    public bool IsLowMemoryDevice
    {
        get
        {
            return this.isLowMemoryDevice;
        }
    }

    public bool ShouldUnloadScenes
    {
        get
        {
            return this.unloadScenes;
        }
    }

    public bool ShouldPollQuests
    {
        get
        {
            return this.enableQuestPolling;
        }
    }

    public int ClientMetricsFlushInterval
    {
        get
        {
            return this.clientMetricsFlushInterval;
        }
    }

    /// <summary>
    /// Blacklist of metrics errors keys that fail to be enqueued. The blacklist is a list of
    /// case sensitive strings that are checked against.
    /// </summary>
    public List<string> metricsErrorKeyBlacklist;

    /// <summary>
    /// Client metrics that are disabled, keyed by top level metric name.
    /// Default to have all metrics enabled if the setting is not supplied.
    /// </summary>
    public Dictionary<string, bool> disabledClientMetrics;

    public bool IsMetricEnabled(string metricName)
    {
        string topLevelMetricName = metricName;
        // Only the part before the first '.' is checked; for example, "net.latency" checks "net".
        // A leading dot keeps the whole name.
        int del = metricName.IndexOf('.');
        if (del > 0)
        {
            topLevelMetricName = metricName.Substring(0, del);
        }

        bool disabled = false;
        if (this.disabledClientMetrics != null)
        {
            // Metrics missing from the map count as enabled.
            disabled = this.disabledClientMetrics.GetValueOrDefault(topLevelMetricName, false);
        }
        return !disabled;
    }

    /// <summary>
    /// Preferred asset variants to use on the device.
    /// </summary>
    public List<string> assetBundleVariantPreferredList;

    /// <summary>
    /// Undesirable asset variants that should be avoided on the device.
    /// </summary>
    public List<string> assetBundleVariantUndesirableList;

    /// <summary>
    /// Lazy loaded metrics error key blacklist.
    /// </summary>
    private HashSet<string> metricsErrorKeyBlacklistSet;

    public List<string> AssetBundleVariantPreferredList
    {
        get
        {
            return this.assetBundleVariantPreferredList;
        }
    }

    public List<string> AssetBundleVariantUndesirableList
    {
        get
        {
            return this.assetBundleVariantUndesirableList;
        }
    }

    /// <summary>
    /// Returns if the input metric error key is valid.
    /// </summary>
    public bool IsMetricsErrorKeyValid(string key)
    {
        // The set is built once on first use, so later changes to metricsErrorKeyBlacklist are not
        // seen.
        if (this.metricsErrorKeyBlacklistSet == null)
        {
            if (this.metricsErrorKeyBlacklist != null)
            {
                this.metricsErrorKeyBlacklistSet = new HashSet<string>(this.metricsErrorKeyBlacklist);
            }
            else
            {
                this.metricsErrorKeyBlacklistSet = new HashSet<string>();
            }
        }

        // Matching is exact and case-sensitive.
        return !this.metricsErrorKeyBlacklistSet.Contains(key);
    }
}
