/*
 * A modal shown when the player lacks jewels or resources. Setup parses a StoreType from args[0].
 * Jewel mode needs exactly one argument and shows items[0] with a store link. Resource mode needs
 * eight and shows items[1] with a purchase button, target amounts and callbacks. While shown, it
 * observes the displayed resources, reprices the shortfall and hides itself once nothing is
 * missing. The purchase and close handlers clear their callback before invoking it, so each runs
 * once.
 */
using JALMELIO.Utility;
using JALMELIO.Extension;
using JALMELIO.Observation;
using Kraken.Utility;
using System;
using UnityEngine;
using UnityEngine.UI;

public class StoreModalController : KrakenModalController {
    #region Internal Data Types

    public enum StoreType : int {
        NONE,
        JEWEL,
        RESOURCE
    }

    [Serializable]
    public class StoreModalItem {
        public Sprite icon;
        public string titleText;
        public string messageText;
        public Color titleColor;
    }

    #endregion

    #region Member Variables

    // common
    public Text title;

    public Text message;

    public Image icon;

    public Button storeButton;

    public Button purchaseButton;

    public Text purchaseText;

    // store modal items
    public StoreModalItem[] items;

    // parameters collected from Setup
    private StoreType storeType;

    private bool hideMenusOnPurchase;

    private PurchaseButtonCallback purchaseCallback;

    private int purchasePrice;

    private PurchaseButtonCallback cancelCallback;

    // used for monitoring updates
    private AbstractTimerTracker tracker;

    private int targetGoldAmount;

    private int targetFoodAmount;

    private int targetStoneAmount;

    private int targetEventAmount;
    #endregion

    #region Controller Implementation

    public override void Setup(params object[] args) {
        int argCount = args.Length;

        if (argCount <= 0) {
            Logging.LogError(
                "{0}: at least 1 parameter expected [(StoreType) storeType, ...], got {1}",
                Logging.GetLogPrefix(this), argCount);
            return;
        }

        // Works on the string form, so enum names and numbers both parse. For example, 2 becomes
        // "2", which is RESOURCE, while "5" yields an undefined value that falls to default.
        storeType = (StoreType)Enum.Parse(typeof(StoreType),
                                          args[0].ToString());
        switch (storeType) {
        case StoreType.JEWEL:
            if (argCount != 1) {
                Logging.LogError(
                    "{0}: 1 parameter expected [(StoreType) storeType], got {1}",
                    Logging.GetLogPrefix(this), argCount);
            }
            else {
                SetupJewelModal();
            }

            break;
        case StoreType.RESOURCE:
            if (argCount != 8) {
                Logging.LogError(
                    "{0}: 8 parameters expected [(StoreType) storeType, (int) res1Amount, (int) res2Amount, (int) res3Amount, (int) res3Amount, (bool) hideMenusOnPurchase, (PurchaseButtonCallback) successCallback, (PurchaseButtonCallback) failureCallback], got {1}",
                    Logging.GetLogPrefix(this), argCount);
            }
            else {
                SetupResourcesModal(
                    Convert.ToInt32(args[1]), Convert.ToInt32(args[2]),
                    Convert.ToInt32(args[3]), Convert.ToInt32(args[4]),
                    Convert.ToBoolean(args[5]),
                    (PurchaseButtonCallback)args[6],
                    (PurchaseButtonCallback)args[7]);
            }

            break;
        // NONE or an undefined value is logged and reset to NONE.
        default:
            Logging.LogError("{0}: Invalid StoreType value",
                             Logging.GetLogPrefix(this));
            storeType = StoreType.NONE;
            break;
        }
    }

    public override void OnShow() {
        base.OnShow();

        // Observation lasts from show to hide. OnHide removes it.
        Singleton<ResourceStore>.Instance.displayedResources.Observe(OnOwnedResourcesUpdate);
    }

    public override void OnHide() {
        Singleton<ResourceStore>.Instance.displayedResources.RemoveObservation(OnOwnedResourcesUpdate);

        // Resets the mode and targets, so late resource updates after hiding do nothing.
        storeType = StoreType.NONE;
        targetGoldAmount = -1;
        targetFoodAmount = -1;
        targetStoneAmount = -1;
        targetEventAmount = -1;

        base.OnHide();
    }

    #endregion

    #region Store Implementation

    /// <summary>
    /// Only resource mode reacts to changes in owned resources.
    /// </summary>
    private void OnOwnedResourcesUpdate() {
        if (storeType == StoreType.RESOURCE) {
            UpdatePurchaseResources();
        }
    }

    public void SetupJewelModal() {
        // Jewel mode always uses items[0] and resource mode items[1], so the inspector array needs
        // both.
        var item = items[0];

        title.text = item.titleText;
        title.color = item.titleColor;

        message.text = item.messageText;

        icon.sprite = item.icon;

        storeButton.gameObject.SetActive(true);
        purchaseButton.gameObject.SetActive(false);

        // Clears only purchaseCallback. cancelCallback keeps whatever the last resource Setup
        // stored.
        purchaseCallback = null;

        AudioController.Instance.PlayNotificationLowJewel();
    }

    public void SetupResourcesModal(
        int res1Amount, int res2Amount, int res3Amount, int res4Amount,
        bool hideMenusOnPurchase, PurchaseButtonCallback successCallback,
        PurchaseButtonCallback failureCallback) {
        this.hideMenusOnPurchase = hideMenusOnPurchase;
        
        var item = items[1];

        title.text = item.titleText;
        title.color = item.titleColor;

        message.text = item.messageText;

        icon.sprite = item.icon;

        storeButton.gameObject.SetActive(false);
        purchaseButton.gameObject.SetActive(true);

        targetGoldAmount = res1Amount;
        targetFoodAmount = res2Amount;
        targetStoneAmount = res3Amount;
        targetEventAmount = res4Amount;

        purchaseCallback = successCallback;
        cancelCallback = failureCallback;

        // Computed right away, so the price text is filled before showing. If nothing is missing,
        // the modal is hidden immediately.
        UpdatePurchaseResources();

        AudioController.Instance.PlayNotificationLowRes();
    }

    private void UpdatePurchaseResources() {
        // displayedResources indices 1 to 4 hold gold, food, stone and event amounts. The
        // shortfall is rounded up. For example, target 500 and owned 320.5 give 179.5, which
        // becomes 180.
        var goldAmountNeeded =
            Mathf.CeilToInt(targetGoldAmount - Singleton<ResourceStore>.Instance.displayedResources[1].amount);
        
        var foodAmountNeeded =
            Mathf.CeilToInt(targetFoodAmount - Singleton<ResourceStore>.Instance.displayedResources[2].amount);
        
        var stoneAmountNeeded =
            Mathf.CeilToInt(targetStoneAmount - Singleton<ResourceStore>.Instance.displayedResources[3].amount);

        var eventAmountNeeded =
            Mathf.CeilToInt(targetEventAmount - Singleton<ResourceStore>.Instance.displayedResources[4].amount);

        // Pricing happens when any resource is short. The other shortfalls are passed unchanged
        // even when zero or negative, such as -100 for target 500 and owned 600.
        if (goldAmountNeeded > 0 || foodAmountNeeded > 0 || stoneAmountNeeded > 0 || eventAmountNeeded > 0) {
            purchasePrice = Singleton<ConfigStore>.Instance
                                                   .GetResourcesPrice(
                                                       goldAmountNeeded, foodAmountNeeded,
                                                       stoneAmountNeeded, eventAmountNeeded);

            purchaseText.text = string.Format((string)new LocalizedString("Purchase for {0}"), 
                                                      KrakenUtility.FormatDecimal(purchasePrice, KrakenUtility.NameOfNumber.NONE, false)
                                                     );
        }
        else {
            // Closes once every target is met, for example after resources arrive. No callback
            // runs in that case.
            KrakenScreenController.Instance.HideModal<StoreModalController>(false);
        }
    }

    #endregion

    #region Callback Functions

    public void OnStoreButtonClicked() {
        // Hiding resets storeType (OnHide), so the offer's type is read first.
        StoreType shownType = storeType;
        KrakenScreenController.Instance.HideModals();
        KrakenScreenController.Instance.HideDialogs();
        
        if (shownType == StoreType.JEWEL) {
            StoreService.StoreLink(StoreMenuController.Tab.Jewel);
        }
        else {
            StoreService.StoreLink();
        }
    }

    // For Resource Modal Only
    public void OnPurchaseButtonClicked() {
        // Taken and cleared before hiding, so a repeated click cannot run the callback twice.
        var callback = purchaseCallback;
        purchaseCallback = null;

        // hideMenusOnPurchase, from Setup, decides between hiding every screen and only this
        // modal.
        if (hideMenusOnPurchase) {
            KrakenScreenController.Instance.HideAll();
        }
        else {
            KrakenScreenController.Instance.HideModal<StoreModalController>(false);
        }

        if (callback != null) {
            callback();
        }
    }

    public void OnCloseButtonClicked() {
        // The modal is hidden first. The cancel callback is then taken and cleared, so it runs at
        // most once.
        KrakenScreenController.Instance.HideModal<StoreModalController>(false);

        var callback = cancelCallback;
        cancelCallback = null;
        
        if (callback != null) {
            callback();
        }
    }
    #endregion
}
