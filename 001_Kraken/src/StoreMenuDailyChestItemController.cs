/*
 * Fills one pooled store tile for a locally priced product. It shows the background art, the name
 * in a vertical color gradient, the first cost with its icon or a Free label, and a sold-out
 * overlay once the promo purchase limit is reached. SetupWithProduct runs each time the tile is
 * bound to a product. Asset requests made with this tile as owner are released when the tile
 * returns to its pool, and OnViewDetails opens the contents dialog for the product bound last.
 */
using Prime31;
using System;
using JALMELIO.UI;
using JALMELIO.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using ColorUtility = JALMELIO.Utility.ColorUtility;

public class StoreMenuDailyChestItemController : MonoBehaviour, IPoolableLifecycleListener {
    public Image background;
    public TMP_Text title;
    public TMP_Text cost;
    public GameObject costIconContainer;
    public Image costIcon;

    public GameObject purchasedOverlay;
    public GameObject purchasedText;

    /// <summary>
    /// Product from the most recent SetupWithProduct call, read again by OnViewDetails.
    /// </summary>
    private LocalStoreProductDetails product;

    private BasePoolableObject _poolableComponent;
    /// <summary>
    /// The component lookup runs only while nothing is cached, so later reads reuse the stored
    /// reference.
    /// </summary>
    public BasePoolableObject poolableComponent {
        get {
            if (_poolableComponent == null) {
                _poolableComponent = gameObject.GetComponent<BasePoolableObject>();
            }
            return _poolableComponent;
        }
    }

    public void SetupWithProduct(LocalStoreProductDetails product) {
        this.product = product;
        if (!String.IsNullOrEmpty(product.backgroundAsset)) {
            // The default tile sprite is fetched synchronously and passed to the async request as
            // its fallback; the result replaces the background only when it is non-null.
            Sprite defaultSprite = AssetStore.Instance.GetAsset<Sprite>(this, AssetChannel.Store, "Tile", "Chest_Default");
            AssetStore.Instance.GetAssetAsync<Sprite>(this, AssetStore.GetAssetName(AssetChannel.Store, "Tile", product.backgroundAsset), (sprite) => {
                if (sprite != null) {
                    background.overrideSprite = sprite;
                }
            }, defaultSprite);
        }
        title.text = product.productName;
        // Only the first cost is displayed. With no costs at all the cost text is cleared.
        if (product.costs != null && product.costs.Count > 0) {
            LocalStoreProductDetails.Cost cost = product.costs[0];
            // A positive amount shows the formatted number and loads the matching reward icon;
            // zero or less reads as the localized Free.
            if (cost.amount > 0) {
                this.cost.text = KrakenUtility.FormatDecimal(cost.amount);
                AssetStore.Instance.GetRewardIconAssetAsync(this, cost.costType, cost.costId, SizeVarientSprite.Size.SMALL, (sprite)=> {
                    costIcon.overrideSprite = sprite;
                });
            }
            else {
                this.cost.text = (string)new LocalizedString("Free");
            }
        }
        else {
            this.cost.text = String.Empty;
        }
        Color topColor = ColorUtility.CreateFromRGBInt(product.titleTopColor);
        Color bottomColor = ColorUtility.CreateFromRGBInt(product.titleBottomColor);
        title.colorGradient = new VertexGradient(topColor, topColor, bottomColor, bottomColor);

        // Sold out only when both counts are present and purchases have reached the limit, e.g. 1
        // bought of a maximum of 1; otherwise the cost row is shown.
        if (product.promoPurchaseCount != null && product.promoMaxPurchaseCount != null
            && product.promoPurchaseCount >= product.promoMaxPurchaseCount) {

            purchasedText.SetActive(true);
            purchasedOverlay.SetActive(true);
            cost.gameObject.SetActive(false);
            costIconContainer.SetActive(false);

        }
        else {
            purchasedText.SetActive(false);
            purchasedOverlay.SetActive(false);
            cost.gameObject.SetActive(true);
            // Uses the same test as the icon load above, so Free tiles and tiles with no cost show
            // no icon.
            costIconContainer.SetActive(product.costs != null && product.costs.Count > 0 && product.costs[0].amount > 0);
        }
    }

    public void OnViewDetails() {
        KrakenScreenController.Instance.ShowDialog<StoreItemContentsDialogController>(product);
    }

    #region IPoolableLifecycleListener
    public void OnInitialized() { }
    public void OnGrantedFromPool() { }
    public void OnReturnToPool() {
        AssetStore.Instance.ClearQueriedAssets(this);
    }
    #endregion
}
