using JALMELIO.Extension;
using UnityEngine;
using System.Linq;
using JALMELIO.Utility;
using System.Collections.Generic;
using System;
using DG.Tweening;

/// <summary>
/// The scene's single island controller. It owns the land controllers by id and the current
/// selection, and it applies the tutorial hooks that force a selection or highlight a land.
/// </summary>
public class CityLayoutController : SingletonBehaviour<CityLayoutController> {
	
	public delegate void LandSelectionObserver (int landId);
	
	[Header("Hierarchy")]
	public Transform explorableMount;
	public Transform backgroundMount;
	public Transform generatedPropMount;
	public Transform uiImageCanvas;
	public Transform uiTextCanvas;

	[Header("Camera Constraints")]
	public CityCameraController.Constraints cameraConstraints;

	[Header("Selection")]
	public Material spriteHighlight;
	public VignetteController vignetteController;

	[Header("Population Prefabs")]
	public GameObject contextBubblePrefab;
	public GameObject progressBarPrefab;

	[Header("Accumulation Particles")]
	public RewardAccumulationPrefab[] rewardAccumulationPrefabs;
	public Dictionary<Reward.Type, RewardAccumulationController> rewardAccumulationPrefabLookup;
	public ResourceParticlePrefab[] resourceParticlePrefabs;
	public Dictionary<ResourceType, AccumulationController> resourceParticlePrefabLookup;
	
	[Header("One Off Particles")]
	public ParticleSystem buildingUpgradeParticlePrefab;
	
	[Header("Other Pools")]
	public ObjectPool troopPool;
	public ObjectPool constructionParticlePool;
	
	public static float LAND_SIZE = 1f;
	
	private HashSet<LandSelectionObserver> landSelectionObservers = new HashSet<LandSelectionObserver> ();
	
	/// <summary>
	/// -1 means nothing is selected. Observers and tutorial triggers receive this value unchanged.
	/// </summary>
	private int selectedLandId = -1;
	public Dictionary<int, CityLayoutLandController> cityLandControllers = new Dictionary<int, CityLayoutLandController>();
	
	private bool started = false;
	
	[Serializable]
	public struct ResourceParticlePrefab {
		public ResourceType resourceType;
		public AccumulationController accumulationController;
	}
	[Serializable]
	public struct RewardAccumulationPrefab {
		public Reward.Type rewardType;
		public RewardAccumulationController accumulationController;
	}
	[NonSerialized]
	public IntTutorialHook activeSelectionHook;
	[NonSerialized]
	public IntTutorialHook activeHighlightHook;
	[NonSerialized] public IntTutorialTrigger selectionTutorialTrigger;

	/// Setup all singleton references.
	private void Awake () {
		
		selectionTutorialTrigger = new IntTutorialTrigger ();
		selectionTutorialTrigger.triggerType = TutorialTrigger.TriggerType.CITY_SELECTION_TRIGGER;
		selectionTutorialTrigger.intParameter = -1;
		
		// This is set before the camera setup below, so anything it calls can already reach
		// Instance.
		Instance = this;

		// New Objects
		rewardAccumulationPrefabLookup = new Dictionary<Reward.Type, RewardAccumulationController> ();
		foreach (RewardAccumulationPrefab rewardAccumulationPrefab in rewardAccumulationPrefabs) {
			rewardAccumulationPrefabLookup [rewardAccumulationPrefab.rewardType] =
				rewardAccumulationPrefab.accumulationController;
		}
		
		// This dictionary takes a custom comparer for ResourceType; a later entry with an equal
		// key replaces the earlier one.
		resourceParticlePrefabLookup = new Dictionary<ResourceType, AccumulationController>(new ResourceTypeEqualityComparer());
		foreach (ResourceParticlePrefab resourceParticlePrefab in resourceParticlePrefabs) {
			resourceParticlePrefabLookup[resourceParticlePrefab.resourceType] =
				resourceParticlePrefab.accumulationController;
		}
		
		NavigationController.Instance.cityCameraController.Initialize (vignetteController, cameraConstraints);
		
		// At this point there MIGHT be an active TutorialController, but we can't be sure.
		//	OnEnable is called several times during the load, including ones we don't care to set the observer....
		started = false;
	}

	/// <summary>
	/// Also called by Start. Before Start, the tutorial observers are not registered.
	/// </summary>
	private void OnEnable () {
		// Only do this if we're at least Awake'd.
		if (started) {
			// Start the observe process to know when to first show the current landIndex
			TutorialController.Instance.activeHooksByType.ObserveKey (
                TutorialHook.HookType.FORCE_LAND_SELECTION, OnLandSelectionTutorialHook);
			// The current hook set is replayed right after subscribing, so a hook that was already
			// active takes effect without waiting for a change.
			OnLandSelectionTutorialHook (null,
                DictionaryExtension.GetValueOrNull (
                    TutorialController.Instance.activeHooksByType.BackingDictionary (),
                    TutorialHook.HookType.FORCE_LAND_SELECTION));
            
		    TutorialController.Instance.activeHooksByType.ObserveKey (
                TutorialHook.HookType.HIGHLIGHT_LAND, OnHightlightLandTutorialHook);
		    OnHightlightLandTutorialHook (null,
                DictionaryExtension.GetValueOrNull(
                    TutorialController.Instance.activeHooksByType.BackingDictionary (),
                    TutorialHook.HookType.HIGHLIGHT_LAND));
		}
	}
	
	private void Start () {
		// Land controllers register themselves during their own Awake, so they are initialized
		// here in Start, once all of them are in the dictionary.
		foreach (CityLayoutLandController landController in cityLandControllers.Values) {
			landController.Initialize ();
		}
		
		VillageController.Instance.Link ();
		
		// Only bind if the current script wants to track this
		if (TutorialController.RunningInstance != null) {
			TutorialController.Instance.OnCityLoaded();
		}

		if (KrakenScreenController.Instance.bottomHud != null) {
			KrakenScreenController.Instance.bottomHud.leftHud.activityMenuButtonController.activityMenuController.Initialize(
				KrakenScreenController.Instance.bottomHud.leftHud.activityMenuButtonController.OnActivityMenuItemBadgeUpdate);
		}

		// At this point we can be confident an instance will exist, if it will at all.
		started = true;
		
		// This is the first real subscription to the tutorial hooks, now that started is true.
		OnEnable ();
	}
	
	private void OnDisable () {
		// Defensive check here as this thing is piping from another pre-existing component that may already be offline...
		if (TutorialController.Instance != null) {
			TutorialController.Instance.activeHooksByType.RemoveObservationOnKey (
				TutorialHook.HookType.FORCE_LAND_SELECTION, OnLandSelectionTutorialHook);
			TutorialController.Instance.activeHooksByType.RemoveObservationOnKey (
				TutorialHook.HookType.HIGHLIGHT_LAND, OnHightlightLandTutorialHook);
		}
	}

	protected override void OnDestroy () {
		base.OnDestroy ();
		Instance = null;
	}
	
	public AccumulationController GetResourceAccumulationPrefab(ResourceType resourceType) {
		AccumulationController resourceAccumulationController = null;
		resourceParticlePrefabLookup.TryGetValue(resourceType, out resourceAccumulationController);
		return resourceAccumulationController;
	}
	
	public RewardAccumulationController GetRewardAccumulationPrefab(Reward.Type rewardType) {
		RewardAccumulationController rewardAccumulationController = null;
		rewardAccumulationPrefabLookup.TryGetValue(rewardType, out rewardAccumulationController);
		return rewardAccumulationController;
	}
	
	public void RegisterLandController(int landId, CityLayoutLandController tile) {
		cityLandControllers[landId] = tile;
	}
	
	public CityLayoutLandController GetLandController (int landId) {
		CityLayoutLandController cityLayoutLandController;
		cityLandControllers.TryGetValue (landId, out cityLayoutLandController);
		return cityLayoutLandController;
	}
	
	public List<CityLayoutLandController> GetLandControllers (
		Predicate<CityLayoutLandController> pred = null,
		Comparison<CityLayoutLandController> comp = null
	) {
		if (pred == null) {
			pred = (CityLayoutLandController x) => true;
		}
		List<CityLayoutLandController> landControllers = new List<CityLayoutLandController> ();
		foreach (System.Collections.Generic.KeyValuePair<int, CityLayoutLandController> landController in cityLandControllers) {
			if (pred(landController.Value)) {
				landControllers.Add (landController.Value);
			}
		}
		if (comp != null) {
			landControllers.Sort (comp);
		}
		return landControllers;
	}
	
	public List<int> GetLandIds (
		Predicate<CityLayoutLandController> pred = null,
		Comparison<CityLayoutLandController> comp = null
	) {
		List<CityLayoutLandController> landControllers = GetLandControllers (pred, comp);
		return landControllers.Select (i => i.landId).ToList ();
	}

	public void ObserveLandSelections (LandSelectionObserver callback) {
		landSelectionObservers.Add (callback);
		// The new observer is called straight away with the current id, which may be -1.
		callback (selectedLandId);
	}
	
	public void RemoveLandSelectionObservation (LandSelectionObserver callback) {
		landSelectionObservers.Remove (callback);
	}

	public void NotifyLandSelectionObservers () {
		if (landSelectionObservers.Count > 0) {
			// The observers are copied first, so a callback can add or remove observers without
			// breaking this loop.
			LandSelectionObserver[] copy = new LandSelectionObserver[landSelectionObservers.Count];
			landSelectionObservers.CopyTo (copy, 0);
			for (int i = 0; i < copy.Length; i++) {
				copy [i] (selectedLandId);
			}
		}
	}
	
	public void ClearObservation() {
		landSelectionObservers.Clear ();
	}
	
	/// <summary>
	/// Only the first hook in the set is used. When the set is null or empty, the active hook
	/// becomes null, and that lifts the click lock in OnLandClicked.
	/// </summary>
	public void OnLandSelectionTutorialHook (HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks) {
		IntTutorialHook tempTargetHook = null;
		
		// This may be a tad confusing, but all we're actually doing here is firing a fancy version of foreach(var)
		//	We don't want it if it isn't there, so our behavior... kinda matches something we want.
		if (newHooks != null) {
			foreach (var hook in newHooks) {
				tempTargetHook = hook as IntTutorialHook;
				
				// The artificial index could technically have duplicates, so lets check that first
				if (!tempTargetHook.Equals(activeSelectionHook)) {
					activeSelectionHook = tempTargetHook;
					// This would also account for the -1 for end land tutorial tracking
					if (tempTargetHook.intParameter != selectedLandId) {
						OnLandClicked (tempTargetHook.intParameter, true);
					}
				}
			
				break;
			}
		}
			
		activeSelectionHook = tempTargetHook;
	}
	
	public void OnHightlightLandTutorialHook (HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks) {
		IntTutorialHook tempTargetHook = null;
		
		// This may be a tad confusing, but all we're actually doing here is firing a fancy version of foreach(var)
		//	We don't want it if it isn't there, so our behavior... kinda matches something we want.
		if (newHooks != null) {
			foreach (var hook in newHooks) {
				tempTargetHook = hook as IntTutorialHook;
				
				// The artificial index could technically have duplicates, so lets check that first
				if (!tempTargetHook.Equals(activeHighlightHook)) {
					CityLayoutLandController targetController;
					if (cityLandControllers.TryGetValue(tempTargetHook.intParameter, out targetController)) {
						// We want to enforce a deselect on old selections.
						if (selectedLandId >= 0) {
							// The current selection is cleared first, so the highlight is not
							// shown over a land that is still open.
							OnLandClicked (-1, true);
						}

						NavigationController.Instance.cityCameraController.SetCameraTarget(
							targetController.transform.position,
							new Vector2(0.5f, 0.4f), // Slight "Higher than center" from target
							false /* Preserve zoom */,
							true /* Skip CityCameraController callback tracking */);
						
						// This looks like a hack, but it's actually true from the camera controller's perspective
						Color targetColor = NavigationController.Instance.cityCameraController.vignetteTargetColor;
						
						vignetteController.Radius = NavigationController.Instance.cityCameraController.vignetteStartingRadius;
						vignetteController.Center = targetController.transform.position;
						DOTween.To(() => vignetteController.Color, 
							input => vignetteController.Color = input,
							targetColor, 0.5f);
						DOTween.To(() => vignetteController.Radius,
							input => vignetteController.Radius = input * 2f,
							vignetteController.targetRadius, 0.5f);

						// This may be cleanable in the future, but we're overriding the default with this waring...
						vignetteController.ClearVignetteTargets();
						
						// This sets the specific selection hightlight.
						targetController.AddToVignetteController();
					} else {
						// Pretend we were given a bad value so we can recycle code
						tempTargetHook = null;
						// An unknown land id skips to the next hook. If no hook matches, the
						// active highlight ends up null.
						continue; // Allow proper cleanup...? (Leave this, if something goes wrong we'll never know)
					}
				}

				break;
			}
		}
		
		activeHighlightHook = tempTargetHook;
	}

	/// <summary>
	/// landId -1 deselects. With forced false, tapping while a different land is open only closes
	/// that land, and a land whose touch action refuses is not selected.
	/// </summary>
	public void OnLandClicked (int landId, bool forced = false) {
		// This variable is our overall index value for what we are selecting by the end of this function.
		var tempIndex = landId;
		
		// Explicit on the part where if we have a tutorial hook, we want to deny any other selection.
		if (activeSelectionHook != null && landId != activeSelectionHook.intParameter) {
			return;
		}
		
		// An active selection hook implies "Forced" behavior. (We only want it checked once)
		forced = forced || (activeSelectionHook != null);
		
		int oldSelectedLandId = selectedLandId;
		
		if (!forced) {
			// Pre-flight check to account for "-1" deselect behavior
			if (landId < 0) {
				// Deselect behavior
				tempIndex = -1;
			} else if (landId == selectedLandId || selectedLandId == -1) {
				// tapping the same land while one is selected closes it
				CityLayoutLandController landController;
				if (cityLandControllers.TryGetValue (landId, out landController)) {
					// While a highlight hook points at some other land, this tap turns into a
					// deselect; the touch action is not run in that case.
					if ((activeHighlightHook != null && activeHighlightHook.intParameter != landId)
						|| !landController.PerformTouchAction ()) {
						tempIndex = -1;
					} else if (landId != selectedLandId) {
						vignetteController.ClearVignetteTargets ();
						// If the user moves the camera away from the focused land, this closes the
						// selection.
						NavigationController.Instance.cityCameraController.SetFocusBreakCallback (() => OnLandClicked (-1));
						NavigationController.Instance.cityCameraController.SetCameraTarget(
							landController.transform.position,
							new Vector2(0.5f, 0.4f) /* Slight "Higher than center" from target */,
							true,
							true);
					
						AudioController.Instance.PlayInterfaceCityTileSelect();
					}
				} else {
					Logging.LogError ("CityLayoutController: Missing land controller for id {0}", landId);
					tempIndex = -1;
				}
			} else {
				// tapping a different land while another is selected essentially just closes it
				tempIndex = -1;
			}
		} else {
			// Forced Behavior...
			CityLayoutLandController landController;
			// In the forced path, an unknown id or a refused touch action leaves tempIndex as
			// landId. That id is then recorded as selected, even though the camera did not move
			// there.
			if (cityLandControllers.TryGetValue (landId, out landController)) {
				if (landController.PerformTouchAction ()) {
					// We actually broke taps at this point, so time to clear the target!
					vignetteController.ClearVignetteTargets ();
					NavigationController.Instance.cityCameraController.SetFocusBreakCallback (() => OnLandClicked (-1));
					NavigationController.Instance.cityCameraController.SetCameraTarget(
						landController.transform.position,
						new Vector2(0.5f, 0.4f) /* Slight "Higher than center" from target */,
						true,
						true);
					
					AudioController.Instance.PlayInterfaceCityTileSelect();
				}
			}
		}
		
		if (tempIndex != selectedLandId) {
			selectedLandId = tempIndex;
			NotifyLandSelectionObservers ();
			
			// Also notify hook state here if we're running a tutorial
			if (TutorialController.RunningInstance != null) {
				// We disengage the trigger every time, and only re-add it if it's "valid"
				TutorialController.Instance.RemoveTrigger (selectionTutorialTrigger, true);
				// A trigger is only added for ids above 0, so land id 0 counts as "no selection"
				// here, just as it does in the check below.
				if (tempIndex > 0) {
					selectionTutorialTrigger.intParameter = tempIndex;
					TutorialController.Instance.AddTrigger (selectionTutorialTrigger);
				}
			}
		}
		
		// This also runs when nothing changed, for example on a repeated -1, so the menus are
		// refreshed and the camera is released again.
		if (tempIndex <= 0) {
			// Our index is "null" if we're deselecting...
			if (TutorialController.RunningInstance != null) {
				TutorialController.Instance.RemoveTrigger (selectionTutorialTrigger, true);
			}
			
			if (KrakenScreenController.Instance != null) {
				KrakenScreenController.Instance.UpdateCityMenu (tempIndex);
				KrakenScreenController.Instance.UpdateCreationMenu (tempIndex);
			}
			
			NavigationController.Instance.cityCameraController.ReleaseCameraTarget();

			// The deselect sound plays only when a land above 0 was selected before this call.
			if (oldSelectedLandId > 0) {
				AudioController.Instance.PlayInterfaceCityTileDeselect();
			}
		}
	}
	
	public RealmTroopController InstantiateRealmTroop () {
		return troopPool.GetObject<RealmTroopController> ();
	}
}
