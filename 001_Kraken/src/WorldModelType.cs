/// <summary>
/// Kinds of world model, numbered from 1, so no member is zero.
/// </summary>
public enum WorldModelType
{
    SITE = 1,
    MARCH = 2,
    ACTIVITY = 3
}
