/// <summary>
/// Store product kinds, with BASIC at 0 as the default.
/// </summary>
public enum StoreProductType
{
	BASIC = 0,
	PROMO = 1,
	PROMO_GIFT	= 2
}
