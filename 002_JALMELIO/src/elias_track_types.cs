/// <summary>
/// Track types backed by int: audio loop (1) and audio stinger (2).
/// </summary>
public enum elias_track_types : int
{
    elias_track_audio_loop = 1,
    elias_track_audio_stinger
}
