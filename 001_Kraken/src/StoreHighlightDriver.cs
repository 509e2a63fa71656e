/*
 * Tracks the store's highlight product for a StoreHighlightHudController. The observer keeps the
 * product only when it is highlight-only, then tells the controller to check again. EndDateTime
 * and SecondsToEnd report when the promotion ends, or null and -1 when the store is unavailable or
 * no product is held. A click opens the held product's store modal.
 */
using System;

public class StoreHighlightDriver : BaseQuestDriver
{
	private AppStoreProductDetails highlightProductDetails;

	private StoreHighlightHudController Controller
	{
		get
		{
			return (StoreHighlightHudController)controller;
		}
		set
		{
			controller = value;
		}
	}

	public DateTime? EndDateTime
	{
		get
		{
			if (StoreService.IsStoreAvailable() && highlightProductDetails != null)
			{
				return highlightProductDetails.promoEndDateTime;
			}
			return null;
		}
	}

	public int SecondsToEnd
	{
		get
		{
			if (StoreService.IsStoreAvailable() && highlightProductDetails != null && highlightProductDetails.promoEndDate.HasValue)
			{
				// Seconds from the current server time to promoEndDate, truncated to int; the
				// value is zero or negative once the promotion has ended.
				return (int)(highlightProductDetails.promoEndDate.Value - TimeSyncStore.Instance.CurrentServerTimestamp);
			}
			return -1;
		}
	}

	public override void StartObserving()
	{
		StoreStore.Instance.highlightProductDetails.Observe(OnStoreHighlightUpdate);
		OnStoreHighlightUpdate();
	}

	public override void StopObserving()
	{
		StoreStore.Instance.highlightProductDetails.RemoveObservation(OnStoreHighlightUpdate);
	}

	public void OnStoreHighlightUpdate()
	{
		AppStoreProductDetails val = StoreStore.Instance.highlightProductDetails.val;
		if (val != null && val.IsHighlightOnly)
		{
			highlightProductDetails = val;
		}
		else
		{
			highlightProductDetails = null;
		}
		Controller.OnStoreHighlightUpdate();
	}

	public override void OnClick()
	{
		StoreService.ShowStoreItemModal(highlightProductDetails);
	}
}
