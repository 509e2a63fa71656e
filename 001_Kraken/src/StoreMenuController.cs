using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using JALMELIO.Utility;


// This menu is used for displaying purchasable products and subscriptions, making
// purchases, and managing subscriptions
public class StoreMenuController : KrakenMenuController
{
    // Convenience enum passed in to the Setup()
    public enum Tab
    {
        Chest,
        Gift,
        Jewel,
        Bundle,
    }


    // Extended style for headers in the categories
    [System.Serializable]
    public class CategoryTypeStyle : StoreMenuCellController.Style
    {
        // Which category type this is for
        public StoreSortingCategory.CategoryType categoryType;
    }


    // Used for pairing a banner name to a sprite asset
    [System.Serializable]
    public class BannerStyle
    {
        // The banner asset name that matches the name in the sorting category
        public string name;

        // The matching banner asset sprite
        public Sprite sprite;
    }

    [Header("Tabs")]
    public StoreMenuTabController chestTab;
    public StoreMenuTabController giftTab;
    public StoreMenuTabController jewelTab;
    public StoreMenuTabController bundleTab;

    [Header("Pools")]
    public ObjectPool rewardItemPool;

    [Header("Styles")]
    public List<CategoryTypeStyle> categoryTypeStyles;
    public List<BannerStyle> bannerStyles;
    public Sprite defaultBanner;

    [Header("Layout")]
    public LayoutElement headerLayoutElement;

    // Maps category types to styles
    private Dictionary<StoreSortingCategory.CategoryType, CategoryTypeStyle> categoryTypeStyleMap;

    // Maps banner names to sprite assets
    private Dictionary<string, Sprite> bannerStyleMap;

    // Which tab to focus
    private StoreMenuTabController startingTab = null;


    // Set the status bar, safe area top
    protected override void Awake()
    {
        base.Awake();

        // Set the safe area padding, just on top
        headerLayoutElement.minHeight += KrakenUtility.GetSafeAreaTop();
    }


    // Setup this menu
    public override void Setup(params object[] args)
    {
        // Check arguments
        if (args.Length > 1)
        {
            // Setup stops here, leaving startingTab and both style maps from any earlier Setup, or
            // null on a first one.
            Logging.LogError("{0}: 0 or 1 parameters expected, got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }

        // Focus appropriate tab when we can
        Tab tab = Tab.Bundle;
        if (args.Length == 1)
        {
            // An argument that is not a boxed Tab throws InvalidCastException; a Tab value outside
            // the named members falls through to the bundle tab.
            tab = (Tab)args[0];
        }
        // Only the tab reference is stored; OnShow turns it on, because the toggle state is
        // applied after the menu is shown.
        switch (tab)
        {
            case Tab.Chest:
                startingTab = chestTab;
                break;

            case Tab.Gift:
                startingTab = giftTab;
                break;

            case Tab.Jewel:
                startingTab = jewelTab;
                break;

            default:
                startingTab = bundleTab;
                break;
        }

        // Build maps

        categoryTypeStyleMap = new Dictionary<StoreSortingCategory.CategoryType, CategoryTypeStyle>();
        // A later entry with the same category type replaces an earlier one, so the last entry in
        // the inspector list wins.
        foreach (CategoryTypeStyle categoryTypeStyle in categoryTypeStyles)
        {
            categoryTypeStyleMap[categoryTypeStyle.categoryType] = categoryTypeStyle;
        }

        bannerStyleMap = new Dictionary<string, Sprite>();
        foreach (BannerStyle bannerStyle in bannerStyles)
        {
            // Banner names are matched exactly, including case, against the bannerAsset of a
            // sorting category, and a duplicate name keeps its last sprite.
            bannerStyleMap[bannerStyle.name] = bannerStyle.sprite;
        }
    }


    // Called when this menu is pushed
    public override void OnPush()
    {
        base.OnPush();

        // Play interface sound
        AudioController.Instance.PlayInterfaceStoreShow();

        // Force refresh store to get the latest information
        Singleton<StoreStore>.Instance.Refresh();

        // Observers are attached before the first OnProductsUpdated call, so an update that lands
        // while this menu is open refreshes it; OnPop removes the same five observers.
        StartObservation();

        // Mark the store conversation trigger
        ConversationOverlayController conversationOverlayController = KrakenScreenController.Instance.GetOverlay<ConversationOverlayController>();
        if (conversationOverlayController != null)
        {
            conversationOverlayController.AddActiveTriggerCategory(Conversation.TriggerCategory.STORE);
        }

        // Update information

        OnProductsUpdated();

        // Runs once by hand because the isRefreshing observer only fires when that value changes.
        UpdateActivityIndicator();
    }


    // Called when returning to this menu via a pop
    public override void OnShow()
    {
        base.OnShow();

        // Set starting tab
        if (startingTab != null)
        {
            // Turning the toggle on raises the tab's change event; startingTab is then cleared so
            // a later return to this menu keeps the tab the user picked.
            startingTab.isOn = true;
            startingTab = null;
        }
    }


    // Called when this menu is popped
    public override void OnPop()
    {
        // Observers are removed first so no store update reaches the tabs while the menu is being
        // torn down.
        StopObservation();

        // Remove the store conversation trigger
        ConversationOverlayController conversationOverlayController = KrakenScreenController.Instance.GetOverlay<ConversationOverlayController>();
        if (conversationOverlayController != null)
        {
            conversationOverlayController.RemoveActiveTriggerCategory(Conversation.TriggerCategory.STORE);
        }

        base.OnPop();
    }


    // Start observing stores, products and categories
    private void StartObservation()
    {
        Singleton<StoreStore>.Instance.iapProductDetails.Observe(OnProductsUpdated);
        Singleton<StoreStore>.Instance.localStoreProductDetails.Observe(OnProductsUpdated);
        Singleton<StoreStore>.Instance.nativeProducts.Observe(OnProductsUpdated);
        Singleton<StoreStore>.Instance.sortingCategories.Observe(OnProductsUpdated);
        Singleton<StoreStore>.Instance.isRefreshing.Observe(UpdateActivityIndicator);
    }


    // Stop observing stores, products and categories
    private void StopObservation()
    {
        Singleton<StoreStore>.Instance.iapProductDetails.RemoveObservation(OnProductsUpdated);
        Singleton<StoreStore>.Instance.localStoreProductDetails.RemoveObservation(OnProductsUpdated);
        Singleton<StoreStore>.Instance.nativeProducts.RemoveObservation(OnProductsUpdated);
        Singleton<StoreStore>.Instance.sortingCategories.RemoveObservation(OnProductsUpdated);
        Singleton<StoreStore>.Instance.isRefreshing.RemoveObservation(UpdateActivityIndicator);
    }


    // Callback for when products are updated
    public void OnProductsUpdated()
    {
        // Clear tab data

        jewelTab.ClearData();
        // Every tab is cleared and rebuilt from the full product lists, because any one of the
        // four observed collections can change what each tab holds.
        bundleTab.ClearData();
        chestTab.ClearData();
        giftTab.ClearData();

        // Combine product assets fetch list so we can query just once

        List<string> assets = new List<string>();

        // App store products

        List<AppStoreProductDetails> nativeProductList = new List<AppStoreProductDetails>(Singleton<StoreStore>.Instance.iapProductDetails.Values);
        // Sort uses the products' own comparison, and AddProduct appends, so this order becomes
        // the row order inside each category.
        nativeProductList.Sort();
        foreach (AppStoreProductDetails product in nativeProductList)
        {
            // Skip if product doesn't exist for the app store
            if (!Singleton<StoreStore>.Instance.nativeProducts.ContainsKey(product.productId))
            {
                // Products whose id the app store has not returned cannot be bought, so they get
                // no row and their assets are not fetched.
                continue;
            }

            // Send to the tabs
            switch (product.productType)
            {
                case StoreProductType.BASIC:
                    jewelTab.AddProduct(product);
                    break;

                case StoreProductType.PROMO:
                    bundleTab.AddProduct(product);
                    break;
            }

            // Queue asset fetch
            if (product.titleAsset != null)
            {
                // The same asset name can be queued more than once when products share art; the
                // whole list is handed over in one call below.
                assets.Add(AssetStore.GetAssetName(AssetChannel.Store, "Detail", product.titleAsset));
            }
            if (product.backgroundAsset != null)
            {
                assets.Add(AssetStore.GetAssetName(AssetChannel.Store, "Tile", product.backgroundAsset));
            }
        }

        // Local store products

        List<LocalStoreProductDetails> localStoreProductList = new List<LocalStoreProductDetails>(Singleton<StoreStore>.Instance.localStoreProductDetails.Values);
        localStoreProductList.Sort();
        foreach (LocalStoreProductDetails product in localStoreProductList)
        {
            // Send to the tabs
            switch (product.productType)
            {
                case StoreProductType.PROMO:
                    // Local PROMO products go to the chest tab, whereas app-store PROMO products
                    // go to the bundle tab.
                    chestTab.AddProduct(product);
                    break;

                case StoreProductType.PROMO_GIFT:
                    giftTab.AddProduct(product);
                    break;
            }

            // Queue asset fetch
            if (product.titleAsset != null)
            {
                assets.Add(AssetStore.GetAssetName(AssetChannel.Store, "Detail", product.titleAsset));
            }
            if (product.backgroundAsset != null)
            {
                assets.Add(AssetStore.GetAssetName(AssetChannel.Store, "Tile", product.backgroundAsset));
            }
        }

        // Download missing assets
        AssetStore.Instance.CheckAndDownloadDynamicAssets(assets);

        // Update views immediately
        OnTabClicked(true, false);
    }


    // Callback for backbutton click
    public void OnBackButtonClick()
    {
        // Close all menus
        KrakenScreenController.Instance.HideMenus();
    }


    // Callback for tab clicks
    public void OnTabClicked(bool active)
    {
        // A click from the tab toggles scrolls the list to the top; a data update passes false so
        // the user's scroll position is kept.
        OnTabClicked(active, true);
    }


    // Callback for tab clicks
    public void OnTabClicked(bool active, bool scrollToTop)
    {
        // Toggle groups also report the tab being switched off; only the tab switching on redraws,
        // so the work is not done twice.
        if (active)
        {
            // Refresh all counts
            chestTab.RefreshTab();
            giftTab.RefreshTab();
            jewelTab.RefreshTab();
            bundleTab.RefreshTab();

            // Show and update relevant table view and clear additional notification state
            if (chestTab.isOn)
            {
                // Display tab information
                chestTab.RefreshTableView(scrollToTop);

                // Clear additional notification state
                Singleton<StoreStore>.Instance.ClearBadges(true, StoreProductType.PROMO);
            }
            else if (giftTab.isOn)
            {
                // Display tab information
                giftTab.RefreshTableView(scrollToTop);

                // Clear additional notification state
                Singleton<StoreStore>.Instance.ClearBadges(true, StoreProductType.PROMO_GIFT);
            }
            else if (jewelTab.isOn)
            {
                // Display tab information
                jewelTab.RefreshTableView(scrollToTop);
            }
            else if (bundleTab.isOn)
            {
                // Display tab information
                bundleTab.RefreshTableView(scrollToTop);

                // Clear additional notification state
                Singleton<StoreStore>.Instance.ClearBadges(false, StoreProductType.PROMO);
            }
        }
    }


    // Activity indicator hook for store refreshes
    public void UpdateActivityIndicator()
    {
    }


    // Return the style for a category type
    public CategoryTypeStyle GetCategoryTypeStyle(StoreSortingCategory categoryInfo)
    {
        // A null category, or one whose type has no style entry, falls back to the BASIC style.
        StoreSortingCategory.CategoryType categoryType = StoreSortingCategory.CategoryType.BASIC;
        if (categoryInfo != null)
        {
            StoreSortingCategory.CategoryType categoryTypeKey = (StoreSortingCategory.CategoryType)categoryInfo.categoryType;
            if (categoryTypeStyleMap.ContainsKey(categoryTypeKey))
            {
                categoryType = categoryTypeKey;
            }
        }
        // Throws KeyNotFoundException when categoryTypeStyles has no BASIC entry, and before Setup
        // has run this map is null.
        return categoryTypeStyleMap[categoryType];
    }


    // Return the banner sprite asset for a category's bannerAsset
    public Sprite GetCategoryBanner(StoreSortingCategory categoryInfo)
    {
        // A category without a banner name skips the lookup and gets the default banner.
        if (categoryInfo != null && categoryInfo.bannerAsset != null && bannerStyleMap.ContainsKey(categoryInfo.bannerAsset))
        {
            return bannerStyleMap[categoryInfo.bannerAsset];
        }

        return defaultBanner;
    }
}
