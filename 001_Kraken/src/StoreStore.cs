/*
 * Holds store catalogue data: product details from the server, native IAP product data, sorting
 * categories, a highlighted product and badge counts per product type. Refresh asks
 * AndroidStoreManager for products, then requests native data for the returned IAP ids from the
 * IAP controller. Its callback stores that data, picks the highlight and clears isRefreshing. The
 * highlight is only computed and shown once a KrakenScreenController has loaded. Badge counts come
 * from promo products whose promo window includes the current server time and that started after
 * the last promo start date the player cleared, which is kept in PreferenceStore.
 */
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Prime31;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class StoreStore : KrakenBaseStore<StoreStore>
{
    public readonly ObservableObject<bool> isRefreshing;
    public readonly ObservableDictionary<string, IAPProduct> nativeProducts;

    public readonly ObservableDictionary<string, AppStoreProductDetails> iapProductDetails;
    public readonly ObservableDictionary<string, LocalStoreProductDetails> localStoreProductDetails;
    public readonly ObservableDictionary<int, StoreSortingCategory> sortingCategories;
    /// <summary>
    /// This cache is a plain dictionary, not registered in storeTrx. It is filled from both IAP and
    /// local product lists by product id and is never cleared here, so entries from earlier lists
    /// stay.
    /// </summary>
    public readonly Dictionary<string, AbstractProductDetails> allProductDetailsCache;
    public readonly ObservableObject<AppStoreProductDetails> highlightProductDetails;

    public readonly ObservableDictionary<StoreProductType, int> iapProductBadges;
    public readonly ObservableDictionary<StoreProductType, int> localStoreProductBadges;

    /// <summary>
    /// True until the first successful product fetch, and passed to
    /// AndroidStoreManager.GetProducts.
    /// </summary>
    private bool isInitialLoad = true;
    /// <summary>
    /// Set once a KrakenScreenController loads, and required before the highlight is computed.
    /// </summary>
    private bool screenLoaded;

    public StoreStore()
    {
        storeTrx.Add(isRefreshing = new ObservableObject<bool>());
        storeTrx.Add(nativeProducts = new ObservableDictionary<string, IAPProduct>());
        storeTrx.Add(iapProductDetails = new ObservableDictionary<string, AppStoreProductDetails>());
        storeTrx.Add(localStoreProductDetails = new ObservableDictionary<string, LocalStoreProductDetails>());
        storeTrx.Add(sortingCategories = new ObservableDictionary<int, StoreSortingCategory>());
        storeTrx.Add(highlightProductDetails = new ObservableObject<AppStoreProductDetails>());
        storeTrx.Add(iapProductBadges = new ObservableDictionary<StoreProductType, int>());
        storeTrx.Add(localStoreProductBadges = new ObservableDictionary<StoreProductType, int>());
        allProductDetailsCache = new Dictionary<string, AbstractProductDetails>();
        KrakenApplication.Instance.remoteClient.AddResponseHook<List<AppStoreProductDetails>>("iap_products", this, UpdateIAPProductDetails);
        KrakenApplication.Instance.remoteClient.AddResponseHook<List<LocalStoreProductDetails>>("local_products", this, UpdateLocalStoreProductDetails);
        KrakenApplication.Instance.remoteClient.AddResponseHook<List<StoreSortingCategory>>("sorting_categories", this, UpdateSortingCategories);

        // Badge updates only count product types that already have a key, so these seeds decide
        // which types can receive badges: PROMO for IAP, and PROMO and PROMO_GIFT for the local
        // store.
        iapProductBadges[StoreProductType.PROMO] = 0;
        localStoreProductBadges[StoreProductType.PROMO] = 0;
        localStoreProductBadges[StoreProductType.PROMO_GIFT] = 0;
    }

    /// <summary>
    /// The whole set is replaced. A null list, as when the IAP request fails, leaves nativeProducts
    /// empty.
    /// </summary>
    public void UpdateNativeProductInfo(List<IAPProduct> products)
    {
        bool afterScheduled = nativeProducts.BeginTransaction();
        nativeProducts.Clear();
        if (products != null)
        {
            for (int i = 0; i < products.Count; i++)
            {
                IAPProduct product = products[i];
                nativeProducts[product.productId] = product;
            }
        }
        if (afterScheduled)
        {
            nativeProducts.CommitTransaction();
        }
    }

    /// <summary>
    /// The list replaces all IAP details, and a later product with the same id overwrites an
    /// earlier one. Badges are recounted after the commit so they reflect the new set.
    /// </summary>
    public void UpdateIAPProductDetails(List<AppStoreProductDetails> products)
    {
        bool afterScheduled = iapProductDetails.BeginTransaction();
        iapProductDetails.Clear();
        for (int i = 0; i < products.Count; i++)
        {
            AppStoreProductDetails productDetails = products[i];
            iapProductDetails[productDetails.productId] = productDetails;
            allProductDetailsCache[productDetails.productId] = productDetails;
        }
        if (afterScheduled)
        {
            iapProductDetails.CommitTransaction();
        }
        UpdateIAPBadges();
    }

    public void UpdateLocalStoreProductDetails(List<LocalStoreProductDetails> products)
    {
        bool afterScheduled = localStoreProductDetails.BeginTransaction();
        localStoreProductDetails.Clear();
        for (int i = 0; i < products.Count; i++)
        {
            LocalStoreProductDetails productDetails = products[i];
            localStoreProductDetails[productDetails.productId] = productDetails;
            allProductDetailsCache[productDetails.productId] = productDetails;
        }
        if (afterScheduled)
        {
            localStoreProductDetails.CommitTransaction();
        }
        UpdateLocalStoreBadges();
    }

    /// <summary>
    /// Categories are keyed by their sortingCategory value, and later duplicates overwrite earlier
    /// ones.
    /// </summary>
    public void UpdateSortingCategories(List<StoreSortingCategory> categories)
    {
        bool afterScheduled = sortingCategories.BeginTransaction();
        sortingCategories.Clear();
        for (int i = 0; i < categories.Count; i++)
        {
            StoreSortingCategory category = categories[i];
            sortingCategories[category.sortingCategory] = category;
        }
        if (afterScheduled)
        {
            sortingCategories.CommitTransaction();
        }
    }

    public void Refresh()
    {
        Logging.Log("{0}: Refreshing store contents", Logging.GetLogPrefix(this));
        // While a refresh is in flight, further calls return at once. The flag is reset only by
        // the success callback or the failure handler.
        if (isRefreshing.val)
        {
            return;
        }

        isRefreshing.val = true;

        AndroidStoreManager.GetProducts(isInitialLoad, OnGetProductsSuccess, OnGetProductsFailure, true);
    }

    /// <summary>
    /// Collects the ids of the products in packet.iapProducts and passes them to the IAP
    /// controller's RequestProductData.
    /// </summary>
    private void OnGetProductsSuccess(GetProductsPacket packet)
    {
        isInitialLoad = false;
        string[] productIds = new string[packet.iapProducts.Count];
        int i = 0;
        foreach (AppStoreProductDetails productDetails in packet.iapProducts)
        {
            productIds[i++] = productDetails.productId;
        }

        Logging.Log("{0}: Requesting native store IAP products ({1})", Logging.GetLogPrefix(this), productIds.Length);
        SingletonBehaviour<JALMELIO.IAP.BaseIAPController>.Instance.RequestProductData(productIds, productList =>
        {
            if (productList != null)
            {
                Logging.Log("{0}: Received {1} IAP products: {2}", Logging.GetLogPrefix(this), productList.Count, string.Join(", ", productList.Select((p) => p.productId).ToArray()));
            }
            else
            {
                Logging.LogWarning("{0}: Error requesting IAP product data", Logging.GetLogPrefix(this));
            }
            // These run inside the callback, so isRefreshing stays true until native data has been
            // stored and the highlight chosen.
            UpdateNativeProductInfo(productList);
            ShowHighlightedProducts();
            isRefreshing.val = false;
        });
    }

    /// <summary>
    /// Only clears the flag, so a later Refresh can try again and isInitialLoad stays true.
    /// </summary>
    private void OnGetProductsFailure(JObject data, string message)
    {
        isRefreshing.val = false;
    }

    public override void OnScreenLoaded(BaseScreenController screen)
    {
        base.OnScreenLoaded(screen);
        if (screen is KrakenScreenController)
        {
            screenLoaded = true;
            ShowHighlightedProducts();
        }
    }

    /// <summary>
    /// Picks the first highlight product that also has native product data. If none matches,
    /// highlightProductDetails is set to null.
    /// </summary>
    private void ShowHighlightedProducts()
    {
        if (!screenLoaded)
        {
            return;
        }

        bool afterScheduled = highlightProductDetails.BeginTransaction();
        highlightProductDetails.val = null;
        foreach (AppStoreProductDetails productDetails in iapProductDetails.Values)
        {
            if (productDetails.IsHighlight && nativeProducts.ContainsKey(productDetails.productId))
            {
                highlightProductDetails.val = productDetails;
                break;
            }
        }
        if (afterScheduled)
        {
            highlightProductDetails.CommitTransaction();
        }

        // This call is made even when no highlight was found, in which case null is passed.
        StoreService.ShowStoreItemModal(highlightProductDetails.val);
    }

    /// <summary>
    /// Zeroes the count for one type and stores the current server time, truncated to int, as the
    /// last-seen promo start. Promos that started before this moment then stop counting in later
    /// recounts.
    /// </summary>
    public void ClearBadges(bool isLocal, StoreProductType type)
    {
        if (!isLocal)
        {
            iapProductBadges[type] = 0;
        }
        else
        {
            localStoreProductBadges[type] = 0;
        }
        double currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp;
        PreferenceStore.Instance.SetLastSeenStorePromoStartDate(isLocal, type, (int)currentTime);
    }

    private void UpdateIAPBadges()
    {
        double currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp;
        bool afterScheduled = iapProductBadges.BeginTransaction();

        // The keys are copied to a list first so the loop does not enumerate the dictionary while
        // writing to it.
        ICollection<StoreProductType> keys = new List<StoreProductType>(iapProductBadges.Keys);
        foreach (StoreProductType key in keys)
        {
            iapProductBadges[key] = 0;
        }
        foreach (AppStoreProductDetails productDetails in iapProductDetails.Values)
        {
            int lastSeenStartDate = PreferenceStore.Instance.GetLastSeenStorePromoStartDate(false, productDetails.productType);
            // Types without a seeded key are skipped, so their products are never counted.
            if (iapProductBadges.ContainsKey(productDetails.productType) && IsBadgeableProduct(productDetails, currentTime, lastSeenStartDate))
            {
                iapProductBadges[productDetails.productType]++;
            }
        }

        if (afterScheduled)
        {
            iapProductBadges.CommitTransaction();
        }
    }

    private void UpdateLocalStoreBadges()
    {
        double currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp;
        bool afterScheduled = localStoreProductBadges.BeginTransaction();

        ICollection<StoreProductType> keys = new List<StoreProductType>(localStoreProductBadges.Keys);
        foreach (StoreProductType key in keys)
        {
            localStoreProductBadges[key] = 0;
        }
        foreach (LocalStoreProductDetails productDetails in localStoreProductDetails.Values)
        {
            int lastSeenStartDate = PreferenceStore.Instance.GetLastSeenStorePromoStartDate(true, productDetails.productType);

            if (localStoreProductBadges.ContainsKey(productDetails.productType) && IsBadgeableProduct(productDetails, currentTime, lastSeenStartDate))
            {
                localStoreProductBadges[productDetails.productType]++;
            }
        }

        if (afterScheduled)
        {
            localStoreProductBadges.CommitTransaction();
        }
    }

    /// <summary>
    /// Only promo products qualify. The current time must lie within the promo's start and end,
    /// both inclusive, and the start must come after lastSeenStartDate. For example, start 1000,
    /// end 2000, time 1500 and last seen 900 give true. After ClearBadges at 1500, last seen is
    /// 1500, so the same product gives false. A null start or end gives false.
    /// </summary>
    private bool IsBadgeableProduct(AbstractProductDetails baseProductDetails, double currentTime, double lastSeenStartDate)
    {
        if (baseProductDetails is AbstractPromoProductDetails)
        {
            AbstractPromoProductDetails productDetails = (AbstractPromoProductDetails)baseProductDetails;
            return productDetails.IsPromo && productDetails.promoStartDate != null && productDetails.promoStartDate <= currentTime && productDetails.promoEndDate != null && productDetails.promoEndDate >= currentTime && productDetails.promoStartDate > lastSeenStartDate;
        }

        return false;
    }
}
