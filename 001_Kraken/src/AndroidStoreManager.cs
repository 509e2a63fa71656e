/*
 * Sends the two Android store requests to the server: one lists products and one submits a
 * purchase. Both send the application's BundleId as package_name, and both pass false as an extra
 * final argument to the remote client.
 */
#region Using Directives

using System.Collections.Generic;
using JALMELIO;
using Newtonsoft.Json.Linq;

#endregion

public class AndroidStoreManager : BaseManager 
{
    public AndroidStoreManager()
    {
    }

    #region Methods

    /// <summary>
    /// activateHighlight is sent to the server as a plain boolean.
    /// </summary>
    public static void GetProducts(bool activateHighlight, RemoteSuccessCallback<GetProductsPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object>
        {
            {"package_name", KrakenApplication.Instance.BundleId},
            {"activate_highlight", activateHighlight}
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/android/get_products/", parameters, Wrap(success), failure, retry, false);
    }

    /// <summary>
    /// signedData and signature are forwarded unchanged, with no check or decoding here.
    /// </summary>
    public static void PurchaseProduct(string signedData, string signature, RemoteSuccessCallback<ExternalStorePurchaseResult> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var parameters = new Dictionary<string, object>
        {
            {"package_name", KrakenApplication.Instance.BundleId},
            {"signed_data", signedData},
            {"signature", signature}
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/android/purchase_product/", parameters, Wrap(success), failure, retry, false);
    }

    #endregion
}
