/*
 * Adds promotion data to a store product: optional start and end timestamps exposed as DateTime,
 * purchase counts, string properties and a highlight code read through the flag properties.
 */
using System;

public abstract class AbstractPromoProductDetails : AbstractProductDetails
{
	public int? promoStartDate;
	public int? promoEndDate;
	public int? promoPurchaseCount;
	public int? promoMaxPurchaseCount;
	public System.Collections.Generic.Dictionary<string, string> promoProperties;
	public int? highlightType;

    public DateTime? promoStartDateTime
    {
        // A null timestamp stays null; any other goes through BaseUtility.TimestampToDateTime, and
        // the end date getter works the same way.
        get { return promoStartDate == null ? (DateTime?)null : BaseUtility.TimestampToDateTime(promoStartDate.Value); }
    }

    public DateTime? promoEndDateTime
    {
        get { return promoEndDate == null ? (DateTime?)null : BaseUtility.TimestampToDateTime(promoEndDate.Value); }
    }

    public bool IsPromo
    {
        get { return productType == StoreProductType.PROMO || productType == StoreProductType.PROMO_GIFT; }
    }

    public bool IsHighlight
    {
        // True for every highlight code except NONE, HIGHLIGHT_ONLY included; a null code counts
        // as no highlight.
        get { return highlightType != null && highlightType.Value != (int) StoreHighlightType.NONE; }
    }

	public bool IsHighlightOnly
	{
		get { return highlightType != null && highlightType.Value == (int) StoreHighlightType.HIGHLIGHT_ONLY; }
	}
}
