/// <summary>
/// A pooled item of the game's lists and views.
/// </summary>
public class PoolableObject : BasePoolableObject
{
}
