/*
 * Maps each Channel key to one string of user link display information.
 */
using System.Collections.Generic;

public class LinkDisplayInfoPacket
{
	public Dictionary<Channel, string> userLinkInfo;
}
