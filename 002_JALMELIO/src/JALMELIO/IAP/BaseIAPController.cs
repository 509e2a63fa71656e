using UnityEngine;
using System.Collections.Generic;

using JALMELIO.Utility;
using Prime31;


namespace JALMELIO.IAP
{
	/// <summary> This base controller provides IAP support for iOS and Android; subclass this in order to implement your own products and game logic. </summary>
	/// <remarks> Implements the singleton(ish) pattern. </remarks>
	public class BaseIAPController : SingletonBehaviour<BaseIAPController>
	{
		public enum ErrorCodes
		{
			ANDROID_REMOTE_EXCEPTION					= -1001,
			ANDROID_BAD_RESPONSE						= -1002,
			ANDROID_VERIFICATION_FAILED					= -1003,
			ANDROID_SEND_INTENT_FAILED					= -1004,
			
			/// <summary> This can also occur if the Android "Test Item" has already been purchased. </summary>
			ANDROID_USER_CANCELLED						= -1005,
			ANDROID_UNKNOWN_PURCHASE_RESPONSE			= -1006,
			ANDROID_MISSING_TOKEN						= -1007,
			ANDROID_UNKNOWN_ERROR						= -1008,
			ANDROID_SUBSCRIPTIONS_NOT_AVAILABLE			= -1009,
			ANDROID_INVALID_CONSUMPTION					= -1010,
			ANDROID_SUBSCRIPTION_UPDATE_NOT_AVAILABLE	= -1011,
			
			ANDROID_SERVICE_UNAVAILABLE					= -6000,
		};


		[Header("Platform-specific Configuration")]
		public AndroidIAPDelegateConfig androidConfig;
		public IOSIAPDelegateConfig iOSConfig;


		private string logPrefix;

		private IIAPUIDelegate uiController;
		private IIAPDelegate currentPlatformDelegate = new UnsupportedIAPDelegate();
		
		private bool billingSupported { get { return currentPlatformDelegate.billingSupported; } }




		protected virtual void Awake()
		{
			this.logPrefix = Logging.GetLogPrefix(this);

			this.currentPlatformDelegate = this.CreatePlatformDelegate();
			this.uiController = this.CreateUIDelegate();
		}

		protected virtual void Start()
		{
			BaseIAPDelegateConfig config = null;
#if UNITY_ANDROID
			config = androidConfig;
#elif UNITY_IOS
			config = iOSConfig;
#endif
			// A controller that always bills through Google Play (the game's) takes its config on any platform.
			if (this.currentPlatformDelegate is AndroidIAPDelegate)
				config = androidConfig;

			this.currentPlatformDelegate.Initialize(config, this.uiController);


			Logging.Log("{0}: Registering purchase observers", logPrefix);
			this.currentPlatformDelegate.StartObservation();
		}


		protected override void OnDestroy()
		{
			Logging.Log("{0}: Unregistering purchase observers", logPrefix);
			this.currentPlatformDelegate.StopObservation();

			base.OnDestroy();
		}


		protected virtual IIAPDelegate CreatePlatformDelegate()
		{
#if UNITY_ANDROID
			return new AndroidIAPDelegate();
#else
			return new UnsupportedIAPDelegate();
#endif
		}

		protected virtual IIAPUIDelegate CreateUIDelegate()
		{
			return new BaseIAPUIDelegate();
		}



		/// <summary> Requests information about product data from the App Store. </summary>
		/// <param name="productIdentifiers"> An array of NSString objects, in which each string is a product identifier for a product the application wishes to sell through the In App Purchase API. </param>
		/// <param name="completionHandler"> An action handler that is called when the purchase request ends. </param>
		/// <remarks> {@see:http://developer.apple.com/library/ios/#DOCUMENTATION/StoreKit/Reference/SK_Product_Classes_Reference/SK_Product_Classes_Reference.pdf} </remarks>
		public void RequestProductData(string[] productIdentifiers, RequestProductDataCompletionHandler completionHandler)
		{
			Logging.Log("{0}: Requesting IAP product data", logPrefix);

            if (!this.billingSupported)
				completionHandler(new List<IAPProduct>());
			else
				this.currentPlatformDelegate.RequestProductData(productIdentifiers, completionHandler);
		}


		public void PurchaseConsumableProduct(GameObject caller, string productId, PurchaseCompletionHandler completionHandler = null)
		{
			Logging.Log("{0}: Purchase consumable product: {1}", logPrefix, productId);

			this.uiController.PrePurchase(caller);

			PurchaseCompletionHandler wrappedCompletionHandler = completionHandler != null
				? (PurchaseCompletionHandler)delegate(bool successful, int errorCode, string error) {
					this.GetDefaultPurchaseCompleteCallback(caller)(successful, errorCode, error);
					completionHandler(successful, errorCode, error);
				}
				: this.GetDefaultPurchaseCompleteCallback(caller);

			if (!this.billingSupported)
				wrappedCompletionHandler(false, 0, "Purchasing is not supported or initialized.  Please try again later.");
			else
				this.currentPlatformDelegate.PurchaseConsumableProduct(productId, wrappedCompletionHandler);
		}

		private PurchaseCompletionHandler GetDefaultPurchaseCompleteCallback(GameObject caller)
        {
            return delegate(bool successful, int errorCode, string error) {
            	Logging.Log("Purchase Complete Callback: Successful: {1} errorCode: {2} error: {3}", logPrefix, successful, errorCode, error);
            	
				this.uiController.PostPurchase(caller);


                if (!successful)
                {
                    // Don't notify the user of overlay cancellations.
                    if (Application.platform != RuntimePlatform.Android || errorCode != (int)ErrorCodes.ANDROID_USER_CANCELLED)
                        this.uiController.ShowErrorMessage(error);
                }
            };
        }
	}
}
