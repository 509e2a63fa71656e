/*
 * A reward-collecting purchase result that also lists the purchased product ids.
 */
using System.Collections.Generic;

public class ExternalStorePurchaseResult: RewardCollectingPacket
{
	public List<string> productIds;
}
