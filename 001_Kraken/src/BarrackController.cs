using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using JALMELIO;
using JALMELIO.Observation;

/// <summary>
/// Shows a model of the troop being trained inside a barracks. Whenever the troop-training
/// collection or the per-troop level-unlock attribute changes, RefreshActiveEffect takes the first
/// training entry and resolves that troop's unlocked level. It starts an asynchronous asset load
/// only when the troop id or level differs from what is already shown. OnTroopLoaded replaces any
/// previous model, parents the new one under troopParent at a fixed pose, and starts its fighting
/// animation a frame later. The activity state is training while any training exists, and it
/// returns to default once training ends and a model had been shown.
/// </summary>
public class BarrackController : BuildingController
{
	public const string ACTIVITY_STATE_TRAINING = "barracks_training";

	public GameObject troopParent;

	private DisplayedTroop currentDisplayedTroop;
	private CityTroopController currentTroop;

	private int baseSortingOrder;

	private void Start()
	{
		baseSortingOrder = KrakenUtility.BuildingTransformToSortingOrder(gameObject.transform);
		RefreshActiveEffect();

		// Falls back to this object when no parent was assigned in the inspector.
		if(troopParent == null)
			troopParent = gameObject;

	}

	private void OnEnable()
	{
		Singleton<TroopStore>.Instance.troopTrainings.Observe(RefreshActiveEffect);

		Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.PER_TROOP_LEVEL_UNLOCK_ADDITION, RefreshActiveEffect);
	}
	private void OnDisable()
	{
		Singleton<TroopStore>.Instance.troopTrainings.RemoveObservation(RefreshActiveEffect);
		Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.PER_TROOP_LEVEL_UNLOCK_ADDITION, RefreshActiveEffect);
	}

	private void RefreshActiveEffect()
	{
		//We need to load the asset from the troop whose training is in progress. In theory
		//you should only be able to train one troop type per barracks.
		if(Singleton<TroopStore>.Instance.troopTrainings.Count > 0)
		{
			// The collection is enumerated rather than indexed, so the loop reads one entry and
			// breaks.
			int troopId = 0;
			foreach(var training in Singleton<TroopStore>.Instance.troopTrainings)
			{
				troopId = training.Value.troopId;
				break;
			}

			int level = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(AttributeType.LEVEL_UNLOCK, 0.0f, AttributeContext.NONE,
				AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, troopId, null, true, true, true);
			// A query result below 1 is raised to 1 before it indexes the stats table; for
			// example, 0 becomes 1 and 3 stays 3.
			level = Mathf.Max(level, 1);

			var displayedTroop = new DisplayedTroop()
			{
				troopId = troopId,
				level = level,
				stats = Singleton<TechTreeStore>.Instance.techTree.troops[troopId].stats[level],
				amount = 1
			};

			// currentDisplayedTroop is set before the load completes, so repeated notifications
			// for the same troop and level do not start duplicate loads.
			if(currentDisplayedTroop == null || currentDisplayedTroop.troopId != displayedTroop.troopId ||
				currentDisplayedTroop.level != displayedTroop.level)
			{
				currentDisplayedTroop = displayedTroop;
				Actor.ConstructFromBundleAsync<CityTroopController>(AssetChannel.Troop,
					displayedTroop.stats.displayedAsset, OnTroopLoaded);
			}

			activityState = ACTIVITY_STATE_TRAINING;
		}
		else if(currentTroop != null)
		{
			Destroy(currentTroop.gameObject);
			currentDisplayedTroop = null;

			activityState = ACTIVITY_STATE_DEFAULT;	
		}
	}

	private void OnTroopLoaded(CityTroopController character)
	{
		if(character != null)
		{
			//Cleanup
			if(currentTroop != null)
			{
				Destroy(currentTroop.gameObject);
			}

			character.transform.SetParent(troopParent.transform, false);
			character.transform.localPosition = new Vector3(0.014f, -0.437f, 0.0f);
			character.transform.localRotation = Quaternion.Euler(65.903f, 90.0f, -90.0f);
			character.gameObject.SetActive(true);

			currentTroop = character;

			StartCoroutine(AnimateMyTroop());
		}
		else
		{
			Debug.LogError("Failed to load troop!");
		}
	}

	private IEnumerator AnimateMyTroop()
	{
		// Waits one frame after the model is activated before setting the animator parameter.
		yield return null;

		if(currentTroop != null)
			currentTroop.animator.SetBool("fighting", true);
	}

	/// <summary>
	/// Observer overload for the attribute key; both values are ignored and a full refresh runs.
	/// </summary>
	private void RefreshActiveEffect(object oldValue, object newValue)
	{
		RefreshActiveEffect();
	}
}
