/*
 * Gates paid actions on the player's balances and builds the callbacks used for remote calls, as
 * static helpers shared by service subclasses. ConfirmPoints, ConfirmResources and ConfirmEnergy
 * each read a balance from a store singleton. If the balance covers the cost, they run the
 * caller's success callback; if not, they open a store link instead. ConfirmPoints can also route
 * the success path through a confirmation modal. The callback builders wrap the KrakenUtility
 * default success and failure callbacks, adapting an argument-free continuation to their
 * signatures.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using JALMELIO.Utility;

public abstract class AbstractPointsService
{
	public delegate void OperationContinueCallback();
	/// <summary>
	/// Only read in the shown code; while true, ConfirmPoints routes costs at or above the
	/// preference threshold through the confirmation modal.
	/// </summary>
	private static bool jewelConfirmationPopupEnabled = true;
	
	protected static AssetStore assetStore
	{
		get { return AssetStore.Instance; }
	}

	public static bool JewelConfirmationEnabled {
		get { return jewelConfirmationPopupEnabled; }
	}
	
	/// <summary>
	/// The default success handling, including any continuation, runs first; the speedup-completed
	/// sound for pointsType plays after it.
	/// </summary>
	protected static RemoteSuccessCallback<JObject> PointsOperationSuccessRemoteCallback(GameObject requestingController, OperationContinueCallback continueCallback, string pointsType, ToastType[] blockedToasts = null)
	{
		return (data) =>
		{
			OperationSuccessRemoteCallback(requestingController, continueCallback, blockedToasts)(data);
			AudioController.Instance.PlayInterfaceSpeedupCompleted(pointsType);
		};
	}
	
	/// <summary>
	/// A null array blocks nothing; categories disabled here are not re-enabled by any code in this
	/// class.
	/// </summary>
	protected static void BeginToastBlocks(ToastType[] blockedToasts)
	{
		if(blockedToasts != null)
		{
			for(int index = 0; index < blockedToasts.Length; index++)
			{
				KrakenScreenController.Instance.toastOverlay.DisableCategory(blockedToasts[index]);
			}
		}
	}

	/// <summary>
	/// The lambda discards the response data so callers only need a parameterless delegate; a null
	/// continuation is passed through as null to the default callback.
	/// </summary>
	protected static RemoteSuccessCallback<JObject> OperationSuccessRemoteCallback(GameObject requestingController, OperationContinueCallback continueCallback, ToastType[] blockedToasts = null)
	{
		if(continueCallback != null)
		{
			return KrakenUtility.GetDefaultSuccessCallback<JObject>(requestingController, (data) =>
			                                                        {
				continueCallback();
			}, blockedToasts);
		}

		return KrakenUtility.GetDefaultSuccessCallback<JObject>(requestingController, null, blockedToasts);
	}

	/// <summary>
	/// Same adaptation as the success builder, discarding both the data and the failure message.
	/// </summary>
	protected static RemoteFailureCallback<JObject> OperationFailureRemoteCallback(GameObject requestingController, OperationContinueCallback continueCallback = null, ToastType[] blockedToasts = null)
	{
		if(continueCallback != null)
		{
			return KrakenUtility.GetDefaultFailureCallback(requestingController, (data, message) =>
			{
				continueCallback();
			}, blockedToasts);
		}
		
		return KrakenUtility.GetDefaultFailureCallback(requestingController, null, blockedToasts);
	}

	protected static void ConfirmPoints(GameObject gameObject, int cost, string title, string message, OperationContinueCallback successCallback, OperationContinueCallback failureCallback = null)
	{
		// Example: with 40 points and a cost of 50, the store link opens and neither callback
		// runs.
		int jewelAmount = Singleton<BankStore>.Instance.bankAccountAmounts[(int)BankAccountType.POINTS];

		if(jewelAmount < cost)
		{
			StoreService.JewelStoreLink(cost);
		}
		else
		{
			// Shared continuation for both the modal and the direct path: it starts an activity
			// indicator on gameObject when that is non-null, then runs successCallback.
			JewelConfirmationModalController.JewelActionCallback callback = () =>
			{
				if(gameObject != null)
					ActivityIndicatorController.StartActivityIndicator(gameObject, true);
				
				successCallback();
			};
			
			// Example: with a threshold of 100, a cost of 150 or exactly 100 shows the modal,
			// while a cost of 20 runs the continuation at once; disabling the flag skips the modal
			// for every cost.
			if(jewelConfirmationPopupEnabled && cost >= PreferenceStore.Instance.confirmJewelAmount)
			{
				// don't raise the success callback here
				// it will be raised by the modal when the user agree
				KrakenScreenController.Instance.ShowModal<JewelConfirmationModalController>(new object[] { title, message, cost, callback, failureCallback });
			}
			else
			{
				callback();
			}
		}
	}

	protected static void ConfirmResources(GameObject gameObject, float res1, float res2, float res3, float res4, OperationContinueCallback successCallback, OperationContinueCallback failureCallback = null)
	{		
		Resource res1Resource = Singleton<ResourceStore>.Instance.displayedResources[(int)GameResourceType.GOLD];
		Resource res2Resource = Singleton<ResourceStore>.Instance.displayedResources[(int)GameResourceType.FOOD];
		Resource res3Resource = Singleton<ResourceStore>.Instance.displayedResources[(int)GameResourceType.STONE];
		Resource res4Resource = Singleton<ResourceStore>.Instance.displayedResources[(int)GameResourceType.WOOD];
		
		// A positive value is a shortfall: needing 500 gold while holding 300 gives 200 missing.
		float res1Missing = res1 - res1Resource.amount;
		float res2Missing = res2 - res2Resource.amount;
		float res3Missing = res3 - res3Resource.amount;
		float res4Missing = res4 - res4Resource.amount;
		
		if(res1Missing > 0 || res2Missing > 0 || res3Missing > 0 || res4Missing > 0)
		{
			// Try to buy resources since the user doesn't have enough resources
			ResourceType resourceType = ResourceType.GOLD;

			// Picks the first short resource in GOLD, FOOD, STONE order; when only wood is short,
			// the type keeps its GOLD initial value.
			if(res1Missing > 0)
			{
				resourceType = ResourceType.GOLD;
			} else if(res2Missing > 0)
			{
				resourceType = ResourceType.FOOD;
			} else if(res3Missing > 0)
			{
				resourceType = ResourceType.STONE;
			}

			InventoryService.ResourceTokenLink(resourceType, res1, res2, res3);
		}
		else
		{
			// Reached only when all four displayed amounts cover the request.
			successCallback();
		}
	}

	protected static void ConfirmEnergy(GameObject gameObject, EnergyType energyType, float requiredAmount, OperationContinueCallback successCallback, OperationContinueCallback failureCallback = null)
	{
		Energy displayedEnergy;
		
		// Success needs an entry for the energy type that is non-null with DisplayedAmount at
		// least requiredAmount, so required 5 with 5 displayed passes; otherwise the energy link
		// opens.
		if(Singleton<ResourceStore>.Instance.userEnergy.TryGetValue((int)energyType, out displayedEnergy) && displayedEnergy != null && displayedEnergy.DisplayedAmount >= requiredAmount)
		{
			successCallback();
		}
		else
		{
			InventoryService.PveEnergyLink();
		}
	}
}
