/// <summary>
/// Object types of the realm's sites as realm keys carry them; a player's site is their city.
/// </summary>
public static class RealmType
{
    public const int SITE = (int)SiteType.USER_CITY;
}
