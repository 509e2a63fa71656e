/// <summary>
/// Kind of attack a combat activity is; the server sends it in the activity's level field.
/// </summary>
public enum RealmAttackType
{
    Single = 0,
    Rally = 1
}
