/*
 * Carries out the UI side of purchases. It shows and hides an activity indicator around a
 * purchase, plays the purchase sound, shows errors in an alert modal, and opens a chest-reveal
 * modal for delivered rewards.
 */
using UnityEngine;
using JALMELIO.Extension;

public class IAPUIDelegate : IIAPUIDelegate
{
    private double suppressResumeConnectionTimeout;

    public IAPUIDelegate(double suppressResumeConnectionTimeout)
    {
        this.suppressResumeConnectionTimeout = suppressResumeConnectionTimeout;
    }

    public void PrePurchase(GameObject caller)
    {
        ActivityIndicatorController.StartActivityIndicator(caller);
        AudioController.Instance.PlayInterfaceStorePurchaseIap();
    }

    public void PostPurchase(GameObject caller)
    {
        ActivityIndicatorController.StopActivityIndicator(caller);
    }

    public void ShowErrorMessage(string errorMessage)
    {
        KrakenScreenController.Instance.ShowAlertModal("Ooops", errorMessage);
    }

    public void ShowRewardAnimations(ExternalStorePurchaseResult purchaseResult)
    {
        string assetPath = "Default_Chest";
        
        // When several products have cached details, the last one in the list decides the asset.
        // If none is cached, "Default_Chest" stays.
        for (int i = 0; i < purchaseResult.productIds.Count; i++)
        {
            string productId = purchaseResult.productIds[i];
            // GetValueOrNull lets a product missing from the cache be skipped instead of throwing.
            AbstractProductDetails productDetails = Singleton<StoreStore>.Instance.allProductDetailsCache.GetValueOrNull(productId);
            if (productDetails != null)
            {
                assetPath = productDetails.revealAsset;
            }
        }

        // The modal opens only when the server returned collected rewards. Delivered product ids
        // alone are not enough.
        if (purchaseResult.collectedRewards.Count > 0)
        {
            KrakenScreenController.Instance.ShowModal<ChestRevealModalController>(assetPath, purchaseResult);
        }
    }
}
