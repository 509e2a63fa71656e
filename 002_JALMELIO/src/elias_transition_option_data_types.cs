/// <summary>
/// Option value type tags from 1 to 6: int32, double and bool, then arrays of each.
/// </summary>
public enum elias_transition_option_data_types
{
    elias_transition_option_type_int32 = 1,
    elias_transition_option_type_double,
    elias_transition_option_type_bool,
    elias_transition_option_type_int32_array,
    elias_transition_option_type_double_array,
    elias_transition_option_type_bool_array
}
