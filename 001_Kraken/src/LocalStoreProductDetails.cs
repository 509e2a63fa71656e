/*
 * A promo product whose price is a list of costs, each a reward type, id and amount.
 */
using System.Collections.Generic;

public class LocalStoreProductDetails : AbstractPromoProductDetails
{
	public class Cost 
	{
		public Reward.Type costType;
		public int costId;
		public int amount;
	}

	public List<Cost> costs;
}
