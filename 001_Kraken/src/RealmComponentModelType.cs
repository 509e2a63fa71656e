public enum RealmComponentModelType
{
    SITE = 1,
    MARCH = 2,
    ACTIVITY = 3
}
