/*
 * A dialog that lists the contents of a store product and offers the matching buy button. Setup
 * must run before OnPush. It stores the product details and the optional IAP listing, and builds
 * the reward rows, sorted and filtered to types that can be previewed. OnPush fills the title,
 * subtitle, header and value badge, and shows the points, free or IAP button. It then starts the
 * bank and product observers, re-checks purchasability once a second and reloads the table. Table
 * row 0 is the shared header cell, and each later row maps to the reward description one index
 * lower. Store updates swap in new product details, and OnPop cancels the repeating check, pending
 * asset loads and all observers.
 */
using System.Linq;
using Prime31;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StoreItemContentsDialogController : KrakenDialogController, Tacticsoft.ITableViewDataSource
{
    [Header("Settings")]
    public float pointsProductItemScale = 1f;
    public float iapProductItemScale = 0.9f;
    public float maxHeaderHeight = 999;
    public float headerPadding = 6;

    public Tacticsoft.TableView tableView;
    
    [Header("Prefabs")]
    public Tacticsoft.TableViewCell listHeader;
    public StoreItemContentsItemController listItemPrefab;

    [Header("Header")]
    public Image titleImage;
    public TMP_Text title;
    public TMP_Text subtitle;
    public TMP_Text header;
    public GameObject valueBadgeContainer;
    public TMP_Text valueBadgeText;

    [Header("Points Button")]
    public GradientButton pointsBuyButton;
    public TMP_Text pointsBuyButtonText;
    public Image pointsBuyButtonIcon;

    [Space]
    public GradientButton freeBuyButton;

    [Header("IAP Button")]
    public GradientButton iapBuyButton;
    public HorizontalLayoutGroup iapBuyButtonLayout;
    public TMP_Text iapBuyButtonStrikeText;
    public TMP_Text iapBuyButtonText;

    private AbstractProductDetails productDetails;
    private IAPProduct productListing;
    private System.Collections.Generic.List<RewardDescription> productRewardDescriptions;
    private GradientButton activeBuyButton;

    /// <summary>
    /// Expects the product details as args[0] and, for app-store products, the IAP listing as
    /// args[1]. Any other count is logged and the dialog is left unset.
    /// </summary>
    public override void Setup(params object[] args)
    {
        if (args.Length != 1 && args.Length != 2)
        {
            JALMELIO.Utility.Logging.LogError("{0}: 1 or 2 parameters expected [(AbstractProductDetails) details, [(IAPProduct) listing]], got {1}",
                JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
            return;
        }

        productDetails = args[0] as AbstractProductDetails;
        if (args.Length > 1)
        {
            productListing = args[1] as IAPProduct;
        }

        // Sorting happens before filtering. The Where keeps the sorted order and only drops
        // rewards whose type cannot be previewed.
        productRewardDescriptions = productDetails.AsRewardDescriptionList();

        productRewardDescriptions.Sort(new RewardDescriptionComparer());

        productRewardDescriptions = productRewardDescriptions
            .Where(rd => Reward.CanPreview(rd.rewardType))
            .ToList();

        // The table asks for rows only when ReloadData runs in OnPush, after the rows and header
        // text are ready.
        tableView.dataSource = this;
    }

    public override void OnPush()
    {
        base.OnPush();
        
        // The title image is only loaded when the product names a title asset. The default chest
        // sprite is fetched synchronously and passed to the async load as its placeholder.
        if (!string.IsNullOrEmpty(productDetails.titleAsset))
        {
            var placeholder = AssetStore.Instance.GetAsset<Sprite>(this, AssetChannel.Store, "Detail", "Chest_Default", null);
            AssetStore.Instance.GetAssetAsync<Sprite>(this, AssetStore.GetAssetName(AssetChannel.Store, "Detail", productDetails.titleAsset), s =>
            {
                // The callback can fire later, so it checks that the image still exists before
                // assigning the sprite.
                if (s != null && titleImage != null)
                {
                    titleImage.sprite = s;
                }
            }, placeholder);

            // This scales down the chests if we're doing an IAP dialog
            if (productDetails is LocalStoreProductDetails)
            {
                titleImage.rectTransform.localScale = new Vector3(pointsProductItemScale, pointsProductItemScale, pointsProductItemScale);
            }
            else
            {
                titleImage.rectTransform.localScale = new Vector3(iapProductItemScale, iapProductItemScale, iapProductItemScale);
            }
        }

        // Both colours come from RGB integers on the product details.
        var top = JALMELIO.Utility.ColorUtility.CreateFromRGBInt(productDetails.titleTopColor);
        var bottom = JALMELIO.Utility.ColorUtility.CreateFromRGBInt(productDetails.titleBottomColor);

        // Sets the title to have gradient colours

        title.colorGradientPreset = null;
        // VertexGradient takes top-left, top-right, bottom-left and bottom-right, so this gives a
        // vertical top-to-bottom gradient. The preset is cleared just above so it cannot override
        // this gradient.
        title.colorGradient = new VertexGradient(top, top, bottom, bottom);

        // All three buttons are hidden first, then at most one is shown. A local product with no
        // costs shows none of them.
        pointsBuyButton.gameObject.SetActive(false);
        iapBuyButton.gameObject.SetActive(false);
        freeBuyButton.gameObject.SetActive(false);
        
        if (productDetails is LocalStoreProductDetails)
        {
            var localProductDetails = (LocalStoreProductDetails) productDetails;

            title.text = string.Format(new LocalizedString("{0} Chest"), productDetails.productName);

            // Only the first cost decides the button. A positive amount shows the points button
            // with that amount and its currency icon, and zero or less shows the free button.
            if (localProductDetails.costs != null && localProductDetails.costs.Count > 0)
            {
                var cost = localProductDetails.costs[0];
                if (cost.amount > 0)
                {
                    activeBuyButton = pointsBuyButton;
                    pointsBuyButton.gameObject.SetActive(true);
                    pointsBuyButtonText.text = KrakenUtility.FormatDecimal((long)cost.amount, true, true);

                    AssetStore.Instance.GetRewardIconAssetAsync(this, cost.costType, cost.costId, SizeVarientSprite.Size.SMALL, sprite => { pointsBuyButtonIcon.overrideSprite = sprite; }, true);
                }
                else
                {
                    activeBuyButton = freeBuyButton;
                    freeBuyButton.gameObject.SetActive(true);
                }
            }

            Singleton<StoreStore>.Instance.localStoreProductDetails.ObserveKey(productDetails.productId, OnLocalStoreProductDetailsUpdated);
        }
        else if (productDetails is AppStoreProductDetails)
        {
            title.text = productDetails.productName;

            activeBuyButton = iapBuyButton;

            iapBuyButton.gameObject.SetActive(true);

            // App-store products rely on the listing passed as the second Setup argument for their
            // price.
            iapBuyButtonText.text = KrakenUtility.FormatCurrency(productListing.price);
            var iapBuyButtonTransform = (RectTransform)iapBuyButton.transform;
            var iapBuyButtonTextSize = iapBuyButtonText.GetPreferredValues();

            // With a value badge, a strike-through price is shown next to the real price, computed
            // as the price multiplied by the badge. The button width is set by hand to fit both
            // texts.
            if (productDetails.valueBadge.HasValue)
            {
                iapBuyButtonStrikeText.gameObject.SetActive(true);
                var buyStrikePrice = StoreService.GetPriceMultiple(productListing.price, productDetails.valueBadge.Value);
                iapBuyButtonStrikeText.text = KrakenUtility.FormatCurrency(buyStrikePrice);
                var buyStrikePriceSize = iapBuyButtonStrikeText.GetPreferredValues();
                // Width is strike text plus price text plus horizontal padding plus one spacing
                // gap. For example, 60 + 50 + 20 + 8 gives 138, and the height is kept.
                iapBuyButtonTransform.sizeDelta = new Vector2(buyStrikePriceSize.x + iapBuyButtonTextSize.x + iapBuyButtonLayout.padding.horizontal + iapBuyButtonLayout.spacing, iapBuyButtonTransform.sizeDelta.y);
            }
            else
            {
                iapBuyButtonStrikeText.gameObject.SetActive(false);
                // Without a strike price the width is just the price text plus horizontal padding.
                iapBuyButtonTransform.sizeDelta = new Vector2(iapBuyButtonTextSize.x + iapBuyButtonLayout.padding.horizontal, iapBuyButtonTransform.sizeDelta.y);
            }

            Singleton<StoreStore>.Instance.iapProductDetails.ObserveKey(productDetails.productId, OnIAPProductDetailsUpdated);
        }

        subtitle.gameObject.SetActive(false);
        if (!string.IsNullOrEmpty(productDetails.productDescription))
        {
            subtitle.gameObject.SetActive(true);
            subtitle.text = productDetails.productDescription;
        }

        // An empty content title falls back to the generic localized header.
        if (!string.IsNullOrEmpty(productDetails.contentTitle))
        {
            header.text = productDetails.contentTitle;
        }
        else
        {
            header.text = new LocalizedString("This chest contains:");
        }

        if (productDetails.valueBadge.HasValue)
        {
            valueBadgeContainer.SetActive(true);
            // For example, a badge value of 2 displays as "2×".
            valueBadgeText.text = string.Format(new LocalizedString("{0}×"), productDetails.valueBadge.Value);
        }
        else
        {
            valueBadgeContainer.SetActive(false);
        }

        StartBankObservation();
        StartProductObservation();

        // Re-evaluates the buy button immediately and then every second, on top of the observer
        // callbacks. CancelInvoke in OnPop stops it.
        InvokeRepeating(nameof(UpdateBuyButtonState), 0, 1);

        // Reloaded last, because row 0's height is measured from the header text set above.
        tableView.ReloadData();
    }

    public override void OnPop()
    {
        CancelInvoke();
        
        AssetStore.Instance.ClearQueriedAssets(this);
        StopBankObservation();
        StopProductObservation();
    }

    private void StartBankObservation()
    {
        Singleton<BankStore>.Instance.bankAccountAmounts.ObserveKey((int)BankAccountType.POINTS, OnBankAccountUpdated);
    }

    /// <summary>
    /// Observes the store that matches the concrete details type, keyed by product id.
    /// </summary>
    private void StartProductObservation()
    {
        if (productDetails != null)
        {
            if (productDetails is LocalStoreProductDetails)
            {
                Singleton<StoreStore>.Instance.localStoreProductDetails.ObserveKey(productDetails.productId, OnLocalStoreProductDetailsUpdated);
            }
            else if (productDetails is AppStoreProductDetails)
            {
                Singleton<StoreStore>.Instance.iapProductDetails.ObserveKey(productDetails.productId, OnIAPProductDetailsUpdated);
            }
        }
    }

    private void StopBankObservation()
    {
        Singleton<BankStore>.Instance.bankAccountAmounts.RemoveObservationOnKey((int)BankAccountType.POINTS, OnBankAccountUpdated);
    }

    /// <summary>
    /// Removes the callbacks from both stores whatever the details type, so this works whichever
    /// store StartProductObservation used.
    /// </summary>
    private void StopProductObservation()
    {
        if (productDetails != null)
        {
            Singleton<StoreStore>.Instance.localStoreProductDetails.RemoveObservationOnKey(productDetails.productId, OnLocalStoreProductDetailsUpdated);
            Singleton<StoreStore>.Instance.iapProductDetails.RemoveObservationOnKey(productDetails.productId, OnIAPProductDetailsUpdated);
        }
    }
        
    /// <summary>
    /// Observation is stopped before productDetails is replaced, because StopProductObservation
    /// uses the current product id. A null new product leaves observation off but still refreshes
    /// the button.
    /// </summary>
    private void OnLocalStoreProductDetailsUpdated(LocalStoreProductDetails oldProduct, LocalStoreProductDetails newProduct)
    {
        StopProductObservation();
        productDetails = newProduct;
        if (productDetails != null)
        {
            StartProductObservation();
        }
        UpdateBuyButtonState();
    }

    /// <summary>
    /// Same swap as the local-store handler, for app-store products.
    /// </summary>
    private void OnIAPProductDetailsUpdated(AppStoreProductDetails oldProduct, AppStoreProductDetails newProduct)
    {
        StopProductObservation();
        productDetails = newProduct;
        if (productDetails != null)
        {
            StartProductObservation();
        }
        UpdateBuyButtonState();
    }

    /// <summary>
    /// Any change to the points balance only triggers a re-check. The old and new amounts are
    /// ignored.
    /// </summary>
    private void OnBankAccountUpdated(int unused1, int unused2)
    {
        UpdateBuyButtonState();
    }

    /// <summary>
    /// The button shown in OnPush is enabled or disabled according to whether StoreService allows
    /// the current product to be bought.
    /// </summary>
    private void UpdateBuyButtonState()
    {
        activeBuyButton.Actionable = StoreService.CanPurchaseProduct(productDetails);
    }

    #region ITableViewDataSource

    public int GetNumberOfRowsForTableView(Tacticsoft.TableView tableView)
    {
        // Include the header
        return productRewardDescriptions.Count + 1;
    }

    /// <summary>
    /// Row 0's height is the header text wrapped to the content width minus horizontal padding and
    /// capped at maxHeaderHeight. It is rounded up and headerPadding is added, so 41.3 becomes 42 +
    /// 6 = 48. Reward rows use the prefab's rect height.
    /// </summary>
    public float GetHeightForRowInTableView(Tacticsoft.TableView tableView, int row)
    {
        if (row == 0)
        {
            var parentWidth = (tableView.contentLayoutGroup.transform as RectTransform).rect.width - tableView.contentLayoutGroup.padding.horizontal;

            var preferredHeaderHeight = Mathf.Ceil(header.GetPreferredValues(parentWidth, maxHeaderHeight).y);
            return preferredHeaderHeight + headerPadding;
        }

        return (listItemPrefab.transform as RectTransform).rect.height;
    }

    /// <summary>
    /// Row 0 returns the same listHeader instance every time. Reward rows reuse a pooled cell or
    /// instantiate a new one.
    /// </summary>
    public Tacticsoft.TableViewCell GetCellForRowInTableView(Tacticsoft.TableView tableView, int row)
    {
        if (row == 0)
        {
            // If we are in the first row, display a header
            return listHeader;
        }

        // Make the row zero base index after the header
        row--;

        var item = tableView.GetReusableCell(listItemPrefab.reuseIdentifier) as StoreItemContentsItemController;

        if (item == null)
        {
            item = Instantiate(listItemPrefab);
            item.name = "StoreItemContentsDialogItemCell";
        }

        item.Setup(productRewardDescriptions[row]);

        return item;
    }

    #endregion

    #region Events

    /// <summary>
    /// The IAP button is disabled for the purchase and re-enabled only when the second callback
    /// reports failure.
    /// </summary>
    public void OnBuyClicked()
    {
        iapBuyButton.Actionable = false;
        // Captures the details being bought, so the reveal still uses this product's reveal asset
        // if an observer replaces productDetails before the callback fires.
        var blockProductDetails = productDetails;
        StoreService.BuyProduct(gameObject, productDetails, (data) =>
        {
            // Hide ourself and instantiate the reveal
            KrakenScreenController.Instance.HideDialog<StoreItemContentsDialogController>(false);
            KrakenScreenController.Instance.ShowModal<ChestRevealModalController>(blockProductDetails.revealAsset, data);

            // Make sure it we've finished an IAP requested from the bank go through
            Singleton<StoreStore>.Instance.Refresh();
        }, (successful) =>
        {
            if (successful)
            {
                // Hide ourself
                KrakenScreenController.Instance.HideDialog<StoreItemContentsDialogController>(true);

                // Make sure it we've finished an IAP requested from the bank go through
                Singleton<StoreStore>.Instance.Refresh();
            }
            else
            {
                iapBuyButton.Actionable = true;
            }
        });
    }

    #endregion
}
