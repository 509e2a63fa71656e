/// <summary>
/// Event kinds numbered from 1: set level, play stinger, set effect parameter and set send volume.
/// </summary>
public enum elias_event_types
{
    elias_event_type_set_level = 1,
    elias_event_type_play_stinger,
    elias_event_type_set_effect_parameter,
    elias_event_type_set_send_volume
}
