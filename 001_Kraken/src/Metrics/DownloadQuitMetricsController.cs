/*
 * When the application pauses or quits, the elapsed milliseconds since the per-phase and total
 * start times are sent together as timing metrics. A start time of zero marks a timer as idle.
 * StopTiming and each send reset timers to zero, so a later pause or quit does not report the same
 * timer again.
 */
using UnityEngine;

namespace Metrics
{
  /// <summary>
  /// Measures how long the game has been downloading before the application quits.
  /// </summary>
  public class DownloadQuitMetricsController : MonoBehaviour
  {
    private float totalStartTime;
    private float startTime;
    private string context;

    public void StartTotalTiming()
    {
      totalStartTime = Time.time;
    }

    public void StartTiming(string context)
    {
      startTime = Time.time;
      this.context = context;
    }

    public void StopTiming()
    {
      startTime = 0;
    }

    void OnApplicationPause(bool paused)
    {
      if (paused)
      {
        SendMetric();
      }
    }

    void OnApplicationQuit()
    {
      SendMetric();
    }

    void SendMetric()
    {
      System.Collections.Generic.List<ClientMetric> metrics = new System.Collections.Generic.List<ClientMetric>();

      if (startTime > 0)
      {
        const string metricName = "login_times.time_downloading_before_quit.";
        // Time.time is in seconds; e.g. a timer started at 10.0 and stopped by a quit at 12.5
        // gives 2500 ms.
        int downloadTime = (int)((Time.time - startTime) * 1000.0f);

        // The per-phase metric name ends with the context passed to StartTiming.
        ClientMetric metric = new ClientMetric(metricName + context, downloadTime, ClientMetric.MetricType.TIMING);
        metrics.Add(metric);

        startTime = 0;
      }

      if (totalStartTime > 0)
      {
        const string metricName = "login_times.time_downloading_before_quit.";
        int totalTime = (int)((Time.time - totalStartTime) * 1000.0f);

        ClientMetric metric = new ClientMetric(metricName + "total", totalTime, ClientMetric.MetricType.TIMING);
        metrics.Add(metric);

        totalStartTime = 0;
      }

      // With both timers idle no request is made.
      if (metrics.Count > 0)
      {
        MetricsManager.SendClientMetrics(metrics.ToArray(), null, null, false);
      }
    }
  }
}
