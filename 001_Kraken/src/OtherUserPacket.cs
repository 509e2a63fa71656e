/// <summary>
/// Wraps a single OtherUser record in its own object.
/// </summary>
public class OtherUserPacket
{
    public OtherUser otherUser;
}
