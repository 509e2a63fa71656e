/// <summary>
/// Serializable destination that holds an int id and an int array of march types.
/// </summary>
[System.Serializable]
public struct RealmMapIslandDestination
{
    public int id;
    public int[] marchTypes;
}
