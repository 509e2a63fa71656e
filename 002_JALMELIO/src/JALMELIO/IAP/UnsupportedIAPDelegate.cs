/*
 * A do-nothing platform delegate whose billingSupported is always false, so the controller answers
 * requests itself.
 */
namespace JALMELIO.IAP
{
	public class UnsupportedIAPDelegate : IIAPDelegate
	{
		public void Initialize(BaseIAPDelegateConfig config, IIAPUIDelegate uiController) { }

        public void StartObservation() { }
        public void StopObservation() { }

        /// <summary>
        /// Never calls completionHandler; the controller avoids this path while billing is
        /// unsupported.
        /// </summary>
        public void RequestProductData(string[] productIdentifiers, RequestProductDataCompletionHandler completionHandler) { }
       
        public void PurchaseConsumableProduct(string productId, PurchaseCompletionHandler completionHandler) { }


        public bool billingSupported { get { return false; } }
    }
}
