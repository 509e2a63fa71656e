/// <summary>
/// Source playback phases in order, from waiting to start through fading out.
/// </summary>
public enum elias_source_status
{
    elias_source_status_waiting_to_start,
    elias_source_status_fading_in,
    elias_source_status_playing_normally,
    elias_source_status_waiting_to_fade_out,
    elias_source_status_fading_out
}
