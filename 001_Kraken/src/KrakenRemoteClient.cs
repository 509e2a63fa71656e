/*
 * Remote client that, when the user is logged in and response-time metrics are enabled, wraps the
 * success callback to time each call and send the duration as a metric before passing the data on.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Handles custom logic specific to the game.
/// </summary>
public class KrakenRemoteClient : BestHttpRemoteClient
{
    private static readonly string METRIC_KEY_RESPONSE_TIME = "response_time_ms";

    /// <summary>
    /// A single metric object is reused for every call; its values are overwritten just before each
    /// send.
    /// </summary>
    private readonly ClientMetric metric = new ClientMetric();

    public KrakenRemoteClient(RemoteClientConfiguration hostConfig,
        bool secure = true, bool async = true, int timeout = 5,
        bool allowUseExistingConnection = false)
        : base(hostConfig, secure, async, timeout, allowUseExistingConnection)
    {
    }

    public override void PerformRemoteCall(string path, Dictionary<string, object> data,
        RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure,
        bool retry = false, bool useExistingConnection = false, int overwriteTimeout = 0, bool needsUserId = false, bool showLoader = true)
    {
        RemoteSuccessCallback<JObject> newSuccess = success;

        if (Singleton<BaseAuthStore>.Instance.isLoggedIn &&
            // do not track metric for send metrics path
            path != MetricsManager.PATH_SEND_CLIENT_METRICS &&
            Singleton<ConfigStore>.Instance.DeviceConfig.IsMetricEnabled(METRIC_KEY_RESPONSE_TIME))
        {
            // Timing uses wall-clock time from this call to the success callback; failures keep
            // the original callback and are not timed.
            var startTime = DateTime.Now;
            newSuccess = delegate(JObject innerData)
            {
                // Casting truncates fractional milliseconds, so 12.9 ms is sent as 12.
                var ms = (int)(DateTime.Now - startTime).TotalMilliseconds;

                string metricName = METRIC_KEY_RESPONSE_TIME + "." + path.Replace('/', '-');
                // For path "quest/list/" the name becomes "response_time_ms.quest-list-" and this
                // trims it to "response_time_ms.quest-list"; only one trailing dash is removed.
                if (metricName.EndsWith("-")) {
                    metricName = metricName.Substring(0, metricName.Length - 1);
                }

                metricName = KrakenApplication.Instance.clientMetrics.FormatMetricName(metricName, false, false);

                // Send it as a metric
                metric.SetValues(metricName, ms, ClientMetric.MetricType.TIMING);
                KrakenApplication.Instance.clientMetrics.SendMetric(metric);

                // Pass to the original handler
                if (success != null) success(innerData);
            };
        }

        base.PerformRemoteCall(path, data, newSuccess, failure, retry, useExistingConnection, overwriteTimeout, needsUserId, showLoader);
    }
}
