/*
 * Checks every frame whether the activity indicator is running and adds the frame's unscaled
 * duration to 30-second windows. When a window fills, its active percentage is added as a timing
 * metric and the window restarts. Application pause and resume events stop sampling while paused
 * and drop the first frame after resume.
 */
using System;
using UnityEngine;

namespace Metrics
{
  public class ActivityIndicatorMetricsController : MonoBehaviour
  {
    private TimeSpan requiredSampleLength = TimeSpan.FromSeconds(30); // 30 Seconds
    private ActiveTimeAccumulator accumulator = new ActiveTimeAccumulator();

    private bool ignoreAllFrames = false;
    private bool ignoreLastFrame = false;

    private ClientMetric metricToUpload;

    private void Start()
    {
      KrakenApplication.Instance.OnApplicationPaused += ApplicationWasPaused;
      KrakenApplication.Instance.OnApplicationResumed += ApplicationWasResumed;

      bool prefixEnvironment = true;
      bool includeLanguage = true;
      string metricName = KrakenApplication.Instance.clientMetrics.FormatMetricName("activity_indicator_rate", prefixEnvironment, includeLanguage);
      // One metric object is built once here and reused; each full window only overwrites its
      // value.
      metricToUpload = new ClientMetric(metricName, 0, ClientMetric.MetricType.TIMING);
    }

    private void ApplicationWasPaused()
    {
      ignoreAllFrames = true;
    }

    private void ApplicationWasResumed()
    {
      ignoreAllFrames = false;
      ignoreLastFrame = true;
    }

    void Update()
    {
      if (ignoreAllFrames)
      {
        return;
      }
      if (ignoreLastFrame)
      {
        ignoreLastFrame = false;
        return;
      }

      TimeSpan sampleLength = TimeSpan.FromSeconds(Time.unscaledDeltaTime);
      bool active = ActivityIndicatorController.IsRunning;

      TimeSpan newTotalTime = accumulator.TotalTime + sampleLength;

      // A frame that crosses the 30-second mark is split. One part goes into the closing window
      // before that window is reported and cleared, and the rest starts the next window at the end
      // of Update.
      if (newTotalTime > requiredSampleLength)
      {
        TimeSpan overflow = newTotalTime - requiredSampleLength;
        sampleLength -= overflow;
        accumulator.AddSample(overflow, active);

        double percentage = accumulator.GetPercentage();
        // The cast truncates, so 37.9 percent is sent as 37.
        metricToUpload.value = (int)percentage;
        if (KrakenApplication.Instance != null && KrakenApplication.Instance.clientMetrics != null)
        {
          KrakenApplication.Instance.clientMetrics.AddMetric(metricToUpload);
        }

        accumulator.Clear();
      }

      accumulator.AddSample(sampleLength, active);
    }
  }
}
