/*
 * Tracks peak memory use in megabytes across fixed windows of time since app start: 0–60, 60–300,
 * 300–600 and 600–1800 seconds. Each LateUpdate raises the current window's metric to the new
 * reading. When time leaves a window, its metric is queued if it recorded anything, and after 1800
 * seconds nothing more is tracked. Readings happen only where the platform implementation reports
 * memory.
 */
using System;
using System.Collections.Generic;
using Metrics.Memory;
using JALMELIO;
using JALMELIO.Utility;
using UnityEngine;

namespace Metrics
{
	public class MemoryMetricsController : MonoBehaviour
	{
		public class BucketedTimeMetric
		{
			public BucketedTimeMetric(TimeSpan bucketMin, TimeSpan bucketMax, string metricName)
			{
				this.bucketMin = bucketMin;
				this.bucketMax = bucketMax;
				this.metric = new ClientMetric(metricName, 0, ClientMetric.MetricType.TIMING);
			}

			public ClientMetric Metric
			{
				get
				{
					return metric;
				}
			}

			/// <summary>
			/// The range is half-open, so 60 seconds falls in the 60–300 bucket, not 0–60.
			/// </summary>
			public bool Contains(TimeSpan span)
			{
				return bucketMin <= span && bucketMax > span;
			}

			private TimeSpan bucketMin;
			private TimeSpan bucketMax;
			private ClientMetric metric;
		}

		private void Start()
		{
			KrakenClientMetrics clientMetrics = KrakenApplication.Instance.clientMetrics;
			bool metricIncludesBuildNumber = true;
			bool metricIncludesDeviceModel = true;

			string platformName = MemoryInfo.PlatformName;
			string memoryProfile = GetMemoryProfileString();

			// Query setup:
			int[] bucketLimits =
			{
				60,
				300,
				600,
				1800
			};

			highWatermarkMetrics = new List<BucketedTimeMetric>(bucketCount);
			bucketCount = bucketLimits.Length;
			currentBucketIndex = 0;

			int minimum = 0;
			int maximum = 0;
			for (int i = 0; i < bucketCount; ++i)
			{
				// Each bucket starts where the previous one ended, so the windows are contiguous
				// from 0.
				minimum = maximum;
				maximum = bucketLimits[i];
					
				string metricName = string.Format(
					"memory_high_watermark.{0}.{1}.bucket_{2}_to_{3}",
					platformName,
					memoryProfile,
					minimum,
					maximum);
				// Produces names such as
				// build_123.Pixel_7.memory_high_watermark.android.low_memory.bucket_0_to_60.
				metricName = clientMetrics.FormatMetricName(metricName, metricIncludesBuildNumber, metricIncludesDeviceModel);
				TimeSpan spanMin = TimeSpan.FromSeconds(minimum);
				TimeSpan spanMax = TimeSpan.FromSeconds(maximum);

				BucketedTimeMetric metric = new BucketedTimeMetric(spanMin, spanMax, metricName);
				highWatermarkMetrics.Add(metric);
			}
		}

		private string GetMemoryProfileString()
		{
			if (ConfigStore.Instance.DeviceConfig.IsLowMemoryDevice)
			{
				return "low_memory";
			}

			return "high_memory";
		}

		private void LateUpdate()
		{
			BucketedTimeMetric currentBucket = GetCurrentHighWatermarkBucket();
			ulong systemBytesConsumed;
			if (currentBucket != null && MemoryInfo.GetSystemMemoryConsumption(out systemBytesConsumed))
			{
				// Some hand conversions to avoid some redundant conversions and checks:
				ulong currentMB = (systemBytesConsumed / 1024 / 1024);
				if (currentMB > Int32.MaxValue)
				{
					Logging.LogError("{0} metric overflowed", currentBucket.Metric.name);
					currentMB = Int32.MaxValue;
				}
				currentBucket.Metric.value = Math.Max(currentBucket.Metric.value, (int)currentMB);
			}
		}

		private BucketedTimeMetric GetCurrentHighWatermarkBucket()
		{
			BucketedTimeMetric bucket = null;

			// Advances at most one bucket per call. If a stall jumps from 50 to 320 seconds,
			// bucket 0–60 is queued and null is returned. The next call finds that 60–300 does not
			// contain 320, passes it unqueued because it stayed at 0, and returns 300–600.
			TimeSpan appRunningSpan = TimeSpan.FromSeconds(Time.realtimeSinceStartup);
			if (currentBucketIndex < bucketCount)
			{
				BucketedTimeMetric current = highWatermarkMetrics[currentBucketIndex];
				if (current.Contains(appRunningSpan))
				{
					bucket = current;
				}
				else
				{
					// Advance forward in time to the appropriate bucket. If there's no data in this
					// bucket, we don't want to send a -1 or another magical value, but rather just skip
					// recording it entirely:
					if (current.Metric.value > 0)
					{
						KrakenApplication.Instance.clientMetrics.AddMetric(current.Metric);
					}

					// Advance, and possibly to the end of the collection:
					currentBucketIndex++;
					if (currentBucketIndex < bucketCount && highWatermarkMetrics[currentBucketIndex].Contains(appRunningSpan))
					{
						bucket = highWatermarkMetrics[currentBucketIndex];
					}
				}
			}

			return bucket;
		}

		private List<BucketedTimeMetric> highWatermarkMetrics;
		private int bucketCount;
		/// <summary>
		/// Index into highWatermarkMetrics, equal to bucketCount once every window has passed.
		/// </summary>
		private int currentBucketIndex;
	}
}
