/*
 * Batches client-side counters, timings, gauges and sets into one request, and separately reports
 * asset bundle download progress with device and network context. ClientMetric is a mutable record
 * that can be reused through SetValues and CopyTo. SendClientMetrics turns each valid metric into
 * a JSON object with a short type code and sends the whole array as one string parameter.
 * SendClientMetric is a one-element shortcut into the same path.
 */
using JALMELIO;
using JALMELIO.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

public class ClientMetric
{
    /// <summary>
    /// INVALID is the default and the only value with no code in metricTypeToName, so metrics left
    /// in it are dropped when sent.
    /// </summary>
    public enum MetricType
    {
        INVALID = 0,
        COUNTING,
        TIMING,
        GAUGE,
        SET,
    }

    public string name;
    public int value;
    public MetricType type;

    /// <summary>
    /// A default instance starts as INVALID with an empty name, so SendClientMetrics skips it until
    /// SetValues fills it in.
    /// </summary>
    public ClientMetric()
    {
        this.name = string.Empty;
        this.value = 0;
        this.type = MetricType.INVALID;
    }
    public ClientMetric(string name, int value, MetricType type)
    {
        this.name = name;
        this.value = value;
        this.type = type;
    }

    /// <summary>
    /// Writes into an existing instance instead of allocating a new one, so ClientMetric objects
    /// can be reused.
    /// </summary>
    public void CopyTo(ClientMetric other)
    {
        other.name = this.name;
        other.value = this.value;
        other.type = this.type;
    }

    public void SetValues(string name, int value, MetricType type)
    {
        this.name = name;
        this.value = value;
        this.type = type;
    }
}

public class MetricsManager : BaseManager
{
    private static Dictionary<ClientMetric.MetricType, string> metricTypeToName = new Dictionary<ClientMetric.MetricType, string>() 
    {
        { ClientMetric.MetricType.COUNTING, "c" },
        { ClientMetric.MetricType.TIMING, "ms" },
        { ClientMetric.MetricType.GAUGE, "g" },
        { ClientMetric.MetricType.SET, "s" },
    };

    public static readonly string PATH_SEND_CLIENT_METRICS = "game/metrics/send_client_metrics/";

    public static void SendClientMetric(ClientMetric metric, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        MetricsManager.SendClientMetrics(new ClientMetric[] { metric }, success, failure, retry);
    }

    public static void SendClientMetrics(IEnumerable<ClientMetric> clientMetrics, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        JArray metricsJsonArray = new JArray();
        foreach (var metric in clientMetrics)
        {
            // This skip must come before the lookup below, which would throw KeyNotFoundException
            // for INVALID. If the input is empty or every metric is skipped, "[]" is still sent.
            if (metric.type == ClientMetric.MetricType.INVALID)
            {
                continue;
            }

            JObject metricJsonObject = new JObject();
            metricJsonObject["metric_name"] = metric.name;
            metricJsonObject["value"] = metric.value;
            // For example, new ClientMetric("load", 350, TIMING) becomes
            // {"metric_name":"load","value":350,"metric_type":"ms"}.
            metricJsonObject["metric_type"] = metricTypeToName[metric.type];
            metricsJsonArray.Add(metricJsonObject);
        }

        var remoteCallParams = new Dictionary<string, object>
        {
            { "client_metrics_list", metricsJsonArray.ToString() },
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            MetricsManager.PATH_SEND_CLIENT_METRICS,
            remoteCallParams,
            success,
            failure,
            retry);
    }

    public static void TrackDownloadProgress(DateTime startDate, string assetBundleVersion, int status, int version,
        float? downloadSpeed = null, int? diskSpaceFree = null, int? diskSpaceTotal = null, List<BundleDownloadProgress> bundleUpdates = null,
        DateTime? completionDate = null, RemoteSuccessCallback<JObject> success = null,
        RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var remoteCallParams = new Dictionary<string, object>();
        remoteCallParams["channel_id"] = SingletonBehaviour<BaseApplication>.Instance.ChannelId;
        remoteCallParams["client_version"] = SingletonBehaviour<BaseApplication>.Instance.ClientVersion;
        remoteCallParams["asset_bundle_version"] = assetBundleVersion;
        // A null locale is replaced with "unknown", so the key is always present.
        string locale = Utility.GetLocale();
        if (locale != null)
        {
            remoteCallParams["locale"] = Utility.GetLocale();
        }
        else
        {
            remoteCallParams["locale"] = "unknown";
        }
        // Reachability is encoded as 2 for carrier data, 1 for a local network, and 0 for anything
        // else, including no connection.
        switch (UnityEngine.Application.internetReachability)
        {
            case UnityEngine.NetworkReachability.ReachableViaCarrierDataNetwork:
                remoteCallParams["network_type"] = 2;
                break;
            case UnityEngine.NetworkReachability.ReachableViaLocalAreaNetwork:
                remoteCallParams["network_type"] = 1;
                break;
            default:
                remoteCallParams["network_type"] = 0;
                break;
        }
        remoteCallParams["start_date"] = BaseUtility.DateTimeToTimestamp(startDate);
        remoteCallParams["status"] = status;
        remoteCallParams["version"] = version;

        if (downloadSpeed != null)
        {
            // The cast truncates toward zero, so 1523.9 is sent as 1523.
            remoteCallParams["download_speed"] = (int)downloadSpeed.Value;
        }

        if (bundleUpdates != null)
        {
            // The list goes as one JSON string; a null list leaves the key out.
            remoteCallParams["bundle_updates"] = JsonConvert.SerializeObject(bundleUpdates);
        }


        // Optional values are sent only when supplied, so the server sees missing keys rather than
        // nulls.
        if (completionDate != null)
        {
            remoteCallParams["completion_date"] = BaseUtility.DateTimeToTimestamp(completionDate.Value);
        }

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/metrics/login/track_download_progress/",
            remoteCallParams,
            success,
            failure,
            retry);
    }
}
