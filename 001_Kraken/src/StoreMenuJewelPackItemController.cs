/*
 * Fills one pooled store tile for an app-store jewel pack, taking its price from the native
 * listing, and starts a purchase of that product when clicked. SetupWithProduct stores the parent
 * object, the product and the listing that OnPurchaseClicked passes to the store service.
 */
using Prime31;
using System;
using JALMELIO.UI;
using JALMELIO.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using ColorUtility = JALMELIO.Utility.ColorUtility;

public class StoreMenuJewelPackItemController : MonoBehaviour, IPoolableLifecycleListener {
    public Image background;
    public TMP_Text title;
    public TMP_Text count;
    public TMP_Text cost;

    private GameObject parent;
    private AppStoreProductDetails product;
    private IAPProduct listing;

    private BasePoolableObject _poolableComponent;
    /// <summary>
    /// The component lookup runs only while nothing is cached.
    /// </summary>
    public BasePoolableObject poolableComponent {
        get {
            if (_poolableComponent == null) {
                _poolableComponent = gameObject.GetComponent<BasePoolableObject>();
            }
            return _poolableComponent;
        }
    }

    /// <summary>
    /// listing must be non-null because its price is read below; parent is kept only for the
    /// purchase call.
    /// </summary>
    public void SetupWithProduct(GameObject parent, AppStoreProductDetails product, IAPProduct listing) {
        this.parent = parent;
        this.product = product;
        this.listing = listing;
        if (!String.IsNullOrEmpty(product.backgroundAsset)) {
            Sprite defaultSprite = AssetStore.Instance.GetAsset<Sprite>(this, AssetChannel.Store, "Tile", "Jewel_Default");
            AssetStore.Instance.GetAssetAsync<Sprite>(this, AssetStore.GetAssetName(AssetChannel.Store, "Tile", product.backgroundAsset), (sprite) => {
                if (sprite != null) { 
                    background.overrideSprite = sprite;
                }
            }, defaultSprite);
        }
        title.text = product.productName;
        // The count shows the product's point total and the cost shows the listing price, each
        // through the shared formatters.
        count.text = KrakenUtility.FormatItemCount(product.productPoints);
        cost.text = KrakenUtility.FormatCurrency(listing.price);

        Color topColor = ColorUtility.CreateFromRGBInt(product.titleTopColor);
        Color bottomColor = ColorUtility.CreateFromRGBInt(product.titleBottomColor);
        title.colorGradient = new VertexGradient(topColor, topColor, bottomColor, bottomColor);
    }

    public void OnPurchaseClicked() {
        StoreService.BuyProduct(
            parent,
            product,
            data => {
            },
            successful => {
            }
        );
    }

    #region IPoolableLifecycleListener
    public void OnInitialized() { }
    public void OnGrantedFromPool() { }
    public void OnReturnToPool() {
        // Clearing the override lets the next product bound to this tile start from the prefab
        // background rather than the previous art, including products that have no background
        // asset.
        background.overrideSprite = null;
        AssetStore.Instance.ClearQueriedAssets(this);
    }
    #endregion
}
