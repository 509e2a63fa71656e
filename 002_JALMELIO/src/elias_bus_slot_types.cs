/// <summary>
/// Kinds of bus slot: empty, effect, bus send or effect send.
/// </summary>
enum elias_bus_slot_types
{
    elias_bus_slot_type_empty,
    elias_bus_slot_type_effect,
    elias_bus_slot_type_bus_send,
    elias_bus_slot_type_effect_send
}
