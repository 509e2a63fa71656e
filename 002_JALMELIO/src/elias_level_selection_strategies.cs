/// <summary>
/// Level selection strategies: closest above, closest below, closest to target or least possible
/// change.
/// </summary>
public enum elias_level_selection_strategies
{
    elias_level_selection_closest_above,
    elias_level_selection_closest_below,
    elias_level_selection_closest_to_target,
    elias_level_selection_least_possible_change
}
