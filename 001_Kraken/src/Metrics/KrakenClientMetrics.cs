/*
 * Builds sanitized metric names and batches metrics for upload. AddMetric copies each metric into
 * a pooled instance held in a pending list. FlushMetrics sends that list and returns its instances
 * to the pool; it runs on the configured interval once StartFlushRoutine is called, and on each
 * application pause. SendMetric skips the list and sends at once when uploads are allowed. Uploads
 * are skipped in debug builds, but flushing still clears and recycles the pending list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using JALMELIO;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Metrics
{
	public class KrakenClientMetrics
	{
		public KrakenClientMetrics()
		{
			metricNameBuilder = new StringBuilder(128);
			buildNumberString = SafeMetricNameString(BuildNumber.Build);
			deviceModelString = SafeMetricNameString(SystemInfo.deviceModel);
			metricsToUpload = new List<ClientMetric>();
			reusableInstances = new Queue<ClientMetric>();

			KrakenApplication.Instance.OnApplicationPaused += FlushMetrics;
		}
		
		public void StartFlushRoutine()
		{
			SingletonBehaviour<CoroutineRunner>.Instance.StartCoroutine(FlushRoutine());
		}

		private IEnumerator FlushRoutine()
		{
			while (true)
			{
				// The interval is read from config on every pass, so a changed value applies from
				// the next wait.
				yield return new WaitForSeconds((float)ConfigStore.Instance.DeviceConfig.ClientMetricsFlushInterval);
				FlushMetrics();
			}
		}

		public string SafeMetricNameString(string unsafeString)
		{
			string safe = unsafeString;
			// Spaces and commas become underscores, then everything outside letters, digits and
			// underscores is removed, so "Pixel 7, Pro" becomes "Pixel_7__Pro".
			safe = Regex.Replace(safe, "[ ,]", "_");
			safe = Regex.Replace(safe, "[^a-zA-Z0-9_]*", string.Empty);
			return safe;
		}
		
		public string FormatMetricName(
			string name,
			bool includeBuildNumber = false,
			bool includeDeviceModel = false)
		{
			// The builder is shared, so each call overwrites its content. Build "123", device
			// "Pixel_7" and name "session_start" give "build_123.Pixel_7.session_start".
			metricNameBuilder.Clear();
			if (includeBuildNumber)
			{
				if (metricNameBuilder.Length > 0)
				{
					metricNameBuilder.Append(".");
				}
				metricNameBuilder.Append("build_");
				metricNameBuilder.Append(buildNumberString);
			}
			if (includeDeviceModel)
			{
				if (metricNameBuilder.Length > 0)
				{
					metricNameBuilder.Append(".");
				}
				metricNameBuilder.Append(deviceModelString);
			}

			if (metricNameBuilder.Length > 0)
			{
				metricNameBuilder.Append(".");
			}
			metricNameBuilder.Append(name);

			return metricNameBuilder.ToString();
		}

		/// <summary>
		/// Adds a metric to be uploaded when the next metrics upload occurs. The metric settings will be copied
		/// to an internal reusable structure, so you should not rely on the variable remaining within scope
		/// after AddMetric returns.
		/// </summary>
		/// <param name="metric">Metric.</param>
		public void AddMetric(ClientMetric metric)
		{
			// Ensures one pooled instance is available; the pool grows only when it is empty.
			while (reusableInstances.Count <= 0)
			{
				reusableInstances.Enqueue(new ClientMetric());
			}

			ClientMetric copy = reusableInstances.Dequeue();
			metric.CopyTo(copy);
			metricsToUpload.Add(copy);
		}

		public void AddMetrics(ICollection<ClientMetric> metrics)
		{
			foreach (var metric in metrics)
			{
				AddMetric(metric);
			}
		}
		
		private void FlushMetrics()
		{
			SendMetrics(metricsToUpload);

			// Instances go back to the pool after sending, whether or not upload was allowed.
			foreach (var instance in metricsToUpload)
			{
				reusableInstances.Enqueue(instance);
			}
			metricsToUpload.Clear();
		}

		public void SendMetric(ClientMetric metric)
		{
			if (IsUploadAllowed())
			{
				MetricsManager.SendClientMetric(metric, OnUploadMetricsSuccess, OnUploadMetricsFailure);
			}
		}

		public void SendMetrics(ICollection<ClientMetric> metrics)
		{
			if (IsUploadAllowed())
			{
				MetricsManager.SendClientMetrics(metrics, OnUploadMetricsSuccess, OnUploadMetricsFailure);
			}
		}

		private bool IsUploadAllowed()
		{
			return !Debug.isDebugBuild;
		}

		private void OnUploadMetricsSuccess(JObject data)
		{
			// Nothing to do
		}

		private void OnUploadMetricsFailure(JObject data, string errorMessage)
		{
			Logging.LogError("Error while uploading client metrics: {0}", errorMessage);
		}

		private StringBuilder metricNameBuilder;
		private string buildNumberString;
		private string deviceModelString;

		private List<ClientMetric> metricsToUpload;
		private Queue<ClientMetric> reusableInstances;
	}
}
