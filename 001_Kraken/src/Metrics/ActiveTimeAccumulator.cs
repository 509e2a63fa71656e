/*
 * Sums time spans, some flagged active, and reports the active share of the total as a percentage;
 * callers add samples, read the percentage, then clear to start a new window.
 */
using System;

namespace Metrics
{
  public class ActiveTimeAccumulator
  {
    private TimeSpan activeTime = TimeSpan.Zero;
    private TimeSpan totalTime = TimeSpan.Zero;

    public ActiveTimeAccumulator()
    {
      Clear();
    }

    public TimeSpan TotalTime { get { return totalTime; } }

    public void Clear()
    {
      activeTime = TimeSpan.Zero;
      totalTime = TimeSpan.Zero;
    }

    public void AddSample(TimeSpan span, bool active)
    {
      if (active)
      {
        activeTime += span;
      }
      totalTime += span;
    }

    public double GetPercentage()
    {
      // With no samples both totals are zero, and 0/0 in double arithmetic yields NaN.
      return (activeTime.TotalMilliseconds / totalTime.TotalMilliseconds) * 100;
    }
  }
}
