/*
 * Lays out one category's products as a grid of pooled tiles inside the store scroll view, serving
 * as the collection view's data source. Setup stores the products and reuse pools. Only on its
 * first call does it wire the collection view to the scroll area and pools, and every call then
 * signals a data set change. The collection view then calls GetItemCount and GetItemAt, which
 * picks a tile controller by the first pool's reuse name and binds products[index] to it.
 */
using System;
using System.Collections.Generic;
using JALMELIO.UI;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;

using ICollectionViewDataSource = JALMELIO.UI.ICollectionViewDataSource;

public class StoreMenuGridRowController : StoreMenuRowController, ICollectionViewDataSource {
    public CollectionView collectionView;
    public GridLayoutGroup gridLayout;

    private StoreMenuController storeMenu;
    private CollectionViewReusePool[] reuseSources;
    private List<AbstractPromoProductDetails> products;
    /// <summary>
    /// Set once the collection view is wired, so a row reused for another category skips wiring on
    /// later Setup calls.
    /// </summary>
    private bool isCollectionViewSetup;

    public override float GetPreferredHeight(StoreSortingCategory category, List<AbstractPromoProductDetails> products) {
        // Rows round up, and spacing falls only between rows: 7 products in 3 columns give 3 rows,
        // so the height is 3 cell heights plus 2 spacings.
        float rowCount = Mathf.Ceil((float)products.Count / (float)gridLayout.constraintCount);
        float height = (gridLayout.cellSize.y * rowCount) + (gridLayout.spacing.y * (rowCount - 1));
        return height;
    }

    public override void Setup(StoreSortingCategory category, List<AbstractPromoProductDetails> products, StoreMenuController storeMenuController, ScrollRect scrollRect, CollectionViewReusePool[] reuseSources) {
        this.products = products;
        storeMenu = storeMenuController;
        this.reuseSources = reuseSources;

        if (!isCollectionViewSetup) {
            collectionView.scrollArea = scrollRect;
            collectionView.SetClippingAreaTransform(scrollRect.transform as RectTransform);
            collectionView.gameObject.SetActive(true);

            // Register reusables
            for (int i = 0; i < reuseSources.Length; i += 1) {
                CollectionViewReusePool reuse = reuseSources[i];
                if (!String.IsNullOrEmpty(reuse.reuseName) && reuse.objectPool != null) {
                    collectionView.AddReuseSource(reuse);
                }
            }

            collectionView.SetDataSource(this);
            isCollectionViewSetup = true;
        }

        // Runs on every Setup, so newly assigned products are shown even when the wiring above was
        // skipped.
        collectionView.OnDataSetChanged();
    }

    public override void StoreForReuse() {
        collectionView.Clean();
    }

    #region ICollectionViewDataSource
    public int GetItemCount() {
        return products.Count;
    }

    public string GetReuseIdentifier(int index) {
        // The index is not read: every cell in the row takes the first pool's name, and an empty
        // pool array yields an empty string.
        if (reuseSources.Length > 0) {
            return reuseSources[0].reuseName;
        }
        return String.Empty;
    }

    public BasePoolableObject GetItemAt(int index) {
        string reuseIdentifier = GetReuseIdentifier(index);
        GameObject item = collectionView.GetItemInstance(index, reuseIdentifier);
        if (item != null) {

            // The reuse name decides the concrete product type, and the cast throws
            // InvalidCastException if products[index] is of another type.
            if (reuseIdentifier == "StoreMenuDailyChestItem") {
                StoreMenuDailyChestItemController controller = item.GetComponent<StoreMenuDailyChestItemController>();
                if (controller != null) {
                    LocalStoreProductDetails productDetails = (LocalStoreProductDetails)products[index];
                    controller.SetupWithProduct(productDetails);
                    controller.transform.localScale = new Vector3(1f, 1f, 1f);
                    return controller.poolableComponent;
                }
            }
            else if (reuseIdentifier == "StoreMenuJewelPackItem") {
                StoreMenuJewelPackItemController controller = item.GetComponent<StoreMenuJewelPackItemController>();
                if (controller != null) {
                    AppStoreProductDetails productDetails = (AppStoreProductDetails)products[index];
                    // The native store listing is found by product id and supplies the price the
                    // tile shows.
                    Prime31.IAPProduct product = Singleton<StoreStore>.Instance.nativeProducts[productDetails.productId];
                    controller.SetupWithProduct(storeMenu.gameObject, productDetails, product);
                    controller.transform.localScale = new Vector3(1f, 1f, 1f);
                    return controller.poolableComponent;
                }
            }
        }
        // Reached when no instance came back, when the name matched neither tile type, or when the
        // tile lacked the expected controller.
        Logging.LogError("{0}: grid view returned null item for reuseIdentifier {1}", Logging.GetLogPrefix(this), reuseIdentifier);
        return null;
    }

    public void OnItemSelected(int index) { }
    #endregion
}
