/*
 * Connects the shared IAP delegate contract to the Google Play billing plugin. Initialize hands
 * the plugin the public key, and StartObservation and StopObservation add and remove the same nine
 * event handlers. Requests and purchases store their completion handler through the base class and
 * then call the plugin. Results arrive later through the event handlers, which invoke the stored
 * handler. Once billing is reported as supported, an inventory query finds purchases still in the
 * Purchased state and consumes them. Each kind of request has one stored handler, so a newer
 * request replaces the callback of one still pending.
 */
using System;
using System.Collections.Generic;

using JALMELIO.Utility;

using Prime31;


namespace JALMELIO.IAP
{
	/// <summary>
	/// Serializable lets Unity store this config as an inspector field on the controller.
	/// </summary>
	[Serializable]
	public class AndroidIAPDelegateConfig : BaseIAPDelegateConfig
	{
		/// <summary>
		/// Passed unchanged to GoogleIAB.init during Initialize.
		/// </summary>
		[UnityEngine.Tooltip("Public key from Google Play Developer Console, Services & APIs")]
		public string androidPublicKey;
	}


	/// <summary> Android platform-specific In-App-Purchase implementation.  </summary>
	public class AndroidIAPDelegate : BaseIAPDelegate
	{
		/// <summary>
		/// Null until the first successful inventory query, then replaced by each one.
		/// </summary>
		private List<GooglePurchase> previousPurchases;


		/// <summary>
		/// Starts false and becomes true only when the plugin raises billingSupportedEvent. The
		/// controller checks it before every request or purchase.
		/// </summary>
		public override bool billingSupported { get; protected set; }


		public override void Initialize(BaseIAPDelegateConfig config, IIAPUIDelegate uiController)
		{
			base.Initialize(config, uiController);

			// A config of another type throws here. A null config passes the cast but then fails
			// on the key access.
			AndroidIAPDelegateConfig androidConfig = (AndroidIAPDelegateConfig)config;
			GoogleIAB.init(androidConfig.androidPublicKey);
			if (config.debugMode)
				GoogleIAB.enableLogging(true);
			GoogleIAB.setAutoVerifySignatures(true);
		}


		/// <summary>
		/// The controller calls this after Initialize, so no plugin event is handled before the key
		/// is set.
		/// </summary>
		public override void StartObservation()
		{
			base.StartObservation();

			GoogleIABManager.billingSupportedEvent += BillingSupportedEvent;
			GoogleIABManager.billingNotSupportedEvent += BillingNotSupportedEvent;
			GoogleIABManager.queryInventorySucceededEvent += QueryInventorySucceededEvent;
			GoogleIABManager.queryInventoryFailedEvent += QueryInventoryFailedEvent;
			GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += PurchaseCompleteAwaitingVerificationEvent;
			GoogleIABManager.purchaseSucceededEvent += PurchaseSucceededEvent;
			GoogleIABManager.purchaseFailedEvent += PurchaseFailedEvent;
			GoogleIABManager.consumePurchaseSucceededEvent += ConsumePurchaseSucceededEvent;
			GoogleIABManager.consumePurchaseFailedEvent += ConsumePurchaseFailedEvent;
		}

		public override void StopObservation()
		{
			base.StopObservation();

			GoogleIABManager.billingSupportedEvent -= BillingSupportedEvent;
			GoogleIABManager.billingNotSupportedEvent -= BillingNotSupportedEvent;
			GoogleIABManager.queryInventorySucceededEvent -= QueryInventorySucceededEvent;
			GoogleIABManager.queryInventoryFailedEvent -= QueryInventoryFailedEvent;
			GoogleIABManager.purchaseCompleteAwaitingVerificationEvent -= PurchaseCompleteAwaitingVerificationEvent;
			GoogleIABManager.purchaseSucceededEvent -= PurchaseSucceededEvent;
			GoogleIABManager.purchaseFailedEvent -= PurchaseFailedEvent;
			GoogleIABManager.consumePurchaseSucceededEvent -= ConsumePurchaseSucceededEvent;
			GoogleIABManager.consumePurchaseFailedEvent -= ConsumePurchaseFailedEvent;
		}


		public override void RequestProductData(string[] productIdentifiers, RequestProductDataCompletionHandler completionHandler)
		{
			base.RequestProductData(productIdentifiers, completionHandler);

			// The result comes back through QueryInventorySucceededEvent or
			// QueryInventoryFailedEvent, which use the handler stored by the base call.
			GoogleIAB.queryInventory(productIdentifiers);
		}

		public override void PurchaseConsumableProduct(string productId, PurchaseCompletionHandler completionHandler)
		{
			base.PurchaseConsumableProduct(productId, completionHandler);

			// The outcome comes back through PurchaseSucceededEvent or PurchaseFailedEvent, which
			// use the handler stored by the base call above.
			GoogleIAB.purchaseProduct(productId, "purchase");
		}


		protected virtual void BillingSupportedEvent()
		{
			Logging.Log("{0}: Billing is supported", logPrefix);
			billingSupported = true;


			// Let's process any pending purchases
			this.ProcessUndeliveredPurchases();
		}

		protected virtual void BillingNotSupportedEvent(string error)
		{
			Logging.LogError("{0}: Billing is not supported: {1}", logPrefix, error);
		}

		/// <summary>
		/// This also runs for the empty-identifier query started by ProcessUndeliveredPurchases, so
		/// the last stored product-list handler receives that result as well.
		/// </summary>
		protected virtual void QueryInventorySucceededEvent(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
		{
			Logging.Log("{0}: Query inventory succeeded: {1}, {2}", logPrefix, purchases.Count, skus.Count);
			previousPurchases = purchases;

			
			List<IAPProduct> products = new List<IAPProduct>();
			foreach (var skuInfo in skus)
			{
				// Each SKU becomes one product, so three SKUs give a list of three.
				products.Add(new IAPProduct(skuInfo));
			}

			if (this.productListReceivedAction != null)
				this.productListReceivedAction(products);
		}

		protected virtual void QueryInventoryFailedEvent(string error)
		{
			Logging.LogError("{0}: Query inventory failed: {1}", logPrefix, error);

			// Null marks a failed query. The controller passes an empty list instead when billing
			// is unsupported.
			if (this.productListReceivedAction != null)
				this.productListReceivedAction(null);
		}


		/// <summary>
		/// Only logs; delivery waits for purchaseSucceededEvent.
		/// </summary>
		protected virtual void PurchaseCompleteAwaitingVerificationEvent(string purchaseData, string purchaseSignature)
		{
			Logging.Log("{0}: Purchase complete awaiting verification", logPrefix);
		}

		protected virtual void PurchaseSucceededEvent(GooglePurchase purchase)
		{
			Logging.Log("{0}: Purchase succeeded: {1}", logPrefix, purchase.productId);

			this.DeliverPurchase(purchase, this.purchaseCompletionAction);
		}

		protected virtual void PurchaseFailedEvent(string error, int errorCode)
		{
			Logging.LogError("{0}: Purchase error ({1}): {2}", logPrefix, errorCode, error);

			// An error code of -1005, the user cancelling, is not shown to the user by the
			// controller's default callback on Android.
			if (this.purchaseCompletionAction != null)
				this.purchaseCompletionAction(false, errorCode, error);
		}


        protected virtual void ConsumePurchaseSucceededEvent(GooglePurchase purchase)
        {
			Logging.Log("{0}: Purchase consumption succeeded: {1}", logPrefix, purchase.productId);
        }

        protected virtual void ConsumePurchaseFailedEvent(string error)
        {
			Logging.Log("{0}: Purchase consumption error: {1}", logPrefix, error);
        }


		protected virtual void ProcessUndeliveredPurchases()
		{
			Logging.Log("{0}: Processing undelivered purchases", logPrefix);

			// Subscribing before the query ensures the result is not missed. The handler removes
			// itself on the first success.
			GoogleIABManager.queryInventorySucceededEvent += ProcessUndeliveredPurchasesAfterQueryInventorySucceeded;

			// No SKU details are requested, but existing purchases still come back.
			GoogleIAB.queryInventory(new string[0]);
		}

		private void ProcessUndeliveredPurchasesAfterQueryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> productInfo)
		{
			Logging.Log("{0}: {1} purchases pending", logPrefix, purchases.Count);

			GoogleIABManager.queryInventorySucceededEvent -= ProcessUndeliveredPurchasesAfterQueryInventorySucceeded;


			// For example, if two of five purchases are Purchased, only those two are delivered.
			var pending = purchases.FindAll(purchase => purchase.purchaseState == GooglePurchase.GooglePurchaseState.Purchased);
			foreach (var p in pending)
			{
				// There is no caller here, so PostPurchase is not called and a failure only shows
				// an error message.
				this.DeliverPurchase(p, delegate(bool successful, int errorCode, string error) {
					if (!successful)
						this.uiController.ShowErrorMessage(error);
				});
			}
		}

		protected virtual void DeliverPurchase(GooglePurchase purchase, PurchaseCompletionHandler completionHandler = null)
		{
			// Consumption is requested and success (0, null) is reported at once. The consume
			// events that follow only log.
			GoogleIAB.consumeProduct(purchase.productId);

			if (completionHandler != null)
				completionHandler(true, 0, null);
		}
	}
}
