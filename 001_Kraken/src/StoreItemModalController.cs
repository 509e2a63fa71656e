/*
 * A modal presenting one store product. Setup takes the product details and the IAP listing,
 * builds the reward descriptions (sorted, filtered to previewable types) and makes itself the
 * table view's data source. OnShow fills the header, an async background tile, an optional promo
 * countdown that closes the modal, and the price with an optional struck-through original, then
 * reloads the table. Buying disables the button while StoreService.BuyProduct runs. On success it
 * hides the modal and refreshes StoreStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.UI;
using JALMELIO.Utility;
using DG.Tweening;
using Kraken.Utility;
using UnityEngine;
using UnityEngine.UI;

public class StoreItemModalController : KrakenModalController, Tacticsoft.ITableViewDataSource {
    #region Member Variables

    [Header("Prefabs")]
    public StoreItemContentsItemController listItemPrefab;

    [Header("Header")]
    public LayoutElement headerElement;

    public TMPro.TMP_Text headerText;

    [Header("Content")]
    public Image titleImage;

    public TMPro.TMP_Text title;

    public TimerTMPController timerText;

    public Tacticsoft.TableView tableView;

    [Header("Footer")]
    public GradientButton buyButton;
    
    public TMPro.TMP_Text buyButtonText;
    
    public GameObject strikeTextContainer;
    
    public TMPro.TMP_Text strikeText;

    private AppStoreProductDetails productDetails;

    private Prime31.IAPProduct productListing;

    private List<RewardDescription> productRewardDescriptions;

    #endregion

    #region Unity Functions

    protected override void Awake() {
        base.Awake();

        // Done once in Awake, so the safe-area height is not added again on each showing.
        headerElement.preferredHeight += KrakenUtility.GetSafeAreaTop();
    }
    #endregion

    #region Controller Implementation

    public override void Setup(params object[] args) {
        var argCount = args.Length;

        // Exactly two arguments are required. Otherwise the previous product stays in place.
        if (argCount != 2) {
            Logging.LogError("{0}: 1 or 2 parameters expected [(AppStoreProductDetails) details, (IAPProduct) listing], got {1}",
                             Logging.GetLogPrefix(this), argCount);
            return;
        }

        // The `as` casts give null for wrong types, which would then fail at
        // AsRewardDescriptionList.
        productDetails = args[0] as AppStoreProductDetails;
        productListing = args[1] as Prime31.IAPProduct;

        productRewardDescriptions = productDetails.AsRewardDescriptionList();
        // Sorting happens before filtering, and Where keeps that order, so the table rows stay
        // sorted.
        productRewardDescriptions.Sort(new RewardDescriptionComparer(true));
        productRewardDescriptions = productRewardDescriptions.Where(rd => Reward.CanPreview(rd.rewardType)).ToList();
        tableView.dataSource = this;
    }

    public override void OnShow() {
        base.OnShow();

        
        headerText.text = productDetails.IsHighlightOnly ? (string)new LocalizedString("Limited Time Offer!") : (string)new LocalizedString("Heck Of A Deal!");

        // attempt to load the background asset
        if (!string.IsNullOrEmpty(productDetails.backgroundAsset)) {
            // If the tile fails to load (null sprite), the title text is forced visible even for
            // products whose title is drawn in the background.
            AssetStore.Instance.GetAssetAsync(
                this, AssetStore.GetAssetName(AssetChannel.Store, "Tile",
                                              productDetails.backgroundAsset), (Sprite sprite) => {
                                                  if (sprite != null) {
                                                      titleImage.overrideSprite = sprite;
                                                  }
                                                  else {
                                                      UpdateTitle(true);
                                                  }
                                              });
        }

        // Runs before the async tile result, so a later forced call can reveal a title hidden
        // here.
        UpdateTitle();

        timerText.textView.text = productDetails.productDescription;
        // The countdown is used only for highlight-only promos that have an end time. When it
        // expires, OnTimerFinished closes the modal.
        if (productDetails != null && productDetails is AbstractPromoProductDetails) {
            var promoDetails = productDetails as AbstractPromoProductDetails;
            if (promoDetails.IsHighlightOnly && promoDetails.promoEndDateTime != null) {
                timerText.StartTicking(promoDetails.promoEndDateTime.Value, new LocalizedString("Now"));
                timerText.OnTimerFinishedAction += OnTimerFinished;
            }
        }

        if (productDetails.valueBadge != null) {
            buyButtonText.text = string.Format((string)new LocalizedString("Now {0}!"), KrakenUtility.FormatCurrency(productListing.price));

            // The original price is derived by StoreService from the listing price and the
            // valueBadge value, then shown struck through.
            var original = StoreService.GetPriceMultiple(productListing.price, productDetails.valueBadge.Value);
            strikeText.text = KrakenUtility.FormatCurrency(original);
            strikeTextContainer.gameObject.SetActive(true);
        }
        else {
            buyButtonText.text = KrakenUtility.FormatCurrency(productListing.price);
            strikeTextContainer.gameObject.SetActive(false);
        }

        tableView.ReloadData();
    }

    public override void OnHide() {
        base.OnHide();

        // Drops asset requests registered under this modal, so late tiles are not applied.
        AssetStore.Instance.ClearQueriedAssets(this);
    }

    #endregion

    #region Action Functions

    /// <summary>
    /// The title is shown when it is not part of the background art or when forced. Its vertical
    /// gradient runs top to bottom from two RGB integers in the product details.
    /// </summary>
    public void UpdateTitle(bool forceShow = false) {
        // attempt to load the title gradient
        if (!productDetails.titleInBackground || forceShow) {
            title.text = productDetails.productName;

            var topColor = JALMELIO.Utility.ColorUtility.CreateFromRGBInt(productDetails.titleTopColor);
            var bottomColor = JALMELIO.Utility.ColorUtility.CreateFromRGBInt(productDetails.titleBottomColor);

            // Clearing the preset lets the vertex gradient set on the next line take effect.
            title.colorGradientPreset = null;
            title.colorGradient = new TMPro.VertexGradient(topColor, topColor, bottomColor, bottomColor);
            title.gameObject.SetActive(true);
        }
        else {
            title.gameObject.SetActive(false);
        }
    }

    #endregion

    #region Callback Functions

    public void OnTimerFinished() {
        OnBack();
    }
    #endregion

    #region Table View Functions

    public int GetNumberOfRowsForTableView(Tacticsoft.TableView tableView) {
        return productRewardDescriptions.Count;
    }

    /// <summary>
    /// Every row uses the prefab's height.
    /// </summary>
    public float GetHeightForRowInTableView(Tacticsoft.TableView tableView, int row) {
        // calculate the size of the panel
        var panelRect = listItemPrefab.transform as RectTransform;

        return panelRect.rect.height;
    }

    public Tacticsoft.TableViewCell GetCellForRowInTableView(Tacticsoft.TableView tableView, int row) {
        // Reuses a pooled cell when the table has one and instantiates the prefab only when none
        // is free.
        var cell = tableView.GetReusableCell(listItemPrefab.reuseIdentifier) as StoreItemContentsItemController;

        if (cell == null) {
            cell = Instantiate(listItemPrefab);
            cell.name = "StoreItemContentsDialogItemCell";
        }

        cell.Setup(productRewardDescriptions[row]);

        return cell;
    }

    public void OnBuyClicked() {
        // Disabled while the purchase runs, to prevent a second buy. It is re-enabled only if the
        // purchase fails.
        buyButton.Actionable = false;
        StoreService.BuyProduct(this.gameObject, productDetails,
                                (RewardCollectingPacket data) => {
                                },
                                (bool successful) => {
                                    if (successful) {
                                        KrakenScreenController.Instance.HideModal<StoreItemModalController>(true);
                                        Singleton<StoreStore>.Instance.Refresh();
                                    } else {
                                        buyButton.Actionable = true;
                                    }

                                });
    }

    #endregion
}
