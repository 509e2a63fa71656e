/// <summary>
/// Returns its one linked GameUser field through the ILinkedUserPacket interface.
/// </summary>
public class LinkedFacebookUserPacket : ILinkedUserPacket 
{
	public GameUser facebookUser;

	#region ILinkedUserPacket
	public GameUser GetLinkedUser()
	{
		return facebookUser;
	}
	#endregion
}
