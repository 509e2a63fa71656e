/// <summary>
/// Serialization output flags: default, compact or formatted.
/// </summary>
public enum elias_serialization_flags
{
    elias_serialization_flag_default,
    elias_serialization_flag_compact,
    elias_serialization_flag_formatted
}
