/*
 * Runs the tutorial flow. Store observers and trigger changes schedule a check one frame later.
 * For each unfinished track, that check finds the next stage and decides whether it has started.
 * It then either queues a completed stage for the server or works out the current sub step from
 * the active triggers. A sub step change starts and ends hooks; delayed hooks run as stored
 * coroutines so they can be cancelled. Active hooks are reference counted and published by type
 * through an observable dictionary. TutorialUIItem objects register by name, so string hooks reach
 * them whichever side appears first. Completed stages are reported one at a time, and the retry
 * delay doubles on each error.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json.Linq;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;

public class TutorialController : SingletonBehaviour<TutorialController>
{
	/// <summary>
	/// Sent with every remote request while the controller runs; TryCheckCoroutine sets it to "1"
	/// or "0" and StopRunning removes it.
	/// </summary>
	private const string TUTORIAL_RUNNING_HTTP_HEADER = "Tutorial-Running";

	[Header("Test Params")]
	public bool forceContinueRunning;

	/// <summary>
	/// Per-track progress marker. -2 (also what a missing key reads as) means the current stage has
	/// not started. -1 means it started but no sub step matched. 0 or more is the index of the last
	/// matched sub step.
	/// </summary>
	protected Dictionary<int, int> previousSubStepIndexByTrack = new Dictionary<int, int>();
	protected HashSet<TutorialTrigger> activeTriggers = new HashSet<TutorialTrigger>();
	/// <summary>
	/// One trigger per checkpoint id, kept so the same instance can later be removed from
	/// activeTriggers.
	/// </summary>
	protected Dictionary<int, IntTutorialTrigger> activeTutorialCheckpoints = new Dictionary<int, IntTutorialTrigger>();

	protected Dictionary<int, HashSet<TutorialHook>> activeHooksByTrack = new Dictionary<int, HashSet<TutorialHook>>();
	/// <summary>
	/// Delayed hooks mapped to their coroutine enumerators, kept so StopCoroutine can cancel them
	/// before they fire.
	/// </summary>
	protected Dictionary<int, Dictionary<TutorialHook, IEnumerator>> pendingHooksByTrack = new Dictionary<int, Dictionary<TutorialHook, IEnumerator>>();
	protected Dictionary<TutorialHook, int> activeHookInstanceCounts = new Dictionary<TutorialHook, int>();
	/// <summary>
	/// Observers watch keys here. NotifyKeyObservers is sometimes called with the same set as old
	/// and new value, only to make observers re-evaluate.
	/// </summary>
	public ObservableDictionary<TutorialHook.HookType, HashSet<TutorialHook>> activeHooksByType = new ObservableDictionary<TutorialHook.HookType, HashSet<TutorialHook>>();

	protected Dictionary<string, HashSet<TutorialUIItem>> tutorialUIItemsByName = new Dictionary<string, HashSet<TutorialUIItem>>();

	/// <summary>
	/// Track to stage numbers finished locally but not yet confirmed by the server.
	/// </summary>
	protected Dictionary<int, List<int>> completedTutorialsToSubmit = new Dictionary<int, List<int>>();
	/// <summary>
	/// True while a submission chain is in flight so a second one is not started; it returns to
	/// false only when a pass finds nothing left to submit.
	/// </summary>
	private bool tutorialSubmissionRunning;

	private Coroutine tutorialCheckCoroutine;

	private bool running = true;
	/// <summary>
	/// Frame of the last store-driven check, so several store changes in one frame cause a single
	/// TryCheck.
	/// </summary>
	private int lastCheckFrame = -1;

	/// <summary>
	/// Seconds to wait before resubmitting after a failure; doubled per error up to 10 and reset to
	/// 0.5 on success.
	/// </summary>
	float tutorialErrorResubmitDelay = 0.5f;

	public static TutorialController RunningInstance
	{
		get
		{
			// Null only when an instance exists but has stopped; with no instance this returns
			// Instance itself.
			if( Instance != null && !Instance.IsRunning() )
			{
				return null;
			}
			return Instance;
		}
	}

	protected void OnEnable()
	{
		TutorialStore.Instance.userTutorials.Observe(HookCheck);
		TutorialStore.Instance.tutorialCheckpoints.ObserveDiff(OnTutorialCheckpointUpdate);
		// Passes the current checkpoint set as all added and nothing removed, so existing
		// checkpoints become triggers at once.
		OnTutorialCheckpointUpdate( TutorialStore.Instance.tutorialCheckpoints, null );

		RequirementStore.Instance.userRequirements.Observe(HookCheck);
		HeroStore.Instance.userHeroes.Observe(HookCheck);

		LandStore.Instance.userLandStates.Observe(HookCheck);

		TroopStore.Instance.allTroops.Observe(HookCheck);
		TroopStore.Instance.allInjuredTroops.Observe(HookCheck);

		QuestStore.Instance.observableQuestInfo.Observe(HookCheck);
		GroupStore.Instance.groupInfo.Observe(HookCheck);

		TryCheck();
	}

	/// <summary>
	/// Unregisters the observers added in OnEnable; this also runs when TryCheckCoroutine sets
	/// enabled to false.
	/// </summary>
	protected void OnDisable()
	{
		TutorialStore.Instance.userTutorials.RemoveObservation(HookCheck);
		TutorialStore.Instance.tutorialCheckpoints.RemoveDiffObservation(OnTutorialCheckpointUpdate);

		RequirementStore.Instance.userRequirements.RemoveObservation(HookCheck);
		HeroStore.Instance.userHeroes.RemoveObservation(HookCheck);

		LandStore.Instance.userLandStates.RemoveObservation(HookCheck);

		TroopStore.Instance.allTroops.RemoveObservation(HookCheck);
		TroopStore.Instance.allInjuredTroops.RemoveObservation(HookCheck);

		QuestStore.Instance.observableQuestInfo.RemoveObservation(HookCheck);
		GroupStore.Instance.groupInfo.RemoveObservation(HookCheck);
	}

	public bool IsRunning()
	{
		return running;
	}

	public void StopRunning()
	{
		// Cleared first so trigger, UI item and store callbacks arriving during or after teardown
		// do nothing.
		running = false;

		// Stop anything that might be running at any time.
		foreach( KeyValuePair<int, Dictionary<TutorialHook, IEnumerator>> track in pendingHooksByTrack )
		{
			foreach( KeyValuePair<TutorialHook, IEnumerator> hook in track.Value )
			{
				// Cancels delayed hooks so none begins after stopping.
				StopCoroutine( hook.Value );
			}
		}

		KrakenApplication.Instance.remoteClient.CustomHeaders.Remove(TUTORIAL_RUNNING_HTTP_HEADER);

		// Bookkeeping is dropped without EndHook, so RevokeHook is not called on UI items;
		// completedTutorialsToSubmit, activeTutorialCheckpoints and the sub step markers are kept.
		tutorialUIItemsByName.Clear();
		activeTriggers.Clear();
		activeHooksByType.Clear();
		activeHooksByTrack.Clear();
		pendingHooksByTrack.Clear();
		activeHookInstanceCounts.Clear();
	}

	public void OnCityLoaded()
	{
		// Re-sends the current HIGHLIGHT_LAND set (null if none) with a null old value, so land
		// observers can apply it to the newly loaded city.
		activeHooksByType.NotifyKeyObservers( TutorialHook.HookType.HIGHLIGHT_LAND, null, activeHooksByType.BackingDictionary().GetValueOrNull( TutorialHook.HookType.HIGHLIGHT_LAND ) );
	}

	public void AddTrigger( TutorialTrigger trigger )
	{
		if( running )
		{
			// Only a trigger not already in the set schedules a check.
			if( activeTriggers.Add( trigger ) )
			{
				TryCheck();
			}
		}
	}

	public void RemoveTrigger( TutorialTrigger trigger, bool withCheck = true )
	{
		// Removal happens even after stopping; a check is scheduled only when requested and still
		// running.
		if( activeTriggers.Remove( trigger ) )
		{
			if( withCheck && running )
			{
				TryCheck();
			}
		}
	}

	public void AddTutorialUIItem( TutorialUIItem tutorialUIItem )
	{
		// Avoid doing any additional work if we've stopped checking for tutorials
		if( !running )
		{
			return;
		}

		HashSet<TutorialUIItem> tutorialUIItemSet;
		// Creates the set for this name on first use, and also replaces a stored null.
		if( !tutorialUIItemsByName.TryGetValue( tutorialUIItem.tutorialItemName, out tutorialUIItemSet ) || tutorialUIItemSet == null )
		{
			tutorialUIItemSet = new HashSet<TutorialUIItem>();
			tutorialUIItemsByName[ tutorialUIItem.tutorialItemName ] = tutorialUIItemSet;
		}

		// Hooks are applied only when the item is newly added, so an item that registers late
		// still receives hooks begun before it existed. Hooks of these types are treated as
		// StringTutorialHook and matched on strParameter against the item name.
		if( tutorialUIItemSet.Add( tutorialUIItem ) )
		{
			HashSet<TutorialHook> hooks;

			if( activeHooksByType.TryGetValue( TutorialHook.HookType.DISABLE_INTERACTIVITY, out hooks ) )
			{
				foreach( TutorialHook hook in hooks )
				{
					var strHook = hook as StringTutorialHook;
					if( strHook.strParameter == tutorialUIItem.tutorialItemName )
					{
						tutorialUIItem.ApplyHook( hook );
					}
				}
			}

			if( activeHooksByType.TryGetValue( TutorialHook.HookType.FORCE_INTERACTIVITY, out hooks ) )
			{
				foreach( TutorialHook hook in hooks )
				{
					var strHook = hook as StringTutorialHook;
					if( strHook.strParameter == tutorialUIItem.tutorialItemName )
					{
						tutorialUIItem.ApplyHook( hook );
					}
				}
			}

			if( activeHooksByType.TryGetValue( TutorialHook.HookType.DISABLE_GAMEOBJECT, out hooks ) )
			{
				foreach( TutorialHook hook in hooks )
				{
					var strHook = hook as StringTutorialHook;
					if( strHook.strParameter == tutorialUIItem.tutorialItemName )
					{
						tutorialUIItem.ApplyHook( hook );
					}
				}
			}

			if( activeHooksByType.TryGetValue( TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT, out hooks ) )
			{
				foreach( TutorialHook hook in hooks )
				{
					var strHook = hook as StringTutorialHook;
					if( strHook.strParameter == tutorialUIItem.tutorialItemName )
					{
						tutorialUIItem.ApplyHook( hook );

						// Make sure conditional expressions take into account the presence of the TutorialUIItem.
						activeHooksByType.NotifyKeyObservers( TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT, hooks, hooks );
					}
				}
			}

			// POINT_GAMEOBJECT hooks are not applied to the item; observers are only re-notified.
			if( activeHooksByType.TryGetValue( TutorialHook.HookType.POINT_GAMEOBJECT, out hooks ) )
			{
				foreach( TutorialHook hook in hooks )
				{
					var strHook = hook as StringTutorialHook;
					if( strHook.strParameter == tutorialUIItem.tutorialItemName )
					{
						// Make sure conditional expressions take into account the presence of the TutorialUIItem.
						activeHooksByType.NotifyKeyObservers( TutorialHook.HookType.POINT_GAMEOBJECT, hooks, hooks );
					}
				}
			}
		}
	}

	public void RemoveTutorialUIItem( TutorialUIItem tutorialUIItem )
	{
		// Avoid doing any additional work if we've stopped checking for tutorials
		if( !running )
		{
			return;
		}

		HashSet<TutorialUIItem> tutorialUIItemSet;
		if( tutorialUIItemsByName.TryGetValue( tutorialUIItem.tutorialItemName, out tutorialUIItemSet ) && tutorialUIItemSet != null )
		{
			// The item leaves the set without its hooks being revoked, and an empty set stays
			// under the name.
			tutorialUIItemSet.Remove( tutorialUIItem );

			HashSet<TutorialHook> activeHighlightHooks;

			// Re-notifies observers of matching highlight hooks so anything depending on the
			// item's presence updates.
			if( activeHooksByType.TryGetValue( TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT, out activeHighlightHooks ) )
			{
				foreach( TutorialHook hook in activeHighlightHooks )
				{
					var strHook = hook as StringTutorialHook;
					if( strHook.strParameter == tutorialUIItem.tutorialItemName )
					{
						activeHooksByType.NotifyKeyObservers(
							TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT,
							activeHighlightHooks,
							activeHighlightHooks );
					}
				}
			}

			if( activeHooksByType.TryGetValue( TutorialHook.HookType.POINT_GAMEOBJECT, out activeHighlightHooks ) )
			{
				foreach( TutorialHook hook in activeHighlightHooks )
				{
					var strHook = hook as StringTutorialHook;
					if( strHook.strParameter == tutorialUIItem.tutorialItemName )
					{
						activeHooksByType.NotifyKeyObservers(
							TutorialHook.HookType.POINT_GAMEOBJECT,
							activeHighlightHooks,
							activeHighlightHooks );
					}
				}
			}
		}
	}

	public HashSet<TutorialUIItem> GetTutorialUIItems( string tutorialItemName, bool filterInactive = true )
	{
		if( filterInactive )
		{
			var registeredItems = tutorialUIItemsByName.GetValueOrNull( tutorialItemName );
			if( registeredItems != null )
			{
				var activeItems = new HashSet<TutorialUIItem>();
				foreach( var elem in registeredItems )
				{
					if( elem.gameObject.activeInHierarchy )
					{
						activeItems.Add( elem );
					}
				}
				// A new set holding only items active in the hierarchy, possibly empty; null means
				// the name was never registered.
				return activeItems;
			}
			return null;
		}
		else
		{
			// This is the internal set itself, so changes made by the caller alter registration.
			return tutorialUIItemsByName.GetValueOrNull( tutorialItemName );
		}
	}

	public void OnTutorialCheckpointUpdate( IEnumerable<int> addedCheckpoints, IEnumerable<int> removedCheckpoints )
	{
		IntTutorialTrigger tutorialCheckpointTrigger = null;
		// A null side is skipped; the seeding call from OnEnable passes null for removed.
		if( addedCheckpoints != null )
		{
			foreach( int added in addedCheckpoints )
			{
				// An id already known is ignored, so duplicates in added create no second trigger.
				if( !activeTutorialCheckpoints.TryGetValue( added, out tutorialCheckpointTrigger ) )
				{
					tutorialCheckpointTrigger = new IntTutorialTrigger();
					tutorialCheckpointTrigger.triggerType = TutorialTrigger.TriggerType.TUTORIAL_CHECKPOINT_TRIGGER;
					tutorialCheckpointTrigger.intParameter = added;
					activeTutorialCheckpoints[ added ] = tutorialCheckpointTrigger;
					AddTrigger( tutorialCheckpointTrigger );
				}
			}
		}

		if( removedCheckpoints != null )
		{
			foreach( int removed in removedCheckpoints )
			{
				if( activeTutorialCheckpoints.TryGetValue( removed, out tutorialCheckpointTrigger ) )
				{
					RemoveTrigger( tutorialCheckpointTrigger );
					activeTutorialCheckpoints.Remove( removed );
				}
			}
		}
	}

	public void OnTutorialSuccess( int tutorialTrack, int tutorialStage )
	{
		List<int> dirtyStageForTrack = null;
		if( completedTutorialsToSubmit.TryGetValue( tutorialTrack, out dirtyStageForTrack ) )
		{
			// Drops the stage the server confirmed; the pass started below then submits the next
			// pending stage, chaining until every list is empty.
			dirtyStageForTrack.Remove( tutorialStage );
		}

		tutorialErrorResubmitDelay = 0.5f;
		StartCoroutine( SubmitTutorialStagesAfterDelay(0) );
	}

	public void OnTutorialError()
	{
		// Starting from 0.5 after a success, consecutive errors wait 1, 2, 4 and 8 seconds, then
		// 10 seconds for every later error.
		tutorialErrorResubmitDelay = Mathf.Min( tutorialErrorResubmitDelay * 2, 10f );
		StartCoroutine( SubmitTutorialStagesAfterDelay( tutorialErrorResubmitDelay ) );
	}

	public IEnumerator SubmitTutorialStagesAfterDelay( float delay )
	{
		if( delay > 0 )
		{
			yield return new WaitForSeconds( delay );
		}

		// Each non-empty list overwrites the candidate, so the pair chosen is the first stage of
		// the last non-empty list in the dictionary's enumeration order.
		JALMELIO.Tuple<int, int> tutorialToSubmit = null;
		foreach( var track in completedTutorialsToSubmit )
		{
			if( track.Value.Count <= 0 )
			{
				continue;
			}

			tutorialToSubmit = new JALMELIO.Tuple<int, int>( track.Key, track.Value[0] );

		}

		if( tutorialToSubmit != null )
		{
			// Both callbacks start another pass, so the chain ends only through the else branch.
			TutorialManager.ReportTutorialStage(
				tutorialToSubmit.First,
				tutorialToSubmit.Second,
				KrakenUtility.GetDefaultSuccessCallback(
					null,
					(JObject data) =>
					{
						OnTutorialSuccess( tutorialToSubmit.First, tutorialToSubmit.Second );
					} ),
				KrakenUtility.GetDefaultFailureCallback(
					null,
					(JObject data, string error ) =>
					{
						OnTutorialError();
					},
					skipAlert: false ),
					true );
		}
		else
		{
			// Nothing pending, so CheckTutorialStage may start a new chain later.
			tutorialSubmissionRunning = false;
		}
	}

	protected void HookCheck()
	{
		// Avoid doing any additional work if we've stopped checking for tutorials
		if( !running )
		{
			return;
		}

		if( Time.frameCount == lastCheckFrame )
		{
			return;
		}
		lastCheckFrame = Time.frameCount;
		TryCheck();
	}

	bool TutorialShouldBeStarted( TutorialStage tutorialStage )
	{
		// A missing track reads as -2; -1 or more means the stage is already under way.
		bool started = previousSubStepIndexByTrack.GetValueOrDefault( tutorialStage.tutorialTrack, -2 ) >= -1;

		// Only an unstarted stage asks CanStart; setting -1 skips that test on later checks until
		// completion resets the marker to -2.
		if( !started && tutorialStage.CanStart( activeTriggers ) )
		{
			previousSubStepIndexByTrack[ tutorialStage.tutorialTrack ] = -1;
			started = true;
		}

		return started;
	}

	public void TryCheck( bool forceCheck = false )
	{
		// Calls made while a check is scheduled merge into it; forceCheck starts another coroutine
		// regardless and overwrites the stored reference.
		if( tutorialCheckCoroutine == null || forceCheck )
		{
			tutorialCheckCoroutine = StartCoroutine( TryCheckCoroutine( forceCheck ) );
		}
	}

	protected IEnumerator TryCheckCoroutine( bool forceCheck )
	{
		// Waits one frame so triggers and store changes from the current frame are handled
		// together.
		yield return null;
		// Cleared before the checks run, so TryCheck calls made by hooks begun during this pass
		// schedule a fresh pass.
		tutorialCheckCoroutine = null;

		bool tutorialStageRunning = false;

		foreach( int tutorialTrack in TechTreeStore.Instance.techTree.tutorials.Keys )
		{
			if( TutorialStore.Instance.completedTutorials.Contains( tutorialTrack ) )
			{
				continue;
			}

			int currentStage;
			// No entry means no stage of this track has finished yet; stage keys start at 1.
			if( !TutorialStore.Instance.currentTutorialStage.TryGetValue( tutorialTrack, out currentStage ) )
			{
				currentStage = 0;
			}
			TutorialStage trackStage = null;

			// Looks up the stage after the last finished one; for example, currentStage 3 looks up
			// stage 4.
			if( !TechTreeStore.Instance.techTree.tutorials[ tutorialTrack ].TryGetValue( currentStage + 1, out trackStage ) )
			{
				Logging.LogError( "{0}: Missing Tutorial! track:{1} stage:{2}", new object[] { Logging.GetLogPrefix( this ), tutorialTrack, currentStage + 1 } );
				continue;
			}

			if( TutorialShouldBeStarted( trackStage ) )
			{
				tutorialStageRunning = true;
				CheckTutorialStage( trackStage, forceCheck );
			}
		}

		KrakenApplication.Instance.remoteClient.CustomHeaders[ TUTORIAL_RUNNING_HTTP_HEADER ] = tutorialStageRunning ? "1" : "0";

		// Once the completed count reaches the valid track count the controller stops; setting
		// enabled to false makes Unity call OnDisable, removing the store observers.
		if( TutorialStore.Instance.completedTutorials.Count >= TechTreeStore.Instance.validTutorialTracks().Count  )
		{
			if( !forceContinueRunning )
			{
				StopRunning();
			}
			enabled = false;
		}
	}

	protected void CheckTutorialStage( TutorialStage currentStage, bool forceCheck = false )
	{
		if( currentStage.IsComplete() )
		{
			// Mark as complete
			List<int> dirtyStageForTrack = null;
			if( !completedTutorialsToSubmit.TryGetValue( currentStage.tutorialTrack, out dirtyStageForTrack ) )
			{
				dirtyStageForTrack = new List<int>();
				completedTutorialsToSubmit[ currentStage.tutorialTrack ] = dirtyStageForTrack;
			}

			// Later checks of a stage already queued skip cleanup and go straight to submission
			// and the next-stage lookup.
			if( !dirtyStageForTrack.Contains( currentStage.tutorialStage ) )
			{
				dirtyStageForTrack.Add( currentStage.tutorialStage );

				// Clean up any pending or active hooks.
				HashSet<TutorialHook> hooks = null;
				if( activeHooksByTrack.TryGetValue( currentStage.tutorialTrack, out hooks ) && hooks != null )
				{
					foreach( TutorialHook hook in hooks )
					{
						EndHook(hook);
					}
					hooks.Clear();
				}

				Dictionary<TutorialHook, IEnumerator> pendingHooks = null;
				if( pendingHooksByTrack.TryGetValue( currentStage.tutorialTrack, out pendingHooks ) && pendingHooks != null )
				{
					foreach( KeyValuePair<TutorialHook, IEnumerator> hook in pendingHooks )
					{
						StopCoroutine( hook.Value );
					}
					pendingHooks.Clear();
				}

				// The next stage of this track must pass CanStart again before it runs.
				previousSubStepIndexByTrack[ currentStage.tutorialTrack ] = -2;
			}

			if( !tutorialSubmissionRunning )
			{
				tutorialSubmissionRunning = true;
				StartCoroutine( SubmitTutorialStagesAfterDelay(0) );
			}

			// If we're complete, see if there's a next stage that should start
			if( TechTreeStore.Instance.techTree.tutorials[ currentStage.tutorialTrack ].TryGetValue( currentStage.tutorialStage + 1, out currentStage ) && TutorialShouldBeStarted( currentStage ) )
			{
				CheckTutorialStage( currentStage );
			}
		}
		else if( currentStage.subSteps.Count > 0 )
		{
			int previousStepIndex = previousSubStepIndexByTrack.GetValueOrDefault( currentStage.tutorialTrack, -2 );

			// Double check all the substep triggers to get the current substep index.
			int subStepCount = currentStage.subSteps.Count;
			int newSubStepIndex = -1;
			// Scanning from the end, the highest index whose triggers are met wins. With three sub
			// steps where only 0 and 1 are met, newSubStepIndex is 1; with none met it is -1.
			for( int i=subStepCount-1; i>=0; i-- )
			{
				if( currentStage.subSteps[i].AreTriggersMet( activeTriggers ) )
				{
					newSubStepIndex = i;
					break;
				}
			}

			// Hooks are reconsidered only when the matched sub step changes, unless the caller
			// forces it.
			if( forceCheck || newSubStepIndex != previousStepIndex )
			{
				HashSet<TutorialHook> activeHooks = null;
				if( !activeHooksByTrack.TryGetValue( currentStage.tutorialTrack, out activeHooks ) || activeHooks == null )
				{
					activeHooks = new HashSet<TutorialHook>();
					activeHooksByTrack[ currentStage.tutorialTrack ] = activeHooks;
				}

				Dictionary<TutorialHook, IEnumerator> pendingHooks = null;
				if( !pendingHooksByTrack.TryGetValue( currentStage.tutorialTrack, out pendingHooks ) || pendingHooks == null )
				{
					pendingHooks = new Dictionary<TutorialHook, IEnumerator>();
					pendingHooksByTrack[ currentStage.tutorialTrack ] = pendingHooks;
				}

				// Start any hooks that should start with the new sub step.
				TutorialConversation conversation = null;
				// With no matched sub step nothing starts or ends, but the marker below is still
				// set to -1.
				if( newSubStepIndex >= 0 )
				{
					conversation = currentStage.subSteps[ newSubStepIndex ].conversation;
					if( conversation != null && conversation.ShouldDisplay( previousStepIndex, newSubStepIndex ) )
					{
						ConversationStore.Instance.InjectTutorialConversation( conversation );
					}

					// Hook step numbers are 1-based against the 0-based index, hence
					// newSubStepIndex + 1. At index 2 (step 3), a hook with start 4 and end 5 is
					// ended, one with start 2 and end 5 keeps running, and one with end 3 is
					// ended. Hooks without endSubStep are not touched here.
					for( int i = 0; i < currentStage.hooks.Count; ++i )
					{
						TutorialHook hook = currentStage.hooks[ i ];

						if( hook.endSubStep.HasValue )
						{
							if( hook.endSubStep.Value > newSubStepIndex + 1 )
							{
								// The hook has not reached its end yet; only stop it if it should not have started for this sub step.
								if( !hook.startSubStep.HasValue || hook.startSubStep.Value < (newSubStepIndex + 1) )
								{
									continue;
								}
							}

							if( activeHooks.Contains( hook ) )
							{
								EndHook( hook );
								activeHooks.Remove( hook );
							}

							IEnumerator hookEnumerator = null;
							if( pendingHooks.TryGetValue( hook, out hookEnumerator ) && hookEnumerator != null )
							{
								StopCoroutine( hookEnumerator );
								pendingHooks.Remove( hook );
							}
						}
					}

					// Start the hooks for the new sub step, which could include hooks that should end in one of the following steps.
					for( int i = 0; i < currentStage.hooks.Count; ++i )
					{
						TutorialHook hook = currentStage.hooks[ i ];

						// Hooks whose end step has been reached are never started.
						if( hook.endSubStep.HasValue && hook.endSubStep.Value <= newSubStepIndex + 1 )
						{
							continue;
						}

						if( activeHooks.Contains( hook ) || pendingHooks.ContainsKey( hook ) )
						{
							continue;
						}

						// Hooks without startSubStep, or starting before the current step, begin
						// now. A hook starting exactly at the current step also waits until this
						// step's conversation is confirmed complete.
						if( hook.startSubStep.HasValue && hook.startSubStep.Value >= (newSubStepIndex + 1) )
						{
							if( hook.startSubStep.Value != (newSubStepIndex + 1) )
							{
								continue; // Not Starting this hook until a future sub step
							}
							else
							{
								// This hook starts at index+1. Check to see if we have a conversation that waits on hooks to start.
								if( conversation != null &&
									!TutorialStore.Instance.IsConversationComplete( conversation, conversation.resetOnLogin || conversation.resetOnTrigger, true ) )
								{
									// We didn't confirm the conversation was complete, and we started it after this hook wants to start.
									continue;
								}
							}
						}

						if( hook.delay == 0 )
						{
							activeHooks.Add( hook );
							BeginHook( hook );
						}
						else
						{
							// The enumerator is stored so stage completion or a sub step change
							// can cancel it with StopCoroutine.
							IEnumerator hookEnumerator = PendingHookCoroutine( hook, activeHooks, pendingHooks );
							StartCoroutine( hookEnumerator );
							pendingHooks[ hook ] = hookEnumerator;
						}
					}
				}
			}

			// Recorded even when unchanged, so the next check compares against this pass.
			previousSubStepIndexByTrack[ currentStage.tutorialTrack ] = newSubStepIndex;
		}
	}

	IEnumerator PendingHookCoroutine( TutorialHook hook, HashSet<TutorialHook> activeHooks, Dictionary<TutorialHook, IEnumerator> pendingHooks )
	{
		// After the wait the hook moves from pending to active in the same per-track collections
		// CheckTutorialStage passed in.
		yield return new CustomWaitForSeconds( hook.delay );

		activeHooks.Add( hook );
		pendingHooks.Remove( hook );

		BeginHook( hook );
	}

	protected void BeginHook( TutorialHook hook )
	{
		int activeInstanceCount;

		// The first begin records 0 and applies the hook. Later begins for a hook already counted
		// only increment the count and return, so its effects are applied once.
		if( !activeHookInstanceCounts.TryGetValue( hook, out activeInstanceCount ) )
		{
			activeHookInstanceCounts[hook] = 0;
		}
		else
		{
			activeInstanceCount++;
			activeHookInstanceCounts[hook] = activeInstanceCount;
			return;
		}

		HashSet<TutorialHook> activeHooks = null;
		if( !activeHooksByType.TryGetValue( hook.hookType, out activeHooks ) || activeHooks == null )
		{
			activeHooks = new HashSet<TutorialHook>();
			activeHooks.Add( hook );
			activeHooksByType[ hook.hookType ] = activeHooks;
		}
		else if( activeHooks.Add( hook ) )
		{
			activeHooksByType.NotifyKeyObservers( hook.hookType, null, activeHooks );
		}

		switch( hook.hookType )
		{
		case TutorialHook.HookType.DISABLE_INTERACTIVITY:
		case TutorialHook.HookType.FORCE_INTERACTIVITY:
		case TutorialHook.HookType.DISABLE_GAMEOBJECT:
		case TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT:
			StringTutorialHook strHook = hook as StringTutorialHook;
			HashSet<TutorialUIItem> tutorialUIItemSet;
			// Applies the hook to every UI item registered under strParameter; items registering
			// later get it through AddTutorialUIItem.
			if( tutorialUIItemsByName.TryGetValue( strHook.strParameter, out tutorialUIItemSet ) )
			{
				foreach( TutorialUIItem tutorialUIItem in tutorialUIItemSet )
				{
					tutorialUIItem.ApplyHook( hook );
				}
			}
			break;
		case TutorialHook.HookType.SET_TUTORIAL_CHECKPOINT:
			TutorialStore.Instance.MarkTutorialCheckpoint( hook as TwoIntTutorialHook );
			break;
		case TutorialHook.HookType.FORCE_NAME_CHANGE:
			KrakenScreenController.Instance.ShowDialog<NameChangeDialogController>();
			break;
		default:
			// NOP
			break;
		}
	}

	protected void EndHook( TutorialHook hook )
	{
		int activeInstanceCount;
		// Ending a hook with no count entry, never begun or already torn down, does nothing.
		if( !activeHookInstanceCounts.TryGetValue( hook, out activeInstanceCount ) )
		{
			return;
		}

		activeInstanceCount--;
		activeHookInstanceCounts[hook] = activeInstanceCount;

		// A hook begun once holds 0, so ending it gives -1, which is not positive, and teardown
		// proceeds.
		if( activeInstanceCount > 0 )
		{
			return;
		}

		activeHookInstanceCounts.Remove( hook );

		HashSet<TutorialHook> activeHooks = null;
		if( activeHooksByType.TryGetValue( hook.hookType, out activeHooks ) && activeHooks != null )
		{
			activeHooks.Remove( hook );
			// Observers are notified even when the hook was not in the set.
			activeHooksByType.NotifyKeyObservers( hook.hookType, null, activeHooks );
		}

		switch( hook.hookType )
		{
		case TutorialHook.HookType.DISABLE_INTERACTIVITY:
		case TutorialHook.HookType.FORCE_INTERACTIVITY:
		case TutorialHook.HookType.DISABLE_GAMEOBJECT:
		case TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT:
			StringTutorialHook strHook = hook as StringTutorialHook;
			HashSet<TutorialUIItem> tutorialUIItemSet;
			if( tutorialUIItemsByName.TryGetValue( strHook.strParameter, out tutorialUIItemSet ) )
			{
				foreach( TutorialUIItem tutorialUIItem in tutorialUIItemSet )
				{
					tutorialUIItem.RevokeHook( hook );
				}
			}
			break;
		default:
			// NOP
			break;
		}
	}

	/// <summary>
	/// Counts distinct active hooks of the type, 0 when none are recorded.
	/// </summary>
	public int ActiveHookCount( TutorialHook.HookType hookType )
	{
		HashSet<TutorialHook> activeHooks;
		if( activeHooksByType.TryGetValue( hookType, out activeHooks ) && activeHooks != null )
		{
			return activeHooks.Count;
		}

		return 0;
	}
}
