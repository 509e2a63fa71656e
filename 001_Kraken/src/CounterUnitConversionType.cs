/// <summary>
/// Counter unit conversion kinds; they are implicitly numbered, so EXCHANGE is 0 and CRAFT is 1.
/// </summary>
public enum CounterUnitConversionType
{
    EXCHANGE, 
    CRAFT,
}
