using System;

using JALMELIO.Utility;


namespace JALMELIO.IAP
{
	/// <summary>
	/// Serializable so subclasses can be edited in the Unity inspector.
	/// </summary>
	[Serializable]
	public abstract class BaseIAPDelegateConfig
	{
		/// <summary>
		/// Hidden in the inspector; on Android, true turns on plugin logging.
		/// </summary>
		[UnityEngine.HideInInspector]
		public bool debugMode = false;
	}


	/// <summary> Base platform-specific In-App-Purchase implementation; native APIs will be invoked on iOS and Android platforms. </summary>
    public abstract class BaseIAPDelegate : IIAPDelegate
    {
        protected string logPrefix;
		protected BaseIAPDelegateConfig config;
		protected IIAPUIDelegate uiController;
		
		/// <summary>
		/// Only one handler of each kind is kept. A new request replaces the last one, even if that
		/// one is still waiting for a result.
		/// </summary>
		protected RequestProductDataCompletionHandler productListReceivedAction;
		protected PurchaseCompletionHandler purchaseCompletionAction;



        public virtual bool billingSupported { get; protected set; }


		/// <summary>
		/// Must run before StartObservation; it sets logPrefix for every later log line.
		/// </summary>
		public virtual void Initialize(BaseIAPDelegateConfig config, IIAPUIDelegate uiController)
		{
            this.logPrefix = Utility.Logging.GetLogPrefix(this);
			Utility.Logging.Log("{0}: Initializing", this.logPrefix);

			this.config = config;
			this.uiController = uiController;
		}

        public virtual void StartObservation()
        {
			Utility.Logging.Log("{0}: Registering purchase observers", this.logPrefix);
        }

        public virtual void StopObservation()
		{
			Utility.Logging.Log("{0}: Unregistering purchase observers", this.logPrefix);
		}



		/// <summary> Requests information about product data from the App Store. </summary>
		/// <param name="productIdentifiers">An array of NSString objects, in which each string is a product identifier for a product the application wishes to sell through the In App Purchase API.</param>
		/// <remarks> {@see:http://developer.apple.com/library/ios/#DOCUMENTATION/StoreKit/Reference/SK_Product_Classes_Reference/SK_Product_Classes_Reference.pdf} </remarks>
		public virtual void RequestProductData(string[] productIdentifiers, RequestProductDataCompletionHandler completionHandler)
		{
			// A null productIdentifiers array throws here.
			Logging.Log("{0}: Requesting product data: {1}", this.logPrefix, String.Join(", ", productIdentifiers));

			this.productListReceivedAction = completionHandler;
		}


		public virtual void PurchaseConsumableProduct(string productId, PurchaseCompletionHandler completionHandler)
		{
			Logging.Log("{0}: Purchase consumable product: {1}", this.logPrefix, productId);

			this.purchaseCompletionAction = completionHandler;
		}
    }
}
