/*
 * Connects Google Play purchases to the game server, with a Kraken-specific delivery step.
 * DeliverPurchase sends the purchase's original JSON and signature through
 * AndroidStoreManager.PurchaseProduct and waits for one of two callbacks. On success it consumes
 * the product, reports success, and may start reward animations. On failure it turns the response
 * into an error message and reports failure.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Prime31;
using JALMELIO.IAP;

public class AndroidIAPDelegate : JALMELIO.IAP.AndroidIAPDelegate
{
    protected override void DeliverPurchase(GooglePurchase purchase, PurchaseCompletionHandler completionHandler)
    {
        AndroidStoreManager.PurchaseProduct(
            purchase.originalJson,
            purchase.signature,
            delegate(ExternalStorePurchaseResult data)
            {
                JALMELIO.Utility.Logging.Log("{0}: Successfully delivered: {1}", logPrefix, purchase.productId);
                // The product is consumed only after the server confirms delivery. A failed
                // delivery therefore leaves the purchase unconsumed.
                GoogleIAB.consumeProduct(purchase.productId);
                if (completionHandler != null)
                {
                    // The completion handler is called before the reward UI is shown, so the
                    // purchase flow can finish regardless of the animation.
                    completionHandler(true, 0, null);
                }

                List<string> productIds;
                // A null server list becomes an empty list, so the Join in the log and the Count
                // check below never see null.
                if (data.productIds != null)
                {
                    productIds = data.productIds;
                }
                else
                {
                    productIds = new List<string>();
                }
                JALMELIO.Utility.Logging.Log(
                    "{0}: Finished transaction: {1}.  Products delivered by server: {2}",
                    logPrefix, purchase.productId, String.Join(", ", productIds.ToArray())
                );

                // When Count is above zero, data.productIds is the same non-null list, which
                // ShowRewardAnimations relies on when it iterates it.
                if (productIds.Count > 0 && this.uiController is IAPUIDelegate)
                {
                    IAPUIDelegate iapUIController = (IAPUIDelegate)this.uiController;
                    iapUIController.ShowRewardAnimations(data);
                }
            },
            delegate(JObject data, string error) 
            {
                // KrakenUtility.GetErrorMessage builds the message from the response body and the
                // raw error together, and the result replaces the incoming error.
                error = KrakenUtility.GetErrorMessage(data, error);
                JALMELIO.Utility.Logging.LogError(
                    "{0}: Failed to deliver purchase of {1}: {2}",
                    logPrefix, purchase.productId, error
                );
                if (completionHandler != null)
                {
                    completionHandler(false, 0, error);
                }
            }
        );
    }
}
