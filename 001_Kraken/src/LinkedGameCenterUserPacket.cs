/// <summary>
/// Returns its single linked GameUser field through ILinkedUserPacket's GetLinkedUser.
/// </summary>
public class LinkedGameCenterUserPacket : ILinkedUserPacket
{
    public GameUser gameCenterUser;

    #region ILinkedUserPacket
    public GameUser GetLinkedUser()
    {
        return gameCenterUser;
    }
    #endregion
}
