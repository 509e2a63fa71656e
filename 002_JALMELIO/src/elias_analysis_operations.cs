/// <summary>
/// Analysis operations: basic or amplitude scan.
/// </summary>
public enum elias_analysis_operations
{
    elias_analysis_basic,
    elias_analysis_amplitude_scan
}
