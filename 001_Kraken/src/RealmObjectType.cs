/// <summary>
/// Object types of realm objects drawn on the realm map; the tent of an attack is its combat
/// activity.
/// </summary>
public static class RealmObjectType
{
    public const int ACTIVITY_TENT = (int)ActivityType.COMBAT;
}
