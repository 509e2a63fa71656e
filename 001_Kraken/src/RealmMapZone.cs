/// <summary>
/// Serializable zone with a string id and flags for teleport and shield.
/// </summary>
[System.Serializable]
public struct RealmMapZone
{
    public string id;
    public bool canTeleport;
    public bool canShield;
}
