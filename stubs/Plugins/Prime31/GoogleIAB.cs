// Stand-in for Prime31's Google In-App Billing plugin (GoogleIABManager, GoogleIAB) and the platform store behind it:
// billing answers unpaid. Billing is there, no product is owned, the products asked about that the store lists
// come back with the store's price and currency (one not listed comes back as nothing), and a purchase ends
// cancelled by the user; the answers come as the plugin's events on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace Prime31
{
    public class GoogleSkuInfo
    {
        public string title;
        public string price;
        public string type;
        public string description;
        public string productId;
        public string priceCurrencyCode;
    }

    public class GooglePurchase
    {
        public enum GooglePurchaseState
        {
            Purchased,
            Canceled,
            Refunded
        }

        public string productId;
        public string originalJson;
        public string signature;
        public GooglePurchaseState purchaseState;
    }

    /// <summary>A product as the store lists it.</summary>
    public class IAPProduct
    {
        public string productId;
        public string title;
        public string price;
        public string description;
        public string currencyCode;

        public IAPProduct(GoogleSkuInfo info)
        {
            productId = info.productId;
            title = info.title;
            price = info.price;
            description = info.description;
            currencyCode = info.priceCurrencyCode;
        }
    }

    public static class GoogleIABManager
    {
        public static event Action billingSupportedEvent;
        public static event Action<string> billingNotSupportedEvent;
        public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
        public static event Action<string> queryInventoryFailedEvent;
        public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
        public static event Action<GooglePurchase> purchaseSucceededEvent;
        public static event Action<string, int> purchaseFailedEvent;
        public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
        public static event Action<string> consumePurchaseFailedEvent;

        internal static void RaiseBillingSupported()
        {
            Raise(() => { if (billingSupportedEvent != null) billingSupportedEvent(); });
        }

        internal static void RaiseQueryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
        {
            Raise(() => { if (queryInventorySucceededEvent != null) queryInventorySucceededEvent(purchases, skus); });
        }

        internal static void RaiseQueryInventoryFailed(string error)
        {
            Raise(() => { if (queryInventoryFailedEvent != null) queryInventoryFailedEvent(error); });
        }

        internal static void RaisePurchaseFailed(string error, int response)
        {
            Raise(() => { if (purchaseFailedEvent != null) purchaseFailedEvent(error, response); });
        }

        internal static void RaiseConsumePurchaseFailed(string error)
        {
            Raise(() => { if (consumePurchaseFailedEvent != null) consumePurchaseFailedEvent(error); });
        }

        // The plugin's answers come back from the store service to the main thread on a later frame.
        private static void Raise(Action raise)
        {
            Engine.Post(raise);
        }
    }

    public static class GoogleIAB
    {
        // The billing helper's response code for a purchase the user cancelled.
        private const int UserCancelled = -1005;

        private static bool initialized;
        private static bool logging;

        /// <summary>The platform store's listing of the game's products: id, title, price and its currency.</summary>
        private static readonly GoogleSkuInfo[] storeListing =
        {
            new GoogleSkuInfo { productId = "jewels.pile", title = "Pile of Jewels", description = "100 jewels", type = "inapp", price = "$0.99", priceCurrencyCode = "USD" },
            new GoogleSkuInfo { productId = "bundle.starter", title = "Starter Chest", description = "Jewels and gold pouches for a new city", type = "inapp", price = "$4.99", priceCurrencyCode = "USD" },
        };

        /// <summary>Billing is there; the key only verifies a purchase's signature, and no purchase completes here.</summary>
        public static void init(string publicKey)
        {
            initialized = true;
            GoogleIABManager.RaiseBillingSupported();
        }

        public static void enableLogging(bool shouldEnable)
        {
            logging = shouldEnable;
        }

        public static void setAutoVerifySignatures(bool shouldVerify)
        {
            Log("auto verify signatures " + shouldVerify);
        }

        /// <summary>Owned purchases and listings of the skus: none are owned; each sku the store lists comes with its price.</summary>
        public static void queryInventory(string[] skus)
        {
            if (!initialized)
            {
                GoogleIABManager.RaiseQueryInventoryFailed("Billing is not initialized.");
                return;
            }
            Log("query inventory of " + (skus != null ? skus.Length : 0) + " skus");
            List<GoogleSkuInfo> listings = new List<GoogleSkuInfo>();
            foreach (string sku in skus ?? new string[0])
            {
                GoogleSkuInfo listed = Array.Find(storeListing, info => info.productId == sku);
                if (listed != null)
                {
                    listings.Add(new GoogleSkuInfo { productId = listed.productId, title = listed.title, description = listed.description, type = listed.type, price = listed.price, priceCurrencyCode = listed.priceCurrencyCode });
                }
            }
            GoogleIABManager.RaiseQueryInventorySucceeded(new List<GooglePurchase>(), listings);
        }

        /// <summary>No payment is taken here: the purchase ends as cancelled by the user.</summary>
        public static void purchaseProduct(string sku, string developerPayload)
        {
            if (!initialized)
            {
                GoogleIABManager.RaisePurchaseFailed("Billing is not initialized.", UserCancelled);
                return;
            }
            Log("purchase of " + sku + " cancelled");
            GoogleIABManager.RaisePurchaseFailed("User canceled.", UserCancelled);
        }

        public static void consumeProduct(string sku)
        {
            Log("consume " + sku + ": not owned");
            GoogleIABManager.RaiseConsumePurchaseFailed("Item not owned: " + sku);
        }

        private static void Log(string message)
        {
            if (logging)
            {
                Debug.Log("GoogleIAB: " + message);
            }
        }
    }
}
