/// <summary>
/// Effect parameter value types: double, int32 or bool.
/// </summary>
public enum elias_effect_parameter_types
{
    elias_effect_parameter_double,
    elias_effect_parameter_int32,
    elias_effect_parameter_bool
}
