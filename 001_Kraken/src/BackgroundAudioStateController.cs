/*
 * Drives the background audio from game state. On Start it copies per-building melody settings
 * from an audio config asset, then subscribes to the camera, the land store, the attack indicator
 * and the UI stack, calling most handlers once at once so the audio matches the current state.
 * Camera and store changes choose one of four background states in UpdateBackgroundState, while
 * selections, attacks, menus and terrain mix set named parameters on
 * BackgroundAudioSequenceController. Land selections are watched only in city view, and the
 * selected land's key is observed so that changes to it refresh its melody. OnDestroy runs Cleanup
 * to remove these subscriptions.
 */
using System.Collections.Generic;
using UnityEngine;

public class BackgroundAudioStateController : SingletonBehaviour<BackgroundAudioStateController>
{
	public RealmMusicStateController realmMusicStateController;
	/// <summary>
	/// Keyed by buildingId and filled once in Initialize; if two config entries share an id, the
	/// later one wins.
	/// </summary>
	private Dictionary<int, CityBuildingAudioParameters.MelodyParameter> buildingMelodyParameters;
	private bool inCity;
	private bool inStore;
	private bool realmInBattle;
	private bool realmHasOutgoingMarch;
	private bool realmHasReturningMarch;
	private CityBuildingAudioParameters.MelodyParameter currentBuildingMelodyParameter;
	private RealmMusicStateController.State lastRealmState;
	/// <summary>
	/// Land keys that already have OnLandKeyUpdated attached, so each land is observed once and
	/// Cleanup knows which keys to release.
	/// </summary>
	private HashSet<int> landKeysObserved = new HashSet<int>();
	/// <summary>
	/// Land whose key currently carries OnLandUpdate; a negative id means no land is selected.
	/// </summary>
	private int currentSelectedLandId;
	/// <summary>
	/// Objects outside the screen controller's stacks that also duck the music; as a set, adding
	/// the same object twice still counts once.
	/// </summary>
	private HashSet<GameObject> additionalViewsShowing = new HashSet<GameObject>();

	/// <summary>
	/// Any one of the three realm flags is enough to choose the battle background over the plain
	/// realm background.
	/// </summary>
	private bool hasRealmActivity { get { return realmInBattle || realmHasOutgoingMarch || realmHasReturningMarch; } }

	private void Awake()
	{
		// Claims the singleton only if none exists yet, so a second instance leaves the first in
		// place.
		if (_instance == null)
		{
			Instance = this;
		}
	}

	private void Start()
	{
		Initialize();
	}

	protected override void OnDestroy()
	{
		Cleanup();
		base.OnDestroy();
	}

	private void Initialize()
	{
		// The null check loads the config only once, even if Initialize runs again; asset queries
		// are released once the entries are copied.
		if(buildingMelodyParameters == null)
		{
			buildingMelodyParameters = new Dictionary<int, CityBuildingAudioParameters.MelodyParameter>();

			var config = AssetStore.Instance.GetAsset<CityBuildingAudioParameters>(this, AssetStore.GetAssetName(AssetChannel.AudioConfig, "CityBuilding"));
			for(int i = 0; i < config.melodyParameters.Length; i++)
			{
				buildingMelodyParameters[config.melodyParameters[i].buildingId] = config.melodyParameters[i];
			}

			AssetStore.Instance.ClearQueriedAssets(this);
		}

		// Each subscription is followed by a direct call so the flags and parameters are set
		// before the first change arrives.
		NavigationController.Instance.ObserveCamera(OnCameraUpdated);
		OnCameraUpdated();

		LandStore.Instance.lands.Observe(OnLandsUpdated);
		OnLandsUpdated();

		KrakenScreenController.Instance.attackIndicator.Observe(OnAttackIndicatorUpdated);
		OnAttackIndicatorUpdated();
		// The UI stack handler isn't called here; CheckConversationOverlay calls it, but only when
		// a conversation overlay exists.
		KrakenScreenController.Instance.ObserveUIStack(OnScreenStackUpdate);

		CheckConversationOverlay();
	}

	private void Cleanup()
	{
		if(LandStore.Instance != null && LandStore.Instance.lands != null)
		{
			foreach(var key in landKeysObserved)
			{
				LandStore.Instance.lands.RemoveObservationOnKey(key, OnLandKeyUpdated);
			}

			LandStore.Instance.lands.RemoveObservation(OnLandsUpdated);
		}
		landKeysObserved.Clear();

		if(NavigationController.Instance != null)
		{
			NavigationController.Instance.RemoveCameraObservation(OnCameraUpdated);
		}

		if(KrakenScreenController.Instance != null)
		{
			if(KrakenScreenController.Instance.attackIndicator != null)
			{
				KrakenScreenController.Instance.attackIndicator.RemoveObservation(OnAttackIndicatorUpdated);
			}

			KrakenScreenController.Instance.RemoveUIStackObservation(OnScreenStackUpdate);
		}

		if(CityLayoutController.Instance != null)
		{
			CityLayoutController.Instance.RemoveLandSelectionObservation(OnLandSelectionUpdate);
		}
	
		if(currentSelectedLandId >= 0 && LandStore.Instance != null)
		{
			LandStore.Instance.lands.RemoveObservationOnKey(currentSelectedLandId, OnLandUpdate);
		}
	}

	private void OnLandsUpdated()
	{
		// Attaches observers only to keys not seen before; keys of lands that are removed stay in
		// landKeysObserved until Cleanup.
		foreach(var land in LandStore.Instance.lands)
		{
			if(!landKeysObserved.Contains(land.Key))
			{
				LandStore.Instance.lands.ObserveKey(land.Key, OnLandKeyUpdated);
				landKeysObserved.Add(land.Key);
			}
		}
	}

	private void OnLandKeyUpdated(Land oldLand, Land newLand)
	{
		CheckPlayConstructionFinished(oldLand, newLand);
	}

	private void OnCameraUpdated()
	{
		// inCity comes from notInRealmView, while selection tracking below uses the separate
		// inCityView flag.
		inCity = NavigationController.Instance.notInRealmView;

		if(NavigationController.Instance.inCityView)
		{
			CityLayoutController.Instance.ObserveLandSelections(OnLandSelectionUpdate);
		}
		else if(CityLayoutController.Instance != null)
		{
			CityLayoutController.Instance.RemoveLandSelectionObservation(OnLandSelectionUpdate);
		}

		UpdateBackgroundState();
	}

	private void OnAttackIndicatorUpdated()
	{
		var isUnderAttack = KrakenScreenController.Instance.attackIndicator.hasIncomingAttack;
		Instance.SetUnderAttack(isUnderAttack);
	}

	private void OnScreenStackUpdate()
	{
		// Ducking is on when the sum of all stack counts and extra views is above zero; for
		// example, one open dialog and nothing else gives 1 > 0, so Menu_Duck is set to 1.
		var hasMenuStack = KrakenScreenController.Instance.MenuCount + KrakenScreenController.Instance.DialogCount + KrakenScreenController.Instance.ModalCount + KrakenScreenController.Instance.PopupCount + additionalViewsShowing.Count > 0;
		Instance.SetMenuDuck(hasMenuStack);

		var isInStore = KrakenScreenController.Instance.IsMenuActive<StoreMenuController>();
		// The background state is recomputed only when the store flag flips, not on every stack
		// change.
		if(isInStore != inStore)
		{
			inStore = isInStore;
			UpdateBackgroundState();
		}
	}

	private void OnLandSelectionUpdate(int landId)
	{
		Land land;

		var buildingId = 0;
		// buildingId stays 0 for a negative id, a missing land, a land with no building or a
		// building of level 0; that id is then looked up like any other in
		// SetSelectedCityBuilding.
		if(landId >= 0 && LandStore.Instance.lands.TryGetValue(landId, out land) && land.userBuilding != null && land.userBuilding.level > 0)
		{
			buildingId = land.userBuilding.levelRegenUnitId;
		}
		Instance.SetSelectedCityBuilding(buildingId);

		// The key observer moves only when the selection changes; OnLandUpdate passes the same id
		// back in, so it refreshes the melody without subscribing again.
		if(currentSelectedLandId != landId)
		{
			if(currentSelectedLandId >= 0) 
			{
				LandStore.Instance.lands.RemoveObservationOnKey(currentSelectedLandId, OnLandUpdate);
			}
			if(landId >= 0)
			{
				LandStore.Instance.lands.ObserveKey(landId, OnLandUpdate);
			}
		}
		currentSelectedLandId = landId;
	}

	private void OnLandUpdate(Land oldLand, Land newLand)
	{
		OnLandSelectionUpdate(currentSelectedLandId);
	}

	private void CheckPlayConstructionFinished(Land oldLand, Land newLand)
	{
		// Counts as finished only when the old land had a construction, the new one has none but
		// has a building, and the player is in the city.
		if(inCity && oldLand != null && newLand != null && oldLand.construction != null && newLand.construction == null && newLand.userBuilding != null)
		{
			AudioController.Instance.PlayInterfaceCityConstructionFinished();
		}
	}

	private void UpdateBackgroundState()
	{
		// Priority is store, then city, then realm activity, then the plain realm, so opening the
		// store during a realm battle plays store audio.
		if(inStore)
		{
			BackgroundAudioSequenceController.Instance.StartBackgroundAudio(BackgroundAudioSequenceController.BackgroundState.STORE);
		}
		else if(inCity)
		{
			BackgroundAudioSequenceController.Instance.StartBackgroundAudio(BackgroundAudioSequenceController.BackgroundState.CITY);
		}
		else if(hasRealmActivity)
		{
			BackgroundAudioSequenceController.Instance.StartBackgroundAudio(BackgroundAudioSequenceController.BackgroundState.REALM_BATTLE);
		}
		else
		{
			BackgroundAudioSequenceController.Instance.StartBackgroundAudio(BackgroundAudioSequenceController.BackgroundState.REALM);
		}
	}

	public void AddAdditionalDuckingView(GameObject caller)
	{
		additionalViewsShowing.Add(caller);
		OnScreenStackUpdate();
	}

	public void RemoveAdditionalDuckingView(GameObject caller)
	{
		additionalViewsShowing.Remove(caller);
		OnScreenStackUpdate();
	}

	private void CheckConversationOverlay()
	{
		var conversation = KrakenScreenController.Instance.GetOverlay<ConversationOverlayController>();
		if(conversation != null)
		{
			if(conversation.gameObject.activeSelf)
			{
				additionalViewsShowing.Add(conversation.gameObject);
			}
			else
			{
				additionalViewsShowing.Remove(conversation.gameObject);
			}
			OnScreenStackUpdate();
		}
	}

	public void UpdateRealmState(bool inBattle, bool hasOutgoingMarch, bool hasReturningMarch)
	{
		// Changes made while in the city don't trigger an update, but the new values are still
		// stored below, so leaving the city uses them through OnCameraUpdated.
		bool changed = ! inCity && ((realmInBattle != inBattle) || (realmHasOutgoingMarch != hasOutgoingMarch) || (realmHasReturningMarch != hasReturningMarch));

		realmInBattle = inBattle;
		realmHasOutgoingMarch = hasOutgoingMarch;
		realmHasReturningMarch = hasReturningMarch;

		if(changed)
		{
			UpdateBackgroundState();
		}
	}

	public void SetSelectedCityBuilding(int buildingId)
	{
		currentBuildingMelodyParameter = null;

		CityBuildingAudioParameters.MelodyParameter buildingMelody = null;
		buildingMelodyParameters.TryGetValue(buildingId, out buildingMelody);

		if(buildingMelody != null)
		{
			SetLandSelectionParameter(buildingMelody);

			currentBuildingMelodyParameter = buildingMelody;
		}
		else
		{
			SetLandSelectionParameter(null);
		}
	}

	private void SetLandSelectionParameter(CityBuildingAudioParameters.MelodyParameter selectedLandParameter)
	{
		// Every configured building's parameters are first reset to their deselected values, and
		// then the selected building's values are applied; a parameter shared by two buildings
		// ends up with the selected value.
		foreach(var melodyParameter in buildingMelodyParameters)
		{
			for(int i = 0; i < melodyParameter.Value.parameterSettings.Length; i++)
			{
				var setting = melodyParameter.Value.parameterSettings[i];
				BackgroundAudioSequenceController.Instance.SetStateParameter(setting.parameterName, setting.deselectedParameterValue);
			}
		}

		if(selectedLandParameter != null)
		{
			for(int i = 0; i < selectedLandParameter.parameterSettings.Length; i++)
			{
				var setting = selectedLandParameter.parameterSettings[i];
				BackgroundAudioSequenceController.Instance.SetStateParameter(setting.parameterName, setting.selectedParameterValue);
			}
		}
	}

	public void SetAmbienceCityParams(float moat)
	{
		// The moat value is scaled by ten, so 0.5 sets Moat to 5.
		BackgroundAudioSequenceController.Instance.SetStateParameter("Moat", 10f * moat);
	}

	public void SetAmbienceRealmParams(float water, float beach, float lava, float desert, float grass, float swamp, float ice, bool hasOutgoingMarch, bool hasReturningMarch, bool hasBattle)
	{
		// Terrain weights are scaled by 100, so a lava weight of 0.25 sets Lava_Vol to 25.
		BackgroundAudioSequenceController.Instance.SetStateParameter("Lava_Vol", 100f * lava);
		BackgroundAudioSequenceController.Instance.SetStateParameter("Desert_Vol", 100f * desert);
		BackgroundAudioSequenceController.Instance.SetStateParameter("Grass_Vol", 100f * grass);
		BackgroundAudioSequenceController.Instance.SetStateParameter("Swamp_Vol", 100f * swamp);
		BackgroundAudioSequenceController.Instance.SetStateParameter("Ice_Vol", 100f * ice);

		// Battle outranks an outgoing march, and an outgoing march outranks a returning one; with
		// none of the three, the state stays DEFAULT.
		RealmMusicStateController.State desiredState = RealmMusicStateController.State.DEFAULT;
		if(hasBattle)
		{
			desiredState = RealmMusicStateController.State.BATTLE;
		}
		else if(hasOutgoingMarch)
		{
			desiredState = RealmMusicStateController.State.MARCH_TO_BATTLE;
		}
		else if(hasReturningMarch)
		{
			desiredState = RealmMusicStateController.State.MARCH_RETURN;
		}
		
		// The realm music controller is told only when the state differs from the last one sent,
		// so repeated calls with the same state don't restart a transition.
		if(desiredState != lastRealmState)
		{
			realmMusicStateController.TransitionToState(desiredState);
			lastRealmState = desiredState;
		}
	}

	public void SetUnderAttack(bool isUnderAttack)
	{
		BackgroundAudioSequenceController.Instance.SetStateParameter("In_Battle", isUnderAttack ? 1.0f : 0.0f);
	}

	public void SetMenuDuck(bool hasMenuStack)
	{
		BackgroundAudioSequenceController.Instance.SetStateParameter("Menu_Duck", hasMenuStack ? 1.0f : 0.0f);
	}
}
