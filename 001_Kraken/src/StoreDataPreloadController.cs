using Prime31;
using UnityEngine;

/// <summary>
/// Keeps store data current: it refreshes on start and on resume, and again shortly after the next
/// promotion ends.
/// </summary>
public class StoreDataPreloadController : MonoBehaviour {
    private void Start() {
        KrakenApplication.Instance.OnApplicationResumed += Refresh;
        Refresh();
        Singleton<StoreStore>.Instance.iapProductDetails.Observe(OnIAPProductsUpdated);
        Singleton<StoreStore>.Instance.localStoreProductDetails.Observe(OnLocalStoreProductsUpdated);
        ScheduleNextPromotionPoll();
    }

    /// <summary>
    /// The singletons may already be gone during shutdown, so each one is checked before
    /// unsubscribing.
    /// </summary>
    private void OnDestroy() {
        if (KrakenApplication.Instance != null) {
            KrakenApplication.Instance.OnApplicationResumed -= Refresh;
        }
        if (Singleton<StoreStore>.Instance != null) {
            Singleton<StoreStore>.Instance.iapProductDetails.RemoveObservation(OnIAPProductsUpdated);
            Singleton<StoreStore>.Instance.localStoreProductDetails.RemoveObservation(OnLocalStoreProductsUpdated);
        }
    }

    private void Refresh() {
        Singleton<StoreStore>.Instance.Refresh();
    }

    private void OnIAPProductsUpdated() {
        ScheduleNextPromotionPoll();
    }

    private void OnLocalStoreProductsUpdated() {
        ScheduleNextPromotionPoll();
    }

    private void ScheduleNextPromotionPoll() {
        // Only one poll is pending at a time; a data update replaces the previous schedule.
        CancelInvoke("Refresh");

        // Find the next promotion end time and schedule a refresh
        int minPromoEndTime = int.MaxValue;
        double currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp;
        foreach (AbstractProductDetails item in Singleton<StoreStore>.Instance.iapProductDetails.Values) {
            AbstractPromoProductDetails info = item as AbstractPromoProductDetails;
            if (info != null){
                // Only promotions that have not ended yet count; end dates are server timestamps
                // in seconds.
                if (info.IsPromo && info.promoEndDate != null && info.promoEndDate < minPromoEndTime && info.promoEndDate >= currentTime) {
                    // Truncated to int, so end dates beyond int range would not fit.
                    minPromoEndTime = (int)info.promoEndDate;
                }
            }
        }

        foreach (AbstractPromoProductDetails item in Singleton<StoreStore>.Instance.localStoreProductDetails.Values) {
            if (item.IsPromo && item.promoEndDate != null && item.promoEndDate < minPromoEndTime && item.promoEndDate >= currentTime) {
                minPromoEndTime = (int)item.promoEndDate;
            }
        }

        // When there are no future promotions, nothing is scheduled until the next data update.
        if (minPromoEndTime != int.MaxValue) {
            float timeTilNextRefresh = (float)(minPromoEndTime - currentTime);

            // We want to add a slight delay in to the refresh time because if we send a "is the promotion active" request right when the
            // end date is reached and the server time is actually slightly different - this can result in a due-date renewal bug
            float offsetFromClientServerTime = Random.value * (float)60;
            timeTilNextRefresh = timeTilNextRefresh + offsetFromClientServerTime;

            // Clamped at 0 so a negative gap does not go straight into Invoke.
            Invoke("Refresh", Mathf.Max(timeTilNextRefresh, 0));
        }
    }
}
