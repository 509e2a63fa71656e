using System;
using System.Collections.Generic;
using System.Linq;
using JALMELIO;
using JALMELIO.Utility;
using JALMELIO.Observation;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controller for resources presented on the inventory dialog tabs.
/// NB: uses the View-Controller-Model (or something like it)
/// </summary>
public class ResourceInventoryController : AbstractInventoryController {
	
	// views
	public GameObject headerMount;
	public Image resourceImage;
	public TMPro.TextMeshProUGUI resourceText;
	public ProgressBarStyleController progressBar;
	public TMPro.TextMeshProUGUI currentText;
	public TMPro.TextMeshProUGUI requiredText;
	public Color insufficientColor;
	public Color sufficientColor;

	// info
	public float animInDuration = 1.00f;
	/// <summary>
	/// resourceType is also used as the int key into displayedResources and as the icon id.
	/// </summary>
	private ResourceType resourceType;
	/// <summary>
	/// -1 means there is no requirement, and so does 0: HasRequirement needs a value strictly above
	/// zero.
	/// </summary>
	private float requiredAmount;
	private float currentAmount;
	
	// cached data
	private readonly List<InventoryCounterUnit> resourceUnits = new List<InventoryCounterUnit>(32);

	// transient
	private Tween tweener;           // if this is null, there is no anim sequence
	private float tweenValue;        // the value being tweened

	/// <summary>
	/// IInventoryItemActionDelegate implementation
	/// </summary>
	public override bool PermitOveruse {
		get {
			return true;
		}
	}

	/// <summary>
	/// Returns true iff the resource has a defined requirement amount.
	/// </summary>
	private bool HasRequirement {
		get {
			return requiredAmount > 0.0f;
		}
	}
	
	/// <summary>
	/// IInventoryItemActionDelegate implementation
	/// </summary>
	public override void Use(InventoryCounterUnit inventoryCounterUnit, int amount) {
		ActivityIndicatorController.StartActivityIndicator(gameObject);
		ResourceManager.UseResourceTokens(
			inventoryCounterUnit.id,
			amount,
			KrakenUtility.GetDefaultSuccessCallback<JObject>(gameObject, data => {
				switch (resourceType) {
					case ResourceType.FOOD:
						AudioController.Instance.PlayInterfaceInventoryFoodUsed();
						break;
					case ResourceType.GOLD:
						AudioController.Instance.PlayInterfaceInventoryGoldUsed();
						break;
					case ResourceType.STONE:
						AudioController.Instance.PlayInterfaceInventoryOreUsed();
						break;
				}
			}),
			KrakenUtility.GetDefaultFailureCallback(gameObject));
	}

	/// <summary>
	/// Method to setup the controller from the owner side. Optional parameters are expected as follows:
	/// 1) ResourceType - no required amount set (-1.0f)
	/// 2) ResourceType and required amount (float)
	/// </summary>
	/// <param name="args"></param>
	public override void Setup(params object[] args) {
		// set from parameters
		if (args.Length == 1) {
			// With one argument the requirement is cleared to -1. Any other argument count leaves
			// both fields unchanged.
			resourceType = (ResourceType) args[0];
			requiredAmount = -1.0f;
		}
		else if (args.Length == 2) {
			resourceType = (ResourceType) args[0];
			requiredAmount = (float) args[1];
		}
		
		// validate resource type
		if (resourceType != ResourceType.FOOD && 
		    resourceType != ResourceType.GOLD && 
		    resourceType != ResourceType.STONE) {
			Logging.LogError("must pass in a food, gold, or stone as a resource");
		}

		// Reset to zero, so the first resource update animates up from 0.
		currentAmount = 0.0f;
	}

	/// <summary>
	/// IInventoryController Implementation
	/// </summary>
	public override void OnShow() {
		// request the icon
		resourceImage.enabled = false;
		AssetStore.Instance.GetRewardIconAssetAsync(this, Reward.Type.RESOURCE, (int)resourceType, SizeVarientSprite.Size.LARGE, OnResourceAssetLoaded);
		
		// add observers
		Singleton<ItemStore>.Instance.userItems.Observe(OnUserItemsUpdate);
		OnUserItemsUpdate();
		StartCoroutine(DelayedTableRefresh());

		// no requirement? don't show req and bar
		headerMount.SetActive(HasRequirement);
		// When there is no requirement, the resource observer is never added, but OnHide removes
		// it anyway.
		if (HasRequirement) {
			resourceText.text = resourceType.ToStringCached();
			progressBar.Setup(0.0f, requiredAmount);
			// currentAmount is the last tweened value, so the bar starts where it stopped before.
			progressBar.SetProgress(currentAmount);
			requiredText.text = FormatResource(requiredAmount);

			ObservableDictionary<int, Resource> displayedResources = Singleton<ResourceStore>.Instance.displayedResources;
			// NB: the resource type is used as its int key
			displayedResources.ObserveKey((int)resourceType, OnResourceUpdate);
			// Applied straight away so the bar animates to the present amount without waiting for
			// a change event. Throws if the key is missing.
			ResourceUpdate(displayedResources[(int)resourceType]);
		}
	}

	/// <summary>
	/// IInventoryController Implementation
	/// </summary>
	public override void OnHide() {
		// remove the image and decrement count
		resourceImage.sprite = null;
		resourceImage.enabled = false;
		AssetStore.Instance.ClearQueriedAssets(this);

		// remove observers
		Singleton<ResourceStore>.Instance.displayedResources.RemoveObservationOnKey((int) resourceType, OnResourceUpdate);
		if (tweener != null) {
			// Complete jumps the value to its end before the tween is dropped, so currentAmount
			// holds the target.
			tweener.Complete();
			tweener = null;
		}
		Singleton<ItemStore>.Instance.userItems.RemoveObservation(OnUserItemsUpdate);
	}

	private void OnResourceAssetLoaded(Sprite asset) {
		resourceImage.sprite = asset;
		resourceImage.enabled = true;
	}

	private void OnUserItemsUpdate() {
		resourceUnits.Clear();
		// Only tokens of this tab's resource type are kept.
		List<ResourceTokenCounterUnit> resourceTokenUnits = Singleton<ItemStore>.Instance.GetItemsOfType<ResourceTokenCounterUnit>(CounterUnitType.ResourceToken, unit => unit.ResourceType == resourceType);
		for (int index = 0; index < resourceTokenUnits.Count; ++index) {
			resourceUnits.Add(resourceTokenUnits[index]);
		}
		resourceUnits.Sort(new InventoryCounterUnitComparer());
		tableView.ReloadData();
	}

	private void OnResourceUpdate(Resource oldValue, Resource newValue) {
		ResourceUpdate(newValue);
	}

	private void ResourceUpdate(Resource newValue) {
		if (tweener != null) {
			tweener.Complete();
			tweener = null;
		}
		
		// Always a 1 second OutQuad ease; animInDuration is not used here. The tween starts from
		// currentAmount, read through the getter.
		tweener = DOTween.To(GetAmountForTweening, SetAmountForTweening, newValue.amount, 1.0f).SetEase(Ease.OutQuad).OnComplete(OnTweenComplete);
	}

	private string FormatResource(float amount) {
		// Floored before the cast, so 99.7 shows as 99 and never rounds up to the requirement.
		amount = Mathf.Floor(amount);
		return KrakenUtility.FormatTruncatedDecimal((long)amount, true, true);
	}

	private float GetAmountForTweening() {
		return currentAmount;
	}
	
	private void SetAmountForTweening(float amount) {
		currentAmount = amount;
		progressBar.SetProgress(amount);
		currentText.text = FormatResource(amount);

		// change color iff we're above/below the required amount
		if (amount < requiredAmount) {
			currentText.color = insufficientColor;
		}
		else {
			currentText.color = sufficientColor;
		}
	}

	private void OnTweenComplete() {
		tweener = null;
	}
	
	/// <summary>
	/// Delegate/DataSource implementation
	/// </summary>
	/// <param name="tableView"></param>
	/// <returns></returns>
	public override int GetNumberOfRowsForTableView(TableView tableView) {
		return resourceUnits.Count;
	}
 
	/// <summary>
	/// Delegate/DataSource implementation
	/// </summary>
	public override TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
		InventoryItemController cell;
		TableViewCell tvCell = tableView.GetOrCreateCell(itemPrefab, itemParent, itemPrefab.reuseIdentifier, out cell);
		
		// The fraction is dropped by the cast, so 2.9 formats as 2.
		InventoryItemController.InventoryValueFormatter resourceTokenFormatter = delegate(float value) {
			return KrakenUtility.FormatDecimal((long) value, true, true);
		};
		
		cell.Setup(this, resourceUnits[row], resourceTokenFormatter, resourceTokenFormatter);
		return tvCell;
	}
}
