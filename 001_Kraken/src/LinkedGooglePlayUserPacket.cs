/// <summary>
/// Exposes its one GameUser field as the linked user for ILinkedUserPacket.
/// </summary>
public class LinkedGooglePlayUserPacket : ILinkedUserPacket
{
    public GameUser gpgsUser;

    #region ILinkedUserPacket
    public GameUser GetLinkedUser()
    {
        return gpgsUser;
    }
    #endregion
}
