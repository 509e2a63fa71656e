/// <summary>
/// Transition option keys numbered from 1: fade in, crossfade, fade out, the agility settings,
/// pickup beats, and the level, progression and stinger selection strategies.
/// </summary>
public enum elias_transition_options
{
    elias_transition_option_fade_in = 1,
    elias_transition_option_crossfade,
    elias_transition_option_fade_out,
    elias_transition_option_agility,
    elias_transition_option_agility_beat_points,
    elias_transition_option_agility_strict,
    elias_transition_option_pickup_beats,
    elias_transition_option_level_selection_strategy,
    elias_transition_option_progression_mode,
    elias_transition_option_stinger_selection_strategy
}
