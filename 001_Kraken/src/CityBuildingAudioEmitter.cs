/*
 * Plays audio for a city building as its BuildingController reports changes. A selection change
 * plays one event list and stops the events of the other, and an activity change stops the loops
 * tied to the old state and starts those tied to the new one. Activity states arrive as strings
 * and are mapped to ActivityState through a static lookup table. Start makes the first
 * subscriptions, and after that OnEnable and OnDisable add and remove them.
 */
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine;

public class CityBuildingAudioEmitter : AudioEmitter
{
	public enum ActivityState
	{
		/// <summary>
		/// ALL marks looping events that aren't tied to one activity state.
		/// </summary>
		ALL = -1,
		DEFAULT,
		BARRACKS_TRAINING,
		DRAGONSPIRE_HEALING,
		HOSPITAL_HEALING,
		TREASURESMITH_UNLOCKING,
		UNIVERSITY_RESEARCHING
	}

	[System.Serializable]
	public class ActivityStateAudioEventConfig : AudioEventConfig
	{
		[Tooltip("This event will only be triggered if the building is in the selected state")]
		public ActivityState activityState = ActivityState.ALL;
	}

	protected static Dictionary<string, ActivityState> activityStateMap;
	static CityBuildingAudioEmitter()
	{
		activityStateMap = new Dictionary<string, ActivityState>();

		activityStateMap["default"] = ActivityState.DEFAULT;
		activityStateMap["barracks_training"] = ActivityState.BARRACKS_TRAINING;
		activityStateMap["hero_healing"] = ActivityState.DRAGONSPIRE_HEALING;
		activityStateMap["troop_healing"] = ActivityState.HOSPITAL_HEALING;
		activityStateMap["chest_unlocking"] = ActivityState.TREASURESMITH_UNLOCKING;
		activityStateMap["researching"] = ActivityState.UNIVERSITY_RESEARCHING;
	}

	[Header("Building-specific audio settings")]
	public BuildingController buildingController;

	[Tooltip("Audio events to be played when the building is selected.  Looping events will automatically be stopped on de-select.")]
	public AudioEventConfig[] onBuildingSelectedPlayEvents;

	[Tooltip("Audio events to be played when the building is de-selected.  Looping events will automatically be stopped on next select.")]
	public AudioEventConfig[] onBuildingDeselectedPlayEvents;

	[Tooltip("Looping events when the building is in the active state")]
	public ActivityStateAudioEventConfig[] activityStateLoopingEvents;

	protected ActivityState activityState;

	/// <summary>
	/// Set at the end of Start so OnEnable, which runs before Start on first activation, doesn't
	/// subscribe a second time.
	/// </summary>
	private bool started;

 	protected static ActivityState GetActivityStateFromString(string activityState)
 	{
 		return activityStateMap.GetValueOrDefault(activityState);
 	}
 	
	private void Start()
	{
		buildingController.SelectionStateUpdated += OnBuildingSelectionStateChanged;
		buildingController.ActivityStateUpdated += OnBuildingActivityStateChanged;

		activityState = GetActivityStateFromString(buildingController.activityState);
		// Passing first as true is the only way ALL events get started, so they play once when the
		// emitter starts.
		OnBuildingActivityStateChanged(buildingController.activityState, true);
		started = true;
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if(started)
		{
			buildingController.SelectionStateUpdated += OnBuildingSelectionStateChanged;
			buildingController.ActivityStateUpdated += OnBuildingActivityStateChanged;
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();

		buildingController.SelectionStateUpdated -= OnBuildingSelectionStateChanged;
		buildingController.ActivityStateUpdated -= OnBuildingActivityStateChanged;
	}

	protected virtual void OnBuildingSelectionStateChanged(bool selected)
	{
		var config = (selected ? onBuildingSelectedPlayEvents : onBuildingDeselectedPlayEvents);
		for(int i = 0; i < config.Length; i++)
		{
			var item = config[i];
			PlayEvent(item);
		}

		// Events from the opposite list are stopped by name, so a looping select event ends on
		// deselect and the reverse.
		config = (selected ? onBuildingDeselectedPlayEvents : onBuildingSelectedPlayEvents);
		for(int i = 0; i < config.Length; i++)
		{
			var item = config[i];
			StopEvent(item.eventName);
		}
	}

	protected virtual void OnBuildingActivityStateChanged(string newActivityStateString)
	{
		OnBuildingActivityStateChanged(newActivityStateString, false);
	}

	protected virtual void OnBuildingActivityStateChanged(string newActivityStateString, bool first)
	{
		var newActivityState = GetActivityStateFromString(newActivityStateString);

		for(int i = 0; i < activityStateLoopingEvents.Length; i++)
		{
			var stateEvent = activityStateLoopingEvents[i];
			// Stops loops tied to the previous state; ALL events are never stopped here.
			if(stateEvent.activityState == activityState && stateEvent.activityState != ActivityState.ALL)
			{
				StopEvent(stateEvent.eventName);
			}

			// For example, moving from BARRACKS_TRAINING to DEFAULT stops the barracks loops and
			// plays the DEFAULT ones; if the new state equals the old one, its loops are stopped
			// and then played again.
			if(stateEvent.activityState == newActivityState || (stateEvent.activityState == ActivityState.ALL && first))
			{
				PlayEvent(stateEvent);
			}
		}

		activityState = newActivityState;
	}
}
