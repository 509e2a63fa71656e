/*
 * Fills a full-width store row for one app-store bundle. The row shows background art, the title
 * as text unless the art carries it, a tagline, the price with an optional struck-through higher
 * price, and a capped preview of the rewards. Setup fetches the native listing and borrows the
 * menu's shared reward item pool, then runs the title, cost and reward steps in turn.
 * StoreForReuse destroys the reward items and resets the row; it must run between binds because
 * the reward list is emptied only there.
 */
using Prime31;
using System;
using System.Collections.Generic;
using JALMELIO.UI;
using JALMELIO.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using ColorUtility = JALMELIO.Utility.ColorUtility;

public class StoreMenuSpecialBundleItemController : StoreMenuRowController {
    [Header("Product")]
    public Image background;
    public TMP_Text name;
    public GameObject taglineContainer;
    public TMP_Text tagline;
    public TMP_Text cost;
    public TMP_Text strikeCost;

    [Header("Rewards")]
    public GameObject clanGiftIcon;
    public LayoutGroup rewardLayoutGroup;
    public Sprite defaultRewardBackground;
    public TMP_Text moreLabel;

    /// <summary>
    /// Heights for a standard reward item and for the enlarged first item.
    /// </summary>
    [Header("Settings")]
    public float rewardItemHeight = 84f;
    public float largeRewardItemHeight = 112f;
    /// <summary>
    /// Total preview slots; when a clan gift is present, its icon takes one of them.
    /// </summary>
    public int maxRewardCount = 3;

    private AbstractProductDetails product;
    private IAPProduct listing;
    private ObjectPool rewardItemPool;
    private List<RewardItemController> rewardItems = new List<RewardItemController>();

    /// <summary>
    /// Fixed height; neither argument is read.
    /// </summary>
    public override float GetPreferredHeight(StoreSortingCategory category, AbstractPromoProductDetails product) {
        return 290;
    }

    public override void Setup(StoreSortingCategory category, AbstractPromoProductDetails product, StoreMenuController storeMenuController) {
        // The row expects an app-store product, and any other type throws InvalidCastException on
        // this cast.
        this.product = (AppStoreProductDetails)product;
        this.listing = Singleton<StoreStore>.Instance.nativeProducts[product.productId];
        this.rewardItemPool = storeMenuController.rewardItemPool;

        if (!String.IsNullOrEmpty(product.backgroundAsset)) {
            Sprite defaultSprite = AssetStore.Instance.GetAsset<Sprite>(this, AssetChannel.Store, "Tile", "SpecialBundle_Default");
            AssetStore.Instance.GetAssetAsync<Sprite>(this, AssetStore.GetAssetName(AssetChannel.Store, "Tile", product.backgroundAsset), (sprite) => {
                if (sprite != null) {
                    background.overrideSprite = sprite;
                }
                else {
                    // If the background image fails to load, the title appears as text even for
                    // products whose title would be drawn in the background.
                    UpdateTitle(forceShow: true);
                }
            }, defaultSprite);
        }

        // Applies the normal title rule now; the asset callback above may force the text on later.
        UpdateTitle();

        // Set the tagline visibility
        if (!String.IsNullOrEmpty(product.productTagline)) {
            tagline.text = product.productTagline;
            taglineContainer.SetActive(true);
        }
        else {
            taglineContainer.SetActive(false);
        }

        // Setup the cost and strike cost
        SetupCost();

        // Setup the reward items the player will receive on purchase
        SetupRewards();
    }

    private void SetupCost() {
        // Always include the base listing price
        cost.text = KrakenUtility.FormatCurrency(listing.price);

        // Only show the strikethrough price if the product has a value badge
        if (product.valueBadge != null) {
            try {
                //this may throw a 'Not implemented' error, so wrapping in a try catch
                string strike = StoreService.GetPriceMultiple(listing.price, product.valueBadge.Value);
                strikeCost.text = KrakenUtility.FormatCurrency(strike);
                strikeCost.gameObject.SetActive(true);
            }
            catch {
                strikeCost.gameObject.SetActive(false);
            }
        }
        else {
            strikeCost.gameObject.SetActive(false);
        }
    }

    private void SetupRewards() {
        List<RewardDescription> rewardDescs = product.AsRewardDescriptionList();
        rewardDescs.Sort(new RewardDescriptionComparer(reverseSortOrder: true));

        bool hasClanReward = false;
        foreach (RewardDescription reward in rewardDescs) {
            if (reward.rewardType == Reward.Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST
                || reward.rewardType == Reward.Type.CLAN_ONLY_SHARED_CLAN_CHEST) {
                hasClanReward = true;
                break;
            }
        }

        clanGiftIcon.SetActive(hasClanReward);
        // The clan gift icon uses up one slot, so with maxRewardCount 3 a bundle holding a clan
        // chest shows at most 2 reward items.
        int maxRewardsAvailable = hasClanReward ? maxRewardCount - 1 : maxRewardCount;

        moreLabel.gameObject.SetActive(false);
        for (int i = 0; i < rewardDescs.Count; i += 1) {
            RewardDescription reward = rewardDescs[i];
            // Rewards that can't be previewed take no slot.
            if (!Reward.CanPreview(reward.rewardType)) { continue; }

            RewardItemController item = rewardItemPool.GetObject<RewardItemController>();
            item.genericBackground.sprite = defaultRewardBackground;
            // Only index 0 of the sorted list, and only when there is no clan reward, gets the
            // large style without detail or amount; if that reward was skipped above, no item is
            // large.
            if (i == 0 && !hasClanReward) {
                item.Setup(reward, new RewardItemController.RewardDisplayStyle(
                    showDetail: false,
                    showAmount: false
                ));
                item.SetSize(largeRewardItemHeight);
                item.transform.SetParent(rewardLayoutGroup.transform, false);
            }
            else {
                item.Setup(reward);
                item.SetSize(rewardItemHeight);
                item.transform.SetParent(rewardLayoutGroup.transform, false);
            }
            rewardItems.Add(item);

            // rewardItems is cleared only by StoreForReuse, so the cap counts every item added
            // since then; reaching it shows the more label and stops the loop, e.g. after 3 items
            // when there is no clan reward.
            if (rewardItems.Count >= maxRewardsAvailable) {
                moreLabel.gameObject.SetActive(true);
                break;
            }
        }
    }

    public void UpdateTitle(bool forceShow = false) {
        // If we are suppose to draw the title as image make sure we draw it.
        if (!product.titleInBackground || forceShow) {
            name.text = product.productName;

            Color topColor = ColorUtility.CreateFromRGBInt(product.titleTopColor);
            Color bottomColor = ColorUtility.CreateFromRGBInt(product.titleBottomColor);
            // Clearing the preset lets the gradient assigned next take effect, because TextMeshPro
            // uses a preset in place of colorGradient while one is set.
            name.colorGradientPreset = null;
            name.colorGradient = new VertexGradient(topColor, topColor, bottomColor, bottomColor);
            name.gameObject.SetActive(true);
        }
        else {
            name.gameObject.SetActive(false);
        }
    }

    public void OnViewDetails() {
        KrakenScreenController.Instance.ShowDialog<StoreItemContentsDialogController>(product, listing);
    }

    public override void StoreForReuse() {
        background.overrideSprite = null;
        // The cost shows a localized placeholder until the next Setup sets the price.
        cost.text = (string)new LocalizedString("…");
        foreach (RewardItemController rewardItem in rewardItems) {
            // Each reward item is destroyed through its poolable object, and the list is then
            // emptied, so the next Setup starts its reward cap at zero.
            rewardItem.poolableObject.Destroy();
        }
        rewardItems.Clear();
    }
}
