/*
 * Gates each store entry point behind the store unfolding step and the storeEnabled config flag,
 * and shows an alert or the locked modal instead of the store when either check fails. BuyProduct
 * runs its checks in a fixed order: unfolding, a null product, TestFlight builds, the switch for
 * each purchase kind, promotion limits and end dates, and then the first listed cost against
 * jewels, resources or items. Only after these checks does it play the purchase sound and branch
 * to a server-side local purchase or a platform in-app purchase. CanPurchaseProduct checks a
 * similar set of conditions as a boolean and shows nothing. GetPriceMultiple rescales a formatted
 * price string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using JALMELIO.Extension;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using Prime31;
using UnityEngine;
using JALMELIO.UI;

public class StoreService
{
	/// <summary>
	/// Same contract as the research helper: returns true after showing the closed-store modal, and
	/// false when the store step is unfolded.
	/// </summary>
	private static bool ShowMissingStoreUnfoldingModal()
	{
		string step = UnfoldingStep.STORE;
		if (!UnfoldingService.IsUnfolded(step))
		{
			UnfoldingService.ShowMissingUnfoldingModal(
				step,
				1,
				/*Store Closed!*/new LocalizedString("Store Closed!"),
				/*Please check the forum for store opening info.*/new LocalizedString("Please check the forum for store opening info."),
				/*Store Closed!*/new LocalizedString("Store Closed!"));
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// The amount is used only in the fallback alert shown when the store is disabled; the jewel
	/// store modal itself opens with no amount.
	/// </summary>
	public static void JewelStoreLink(int amount)
	{
		if (!Singleton<ConfigStore>.Instance.storeEnabled)
		{
			string title = /*Insufficient Jewels*/new LocalizedString("Insufficient Jewels");
			string message = string.Format(
				/*You need {0} jewels to complete this action.*/new LocalizedString("You need {0} jewels to complete this action."),
				amount);
			KrakenScreenController.Instance.ShowAlertModal(title, message);
			return;
		}
		KrakenScreenController.Instance.ShowModal<StoreModalController>(StoreModalController.StoreType.JEWEL);
	}
	
	/// <summary>
	/// The four amounts map in order to GOLD, FOOD, STONE and EVENT in the fallback message; when
	/// the store is enabled, they, the hide flag and both callbacks go straight to the resource
	/// store modal.
	/// </summary>
	public static void ResourceStoreLink(
		int res1Amount=0,
		int res2Amount=0,
		int res3Amount=0,
		int res4Amount=0,
		bool hideMenusOnPurchase=false,
		PurchaseButtonCallback successCallback=null,
		PurchaseButtonCallback failureCallback=null)
	{
		if (!Singleton<ConfigStore>.Instance.storeEnabled)
		{
			string title = /*Insufficient Resources*/new LocalizedString("Insufficient Resources");
			List<string> resourceAmounts = new List<string>();
			// Only positive amounts are listed, so with res1Amount 500 and res3Amount 20 the
			// message names two entries joined by the localized " and "; with every amount zero
			// the list is empty and the sentence gets an empty string.
			if (res1Amount > 0)
			{
				resourceAmounts.Add(ResourceTypeExtension.FormatAmount(ResourceType.GOLD, KrakenUtility.FormatDecimal((long)res1Amount, KrakenUtility.NameOfNumber.NONE, false)));
			}
			if (res2Amount > 0)
			{
				resourceAmounts.Add(ResourceTypeExtension.FormatAmount(ResourceType.FOOD, KrakenUtility.FormatDecimal((long)res2Amount, KrakenUtility.NameOfNumber.NONE, false)));
			}
			if (res3Amount > 0)
			{
				resourceAmounts.Add(ResourceTypeExtension.FormatAmount(ResourceType.STONE, KrakenUtility.FormatDecimal((long)res3Amount, KrakenUtility.NameOfNumber.NONE, false)));
			}
			if (res4Amount > 0)
			{
				resourceAmounts.Add(ResourceTypeExtension.FormatAmount(ResourceType.EVENT, KrakenUtility.FormatDecimal((long)res4Amount, KrakenUtility.NameOfNumber.NONE, false)));
			}
			
			string message = string.Format(
				/*You need {0} to complete the action.*/new LocalizedString("You need {0} to complete the action."),
				string.Join(/* and */new LocalizedString(" and "), resourceAmounts.ToArray()));
			
			// failureCallback runs from the alert's callback argument; successCallback is never
			// used on this path.
			KrakenScreenController.Instance.ShowAlertModal(title, message, null, delegate
			{
				if (failureCallback != null)
				{
					failureCallback.Invoke();
				}
			});
			return;
		}
		KrakenScreenController.Instance.ShowModal<StoreModalController>(StoreModalController.StoreType.RESOURCE, res1Amount, res2Amount, res3Amount, res4Amount, hideMenusOnPurchase, successCallback, failureCallback);
	}
	
	public static void SpeedupStoreLink(AbstractTimerTracker tracker, bool useInventory, Action helpCallback, Action speedupCallback, Action purchaseCallback, Action cancelCallback = null)
	{
		if (!Singleton<ConfigStore>.Instance.storeEnabled)
		{
			// The tracker supplies its own title and message for when there is no store, and none
			// of the callbacks is invoked.
			KrakenScreenController.Instance.ShowAlertModal(tracker.SpeedupTitleNoIAP, tracker.SpeedupMessageNoIAP);
			return;
		}
		KrakenScreenController.Instance.ShowModal<SpeedupModalController>(tracker, useInventory, helpCallback, speedupCallback, purchaseCallback, cancelCallback);
	}
	
	public static void StoreLink()
	{
		if (ShowMissingStoreUnfoldingModal())
		{
			return;
		}
		
		// The unfolding check comes first, so a store that is both locked and disabled shows the
		// locked modal.
		if (!Singleton<ConfigStore>.Instance.storeEnabled)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				/*Not Available*/new LocalizedString("Not Available"),
				/*Purchases are not available at this time. Please check back later!*/new LocalizedString("Purchases are not available at this time. Please check back later!"));
			return;
		}
		
		KrakenScreenController.Instance.ShowMenu<StoreMenuController>();
	}
	
	/// <summary>
	/// Same checks as the StoreLink overload with no parameters, then opens the store menu on the
	/// given tab.
	/// </summary>
	public static void StoreLink(StoreMenuController.Tab tabIndex)
	{
		if (ShowMissingStoreUnfoldingModal())
		{
			return;
		}
		
		if (!Singleton<ConfigStore>.Instance.storeEnabled)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				/*Not Available*/new LocalizedString("Not Available"),
				/*Purchases are not available at this time. Please check back later!*/new LocalizedString("Purchases are not available at this time. Please check back later!"));
			return;
		}
		
		KrakenScreenController.Instance.ShowMenu<StoreMenuController>(tabIndex);
	}
	
	public static void ShowStoreItemModal(AppStoreProductDetails details)
	{
		// Returns silently for null details or for a product id with no entry in nativeProducts;
		// the modal needs both the details and the matching native product.
		if (details == null)
		{
			return;
		}
		
		IAPProduct iapProduct = Singleton<StoreStore>.Instance.nativeProducts.GetValueOrNull(details.productId);
		if (iapProduct == null)
		{
			return;
		}
		
		KrakenScreenController.Instance.ShowModal<StoreItemModalController>(details, iapProduct);
	}
	
	public static void BuyProduct(
		GameObject gameObject,
		AbstractProductDetails productDetails,
		Action<RewardCollectingPacket> localProductCallback,
		Action<bool> iapProductCallback)
	{
		if (ShowMissingStoreUnfoldingModal())
		{
			return;
		}
		
		// A null product is treated as an expired promotion, and the alert's callback also hides
		// the item contents dialog.
		if (productDetails == null)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				/*Promotion Expired!*/new LocalizedString("Promotion Expired!"),
				/*Sorry, time ran out on this promotion.  Look for newer promotions in the store!*/new LocalizedString("Sorry, time ran out on this promotion.  Look for newer promotions in the store!"), null, () =>
			{
				KrakenScreenController.Instance.HideDialog<StoreItemContentsDialogController>();
			});
			return;
		}
		
		// On TestFlight builds, in-app products are refused with an information alert, while
		// products paid with points still go on to the checks below.
		if (TestFlight.IsTestFlight() && productDetails is AppStoreProductDetails)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				/*Information*/new LocalizedString("Information"),
				/*Please contact us on Discord or playtest@studio.example.*/new LocalizedString("Please contact us on Discord or playtest@studio.example."));
			return;
		}
		
		if ( // Attempting to purchase something with points while those purhcases are disabled
			 (productDetails is LocalStoreProductDetails && !Singleton<ConfigStore>.Instance.storePointsPurchasesEnabled) ||
		     // Attempting te purchase something with IAP while those purchases are disabled
		     (productDetails is AppStoreProductDetails && !Singleton<ConfigStore>.Instance.storeIapPurchasesEnabled))
		{
			// The wording depends on whether the server configuration has IAP enabled at all, not
			// on which of the two switches blocked the purchase.
			if (!KrakenConfig.Instance.serverConfiguration.IAPEnabled)
			{
				KrakenScreenController.Instance.ShowAlertModal(
					/*Information*/new LocalizedString("Information"),
					/*Please contact us on Discord or playtest@studio.example.*/new LocalizedString("Please contact us on Discord or playtest@studio.example.")
				);
			}
			else
			{
				KrakenScreenController.Instance.ShowAlertModal(
					/*Try Again Later!*/new LocalizedString("Try Again Later!"),
					/*This product is not available right now.  Please try again later!*/new LocalizedString("This product is not available right now.  Please try again later!")
				);
			}
			return;
		}
		
		if (productDetails is AbstractPromoProductDetails)
		{
			AbstractPromoProductDetails promoProduct = (AbstractPromoProductDetails)productDetails;
			// The limit applies only when both counts are set; e.g. a count of 1 with a max of 1
			// stops the purchase.
			if (promoProduct.promoPurchaseCount != null && promoProduct.promoMaxPurchaseCount != null && promoProduct.promoPurchaseCount >= promoProduct.promoMaxPurchaseCount)
			{
				KrakenScreenController.Instance.ShowAlertModal(
					/*Already Purchased!*/new LocalizedString("Already Purchased!"),
					/*You have already purchased this promotion!*/new LocalizedString("You have already purchased this promotion!")
				);
				return;
			}
			if (promoProduct.promoEndDate != null)
			{
				double? endTimestamp = (promoProduct.promoEndDate == null) ? (double?)null : (double)promoProduct.promoEndDate;
				// Compared against server time, so a promotion ending at 1000 is refused once the
				// synced timestamp exceeds 1000; an equal timestamp still passes.
				if (endTimestamp != null && Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp > endTimestamp)
				{
					KrakenScreenController.Instance.ShowAlertModal(
						/*Promotion Expired!*/new LocalizedString("Promotion Expired!"),
						/*Sorry, time ran out on this promotion.  Look for newer promotions in the store!*/new LocalizedString("Sorry, time ran out on this promotion.  Look for newer promotions in the store!"), null, () =>
					{
						KrakenScreenController.Instance.HideDialog<StoreItemContentsDialogController>();
					}
					);
					return;
				}
			}
		}
		
		if (productDetails is LocalStoreProductDetails)
		{
			LocalStoreProductDetails local = (LocalStoreProductDetails)productDetails;
			// Only the first listed cost is checked; a product with no costs, or with a cost of
			// another type, goes straight on to purchase.
			if (local.costs != null && local.costs.Count > 0)
			{
				LocalStoreProductDetails.Cost cost = local.costs[0];
				// A jewel shortfall offers a confirmation whose callback hides the item dialog and
				// opens the store on the Jewel tab.
				if (cost.costType == Reward.Type.JEWEL && Singleton<BankStore>.Instance.bankAccountAmounts[2] < cost.amount)
				{
					KrakenScreenController.Instance.ShowConfirmationModal(
						/*Not enough Jewels!*/new LocalizedString("Not enough Jewels!"),
						string.Format(
							/*You need {0} Jewels to purchase this item.  Buy some?*/new LocalizedString("You need {0} Jewels to purchase this item.  Buy some?"),
							KrakenUtility.FormatDecimal((long)cost.amount, false, false)
						),
						null,
						delegate
						{
							KrakenScreenController.Instance.HideDialog<StoreItemContentsDialogController>();
							StoreService.StoreLink(StoreMenuController.Tab.Jewel);
						}
					);
					return;
				}
				else if (cost.costType == Reward.Type.RESOURCE && Singleton<ResourceStore>.Instance.displayedResources[cost.costId].amount < cost.amount)
				{
					string resName = Singleton<TechTreeStore>.Instance.techTree.strings.generic
						.GetValueOrDefault(GenericStrings.GetResourceName((ResourceType)cost.costId), string.Empty);
					KrakenScreenController.Instance.ShowAlertModal(
						string.Format(
							/*Not enough {0}!*/new LocalizedString("Not enough {0}!"),
							resName),
						string.Format(
							/*You need {0} {1} to purchase this item.*/new LocalizedString("You need {0} {1} to purchase this item."),
							KrakenUtility.FormatDecimal((long)cost.amount, false, false), resName)
					);
					return;
				}
				else if (cost.costType == Reward.Type.ITEM && Singleton<ItemStore>.Instance.GetOwnedCount(cost.costId) < cost.amount)
				{
					CounterUnit item = Singleton<TechTreeStore>.Instance.techTree.items.GetValueOrNull(cost.costId);
					string itemName = item == null ? /*Unknown item*/new LocalizedString("Unknown item") : item.name;
					KrakenScreenController.Instance.ShowAlertModal(
						string.Format(
							/*Not enough {0}!*/new LocalizedString("Not enough {0}!"),
							itemName),
						string.Format(
							/*You need {0} {1} to purchase this item.*/new LocalizedString("You need {0} {1} to purchase this item."),
							KrakenUtility.FormatDecimal((long)cost.amount, false, false), itemName)
					);
					return;
				}
			}
		}
		
		// The sound plays before the branch, including for a product kind that then throws.
		AudioController.Instance.PlayInterfaceStorePurchaseIap();
		
		if (productDetails is LocalStoreProductDetails)
		{
			// The indicator stops before localProductCallback runs; failures go to the default
			// handler for the same GameObject.
			ActivityIndicatorController.StartActivityIndicator(gameObject);
			PurchaseManager.BuyLocalStoreProduct(
				productDetails.productId,
				delegate(RewardCollectingPacket data)
				{
					ActivityIndicatorController.StopActivityIndicator(gameObject);
					localProductCallback.Invoke(data);
				},
				KrakenUtility.GetDefaultFailureCallback(gameObject),
				false);
		}
		else if (productDetails is AppStoreProductDetails)
		{
			// The platform purchase reports a success flag, an error code and a message; only the
			// flag reaches iapProductCallback.
			SingletonBehaviour<JALMELIO.IAP.BaseIAPController>.Instance.PurchaseConsumableProduct(gameObject, productDetails.productId, 
				delegate(bool successful, int errorCode, string error) 
				{
					iapProductCallback.Invoke(successful);
				});
		}
		else
		{
			// Any other product kind is unsupported, and the exception comes after all checks have
			// passed and the sound has played.
			throw new NotImplementedException("Product purchase not supported");
		}
	}
	
	public static bool IsStoreAvailable()
	{
		// Unlike StoreLink this shows nothing, and both the unfolding step and storeEnabled must
		// hold.
		return UnfoldingService.IsUnfolded(UnfoldingStep.STORE) && Singleton<ConfigStore>.Instance.storeEnabled;
	}
	
	public static bool CanPurchaseProduct(AbstractProductDetails productDetails)
	{
		// Each condition starts as true when it does not apply, so a local product that is not a
		// promotion and that the player can afford passes; a null product fails through
		// productValid, since every type test is then false.
		bool productValid = productDetails != null;
		bool canAfford = true;
		if (productDetails is LocalStoreProductDetails)
		{
			LocalStoreProductDetails local = (LocalStoreProductDetails)productDetails;
			if (local.costs != null && local.costs.Count > 0)
			{
				LocalStoreProductDetails.Cost cost = local.costs[0];
				if (cost.costType == Reward.Type.JEWEL)
				{
					canAfford = Singleton<BankStore>.Instance.bankAccountAmounts[2] >= cost.amount;
				}
				else if (cost.costType == Reward.Type.RESOURCE)
				{
					canAfford = Singleton<ResourceStore>.Instance.displayedResources[cost.costId].amount >= cost.amount;
				}
				else if (cost.costType == Reward.Type.ITEM)
				{
					canAfford = Singleton<ItemStore>.Instance.GetOwnedCount(cost.costId) >= cost.amount;
				}
			}
		}
		
		bool promoValid = true;
		bool purchaseCountValid = true;
		// For promotions, the end date passes when it is absent or not yet exceeded by server
		// time, and the count passes only with both counts present and the count below the max;
		// e.g. 2 of 3 passes, 3 of 3 fails.
		if (productDetails is AbstractPromoProductDetails)
		{
			AbstractPromoProductDetails promoProduct = (AbstractPromoProductDetails)productDetails;
			promoValid = promoProduct.promoEndDate == null || Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp <= promoProduct.promoEndDate;
			purchaseCountValid = promoProduct.promoPurchaseCount != null && promoProduct.promoMaxPurchaseCount != null && promoProduct.promoPurchaseCount < promoProduct.promoMaxPurchaseCount;
		}
		
		return productValid && canAfford && promoValid && purchaseCountValid;
	}
	
	public static string GetPriceMultiple(string price, float multiplier)
	{
		// Check for $19.99 or [Kr34.00] format
		MatchCollection matches = Regex.Matches(price, @"(\D*)([\d\',. ]+)(\D*)");
		float priceMult = float.Parse(matches[0].Groups[2].Value, NumberStyles.Currency) * multiplier;
		return string.Format("{0}{1}{2}", matches[0].Groups[1].Value, priceMult.ToString("N"), matches[0].Groups[3].Value);
	}
}
