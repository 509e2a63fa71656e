/// <summary>
/// Stinger selection by progression or by closest in time.
/// </summary>
public enum elias_stinger_selection_strategies
{
    elias_stinger_selection_progression,
    elias_stinger_selection_closest_in_time
}
