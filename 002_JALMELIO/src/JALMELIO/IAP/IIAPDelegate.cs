/*
 * In-app purchase backend: initialize it with a config and a UI delegate, start or stop
 * observation, then request product data and buy consumables, with results delivered through the
 * two completion delegates.
 */
using System.Collections.Generic;
using Prime31;

namespace JALMELIO.IAP
{
	public interface IIAPDelegate
	{
		bool billingSupported
		{
			get;
		}

		void Initialize(BaseIAPDelegateConfig config, IIAPUIDelegate uiController);

		void StartObservation();

		void StopObservation();

		void RequestProductData(string[] productIdentifiers, RequestProductDataCompletionHandler completionHandler);

		void PurchaseConsumableProduct(string productId, PurchaseCompletionHandler completionHandler);
	}

	public delegate void RequestProductDataCompletionHandler(List<IAPProduct> results);

	public delegate void PurchaseCompletionHandler(bool successful, int errorCode, string error);
}
