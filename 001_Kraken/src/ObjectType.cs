/// <summary>
/// The object types of realm keys (RealmObject.GetObjectKey) that the game names directly. Realm
/// objects carry their SiteType or ActivityType value as their object type, so these are those
/// values, kept as ints like the objectType fields they are compared with.
/// </summary>
public static class ObjectType
{
    /// <summary>The player's own city site (SiteType.USER_CITY).</summary>
    public const int SITE = (int)SiteType.USER_CITY;
    /// <summary>A march's destination when it heads for a player's city.</summary>
    public const int USER_REALM = (int)SiteType.USER_CITY;
    /// <summary>The activity a rally initiator's march targets: the rally's combat.</summary>
    public const int ACTIVITY = (int)ActivityType.COMBAT;
    public const int ACTIVITY_COMBAT = (int)ActivityType.COMBAT;
    public const int ACTIVITY_GATHERING = (int)ActivityType.RESOURCE_GATHERING;
}
