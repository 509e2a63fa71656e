/// <summary>
/// A pooled UI element, such as a badge or a marker over the map.
/// </summary>
public class PoolableUIObject : BasePoolableObject
{
}
