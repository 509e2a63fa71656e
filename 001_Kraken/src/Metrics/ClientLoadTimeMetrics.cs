/*
 * Times named operations. StartContext stamps a caller-held struct with the current UTC time, and
 * EndContext sends the elapsed milliseconds as a timing metric if the device config enables that
 * name. The struct is passed by ref so the stamped start time lands in the caller's own copy.
 */
using JALMELIO.Utility;
using System;

namespace Metrics
{
  public struct TimingMetricContext
  {
    public string name;

    private DateTime startTime;

    public DateTime StartTime { get { return startTime; } }

    public void Start(DateTime startTime)
    {
      this.startTime = startTime;
    }
  }

  public class ClientLoadTimeMetricsController
  {
    private ClientMetric metricToSubmit;

    public ClientLoadTimeMetricsController()
    {
      this.metricToSubmit = new ClientMetric();
    }

    public void StartContext(ref TimingMetricContext context)
    {
      DateTime startTime = DateTime.UtcNow;

      context.Start(startTime);
    }

    public void EndContext(ref TimingMetricContext context)
    {
      // Without a name nothing is checked or sent; the error is only logged.
      if (context.name == null)
      {
        Logging.LogError("timing metric context has no name set, cancelling upload");
        return;
      }

      if (Singleton<ConfigStore>.Instance.DeviceConfig.IsMetricEnabled(context.name))
      {
        DateTime endTime = DateTime.UtcNow;

        double duration = (endTime - context.StartTime).TotalMilliseconds;

        bool preFixEnvironment = true;
        bool includeLanguage = true;
        string metricName = KrakenApplication.Instance.clientMetrics
          .FormatMetricName(context.name, preFixEnvironment, includeLanguage);

        // The controller's single metric object is reused for each upload, and the duration is
        // truncated to whole milliseconds.
        metricToSubmit.SetValues(metricName, (int)duration, ClientMetric.MetricType.TIMING);

        KrakenApplication.Instance.clientMetrics.SendMetric(metricToSubmit);
      }
    }
  }
}
