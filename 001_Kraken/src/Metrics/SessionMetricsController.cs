/*
 * Sends a counting metric of 1 when a session begins, at Start and on each resume, and when one
 * ends, on each pause and on quit. Both go straight out through SendMetric rather than the batched
 * list. Each is sent only if device config enables its raw key.
 */
using JALMELIO;
using JALMELIO.Utility;
using UnityEngine;

namespace Metrics
{
	public class SessionMetricsController : MonoBehaviour
	{
		private static readonly string METRIC_KEY_SESSION_START = "session_start";
		private static readonly string METRIC_KEY_SESSION_END = "session_end";

		private ClientMetric sessionStartMetric;
		private ClientMetric sessionEndMetric;

		private void Start()
		{
			KrakenClientMetrics clientMetrics = KrakenApplication.Instance.clientMetrics;
			bool metricIncludesBuildNumber = true;
			bool metricIncludesDeviceModel = true;
			
			// The raw keys gate sending in config, while the formatted names with build and device
			// prefixes are what gets uploaded.
			string metricNameSessionStart = clientMetrics.FormatMetricName(METRIC_KEY_SESSION_START, metricIncludesBuildNumber, metricIncludesDeviceModel);
			string metricNameSessionEnd = clientMetrics.FormatMetricName(METRIC_KEY_SESSION_END, metricIncludesBuildNumber, metricIncludesDeviceModel);
			
			sessionStartMetric = new ClientMetric(metricNameSessionStart, 1, ClientMetric.MetricType.COUNTING);
			sessionEndMetric = new ClientMetric(metricNameSessionEnd, 1, ClientMetric.MetricType.COUNTING);

			KrakenApplication.Instance.OnApplicationResumed += SessionBegin;
			KrakenApplication.Instance.OnApplicationPaused += SessionEnd;

			// Start itself counts as the first session begin, and later ones come from resume
			// events.
			SessionBegin();
		}
		
		private void OnApplicationQuit()
		{
			SessionEnd();
		}

		private void SessionBegin()
		{
			if (ConfigStore.Instance.DeviceConfig.IsMetricEnabled(METRIC_KEY_SESSION_START))
			{
				KrakenApplication.Instance.clientMetrics.SendMetric(sessionStartMetric);
			}
		}
		
		private void SessionEnd()
		{
			if (ConfigStore.Instance.DeviceConfig.IsMetricEnabled(METRIC_KEY_SESSION_END))
			{
				KrakenApplication.Instance.clientMetrics.SendMetric(sessionEndMetric);
			}
		}
	}
}
