/*
 * Sends the Apple store requests to the server: one lists products and one submits a transaction
 * receipt, either as a new purchase or as a restore. Every call includes the application's
 * BundleId as bundle_id.
 */
#region Using Directives

using System.Collections.Generic;
using JALMELIO;
using Newtonsoft.Json.Linq;

#endregion

public class AppleAppStoreManager : BaseManager 
{
    public AppleAppStoreManager()
    {
    }

    #region Methods

    public static void GetProducts(bool activateHighlight, RemoteSuccessCallback<GetProductsPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object>
        {
            {"bundle_id", KrakenApplication.Instance.BundleId},
            {"activate_highlight", activateHighlight}
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/apple/get_products/", parameters, Wrap(success), failure, retry, false);
    }

    /// <summary>
    /// Shorthand for the overload below with restore set to false, so a plain purchase goes to the
    /// same endpoint.
    /// </summary>
    public static void PurchaseProducts(string transactionReceipt, RemoteSuccessCallback<AppleExternalStorePurchaseResult> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        PurchaseProducts(transactionReceipt, false, success, failure, retry);
    }

    /// <summary>
    /// The receipt string is forwarded as given. The restore flag is the only difference between a
    /// purchase request and a restore request.
    /// </summary>
    public static void PurchaseProducts(string transactionReceipt, bool restore, RemoteSuccessCallback<AppleExternalStorePurchaseResult> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object>
        {
            {"bundle_id", KrakenApplication.Instance.BundleId},
            {"transaction_receipt", transactionReceipt},
            {"restore", restore}
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/apple/purchase_products/", parameters, Wrap(success), failure, retry, false);
    }
    #endregion
}
