/// <summary>
/// Gives access to the GameUser linked to a packet.
/// </summary>
public interface ILinkedUserPacket
{
    GameUser GetLinkedUser();
}
