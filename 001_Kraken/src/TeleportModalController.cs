/*
 * Shows an item with the user's quantity, a Use button and an optional Buy button priced in
 * points. Setup looks up the item, fills the text and icon, and sets the quantity. While the modal
 * is shown, observers on the item count and the points balance keep the buttons current. Use
 * invokes the callback passed to Setup, and a successful purchase invokes the same callback.
 */
using System;
using JALMELIO;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TeleportModalController : KrakenModalController  {
    public Sprite teleportIcon;
    public Sprite shield8Icon;
    public Sprite shield24Icon;

    public Image icon;
    public Text titleText;
    public Text quantityText;
    public Text descriptionText;

    public ButtonStyleController useButton;
    public ButtonStyleController buyButton;
    public Text buyText;

    private CounterUnit item;
    private int quantity;

    private UseItemCallback callback;

    public delegate void UseItemCallback();

    public override void Setup(params object[] args) {
        if (args.Length != 2) {
            Logging.LogError("{0}: 2 parameters expected [(int) itemId, (UseItemCallback) callback], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }

        // Convert.ToInt32 accepts the id boxed as any numeric type, not only as an int.
        int itemId = Convert.ToInt32(args[0]);
        callback = args[1] as UseItemCallback;

        item = Singleton<TechTreeStore>.Instance.techTree.items[itemId];

        titleText.text = item.name;
        descriptionText.text = item.description;
        buyText.text = KrakenUtility.FormatDecimal(item.pointsCost, KrakenUtility.NameOfNumber.NONE);

        // Three specific item ids each pick one of the serialized sprites; any other id leaves the
        // icon empty.
        if (itemId == 1901000001) {
            icon.sprite = teleportIcon;
        } else if (itemId == 2871) {
            icon.sprite = shield8Icon;
        } else if (itemId == 2872) {
            icon.sprite = shield24Icon;
        } else {
            icon.sprite = null;
        }

        // An item that has no entry in the user's items shows a quantity of 0.
        if (Singleton<ItemStore>.Instance.userItems.ContainsKey(itemId)) {
            OnUserItemUpdate(null, Singleton<ItemStore>.Instance.userItems[itemId]);
        } else {
            SetItemQuantity(0);
        }
    }

    public override void OnShow() {
        base.OnShow();
        // Both observers are removed in OnHide with the same keys and handlers.
        Singleton<ItemStore>.Instance.userItems.ObserveKey(item.id, OnUserItemUpdate);
        Singleton<BankStore>.Instance.bankAccountAmounts.ObserveKey((int)ProtocolConstants.AccountType.POINTS, OnPointsUpdate);
    }

    public override void OnHide() {
        Singleton<ItemStore>.Instance.userItems.RemoveObservationOnKey(item.id, OnUserItemUpdate);
        Singleton<BankStore>.Instance.bankAccountAmounts.RemoveObservationOnKey((int)ProtocolConstants.AccountType.POINTS, OnPointsUpdate);

        base.OnHide();
    }

    public void OnUserItemUpdate(UserCounterUnit oldValue, UserCounterUnit newValue) {
        SetItemQuantity(newValue.count);
    }

    public void OnPointsUpdate(int oldValue, int newValue) {
        // Acts only when the modal is active, the user holds none of the item and the item has a
        // points price. The current balance is read from the store rather than taken from
        // newValue.
        if (gameObject.activeSelf && quantity <= 0 && item.pointsCost > 0) {
            buyButton.interactable = Singleton<BankStore>.Instance.bankAccountAmounts[(int)ProtocolConstants.AccountType.POINTS] >= item.pointsCost;
        }
    }

    private void SetItemQuantity(int quantity) {
        this.quantity = quantity;
        
        this.quantityText.text = String.Format(new LocalizedString("Quantity: {0}"), KrakenUtility.FormatDecimal(quantity, KrakenUtility.NameOfNumber.NONE));
        useButton.interactable = quantity > 0;
        // Buy is hidden for items with no points price. Otherwise it is enabled when the balance
        // covers the cost; for example, a cost of 100 with a balance of 80 leaves it disabled.
        buyButton.gameObject.SetActive(item.pointsCost > 0);
        buyButton.interactable = Singleton<BankStore>.Instance.bankAccountAmounts[(int)ProtocolConstants.AccountType.POINTS] >= item.pointsCost;
    }

    public void OnUseButtonClicked() {
        if (callback != null) {
            callback();
        }
    }

    public void OnBuyButtonClicked() {
        if (item == null) {
            return;
        }
        ActivityIndicatorController.StartActivityIndicator(gameObject, true);
        // Buys a single unit. On success the activity indicator stops and the same callback as Use
        // runs.
        PointsManager.BuyItem(item.id, 1, 
            delegate(JObject data) {
                ActivityIndicatorController.StopActivityIndicator(gameObject);
                if (callback != null) {
                    callback();
                }
            }, KrakenUtility.GetDefaultFailureCallback(gameObject));
    }
}
