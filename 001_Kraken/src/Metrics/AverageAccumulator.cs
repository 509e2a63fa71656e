/*
 * Keeps a running mean of float samples without storing them.
 */
namespace Metrics
{
  public class AverageAccumulator
  {
    float average = 0;
    int samples = 0;

    public AverageAccumulator()
    {
      Clear();
    }

    public float Average { get { return average; } }
    public int Samples { get { return samples; } }

    public void Clear()
    {
      average = 0;
      samples = 0;
    }

    public void AddSample(float value)
    {
      float previousSamplesFloat = samples;
      float newSample = 1.0f / (previousSamplesFloat + 1);

      // New mean is (n·old + value)/(n+1); e.g. a mean of 4 over 2 samples plus a value of 7 gives
      // (8+7)/3 = 5.
      average = newSample * previousSamplesFloat * average + newSample * value;
      samples += 1;
    }
  }
}
