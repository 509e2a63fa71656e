/*
 * Tracks tutorial progress from the server together with locally persisted tutorial flags.
 * Updates, whether from a "tutorial" response or from GameState, go through
 * ProcessUpdatedTutorials. It merges stages into userTutorials, moves currentTutorialStage to the
 * highest completed stage per track, and marks a track completed when no usable next stage exists.
 * The first update also loads persisted conversation and checkpoint data from PreferenceStore,
 * dropping entries beyond current progress, so both loaders need currentTutorialStage filled
 * first. Conversations and checkpoints each keep a persisted set and a session set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Observation;
using JALMELIO.Extension;

public class TutorialStore : KrakenBaseStore<TutorialStore>
{
	/// <summary>
	/// Track id, then stage id, to the server's stage record; inner maps join storeTrx when
	/// created.
	/// </summary>
	public readonly ObservableDictionary<int, ObservableDictionary<int, UserTutorialStage>> userTutorials;
    /// <summary>
    /// The value is the highest completed stage id, not a count of completed stages.
    /// </summary>
    public readonly ObservableDictionary<int, int> currentTutorialStage;    //Tracks the current completion point of all tutorial tracks
    /// <summary>
    /// Observable list of checkpoint ids from both the stored and the session sets.
    /// </summary>
    public readonly ObservableList<int> tutorialCheckpoints;
	/// <summary>
	/// Tracks are added once their highest completed stage has no usable successor; nothing here
	/// removes them.
	/// </summary>
	public readonly HashSet<int> completedTutorials;

    public Dictionary<int, Dictionary<int, List<int>>> sessionTutorialConversations;       //All the conversations for the current play session
	public Dictionary<int, Dictionary<int, List<int>>> storedTutorialConversations;        //The stored versions of the tutorial conversations, can be checked by conversation controllers and the like
	/// <summary>
	/// Client time of the conversation load or last session reset, compared against in OnResume.
	/// </summary>
	private DateTime resetConversationDate;
	/// <summary>
	/// Checkpoints set without the store flag, kept only for this run.
	/// </summary>
	public HashSet<int> sessionTutorialCheckpoints;
	public HashSet<int> storedTutorialCheckpoints;

	public TutorialStore()
	{
		storeTrx.Add(userTutorials = new ObservableDictionary<int, ObservableDictionary<int, UserTutorialStage>>());
        storeTrx.Add(currentTutorialStage = new ObservableDictionary<int, int>());
		storeTrx.Add(tutorialCheckpoints = new ObservableList<int>());

		completedTutorials = new HashSet<int>();

        sessionTutorialConversations = new Dictionary<int, Dictionary<int, List<int>>>();
		// Null means not yet loaded; ProcessUpdatedTutorials calls the loader while it is null.
		storedTutorialConversations = null;
		sessionTutorialCheckpoints = new HashSet<int>();
		storedTutorialCheckpoints = null;

		KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int, Dictionary<int, UserTutorialStage>>>("tutorial", this, OnUserTutorialsUpdate);
        KrakenApplication.Instance.OnApplicationResumed += OnResume;
	}

	public void OnUserTutorialsUpdate(Dictionary<int, Dictionary<int, UserTutorialStage>> updatedTutorials)
	{
		if(updatedTutorials == null)
		{
            return;
        }
		ProcessUpdatedTutorials(updatedTutorials);
	}

	public void OnGameStateUpdate(GameState gameState)
	{
		// There is no null check here, but ProcessUpdatedTutorials ignores a null map itself.
		ProcessUpdatedTutorials(gameState.tutorial);
    }

    public void ProcessUpdatedTutorials(Dictionary<int, Dictionary<int, UserTutorialStage>> updatedTutorials)
    {
        if (updatedTutorials != null)
        {
            // The returned flag decides whether this method commits at the end, leaving nested
            // transactions to their opener.
            bool trx = userTutorials.BeginTransaction();
            // track count can adjust in real time but will only be added
            foreach (int trackId in updatedTutorials.Keys)
            {
                // A null track removes it from userTutorials, but its currentTutorialStage and
                // completedTutorials entries stay.
                if (updatedTutorials[trackId] == null)
                {
                    userTutorials.Remove(trackId);
                    continue;
                }
                else if (!TechTreeStore.Instance.techTree.tutorials.ContainsKey(trackId))
                {
                    continue; // not a valid track
                }

                ObservableDictionary<int, UserTutorialStage> userTrack;
                if (!userTutorials.TryGetValue(trackId, out userTrack))
                {
                    userTrack = new ObservableDictionary<int, UserTutorialStage>();
                    userTutorials[trackId] = userTrack;
                    storeTrx.Add(userTrack);
                }

                foreach (int stageId in updatedTutorials[trackId].Keys)
                {
                    if (updatedTutorials[trackId][stageId] == null)
                    {
                        userTrack.Remove(stageId);
                        continue;
                    }

                    userTrack[stageId] = updatedTutorials[trackId][stageId];
                    if (userTrack[stageId].completionDate != null)
                    {
                        // Progress only moves forward: completed stages 1 to 4 arriving in any
                        // order give 4, and a later completion of stage 2 leaves it at 4.
                        currentTutorialStage[trackId] = Mathf.Max(currentTutorialStage.GetValueOrDefault(trackId, 0), stageId);

                        TutorialStage nextStage = null;
                        // A track is complete when the stage after the highest completed one is
                        // missing, null, inactive or incompatible. Example: with stage 4 completed
                        // and stage 5 inactive, the track is added.
                        if (!completedTutorials.Contains(trackId) &&
                            (!TechTreeStore.Instance.techTree.tutorials[trackId].TryGetValue(currentTutorialStage[trackId] + 1, out nextStage) ||
                                nextStage == null || !nextStage.active || !nextStage.IsCompatible()))
                        {
                            completedTutorials.Add(trackId);
                        }
                    }
                }
            }

            // check for sanity
            SanityCheckTutorials();

            // Loading waits for the first non-null update so currentTutorialStage has values to
            // prune against.
            if (storedTutorialConversations == null)
            {
                LoadTutorialConversations();
            }

            if (storedTutorialCheckpoints == null)
            {
                LoadStoredTutorialCheckpoints();
            }

            if (trx)
            {
                userTutorials.CommitTransaction();
            }
        }
    }

    /// <summary>
    /// Compares each track's stored stage count with its highest completed stage. On a mismatch it
    /// reports the lowest missing stage below that one and returns, so each call reports at most
    /// one stage. Example: stage 5 completed with stages {1,2,4,5} known gives count 4 ≠ 5, and
    /// stage 3 is reported.
    /// </summary>
    public void SanityCheckTutorials()
    {
        // A track with stages but no completed stage recorded in currentTutorialStage counts as stage 0.
        foreach (int trackId in userTutorials.Keys)
        {
            int completedStage = currentTutorialStage.GetValueOrDefault(trackId, 0);
            if (userTutorials[trackId].Count != completedStage)
            {
                //sanity check - client and server don't match
                for (int i = 1; i < completedStage; i++)
                {
                    // client complete but missing stage, report this stage so server completes itself
                    if (!userTutorials[trackId].ContainsKey(i))
                    {
                        TutorialManager.ReportTutorialStage(trackId, i, KrakenUtility.GetDefaultSuccessCallback(null), KrakenUtility.GetDefaultFailureCallback(null, null, null, false), true);
                        return;
                    }
                }
            }
        }
    }

	public void LoadTutorialConversations()
	{
        // fill session data from stored data
        Dictionary<int, Dictionary<int, List<int>>> storedData = PreferenceStore.Instance.completedTutorialConversationDictionary;

		// The session clock restarts on every call, even when the stored data is already loaded.
		resetConversationDate = TimeSyncStore.Instance.CurrentClientTime;

		// only run once per session
        if (storedTutorialConversations == null)
        {
            storedTutorialConversations = new Dictionary<int, Dictionary<int, List<int>>>();
            bool dirtyStore = false;

            foreach (KeyValuePair<int, Dictionary<int, List<int>>> pair in storedData)
            {
                // TryGetValue leaves currentProgress at 0 on a miss, so a kept track with no
                // progress keeps only stages 0 and 1.
                int currentProgress = -1;
                if (!currentTutorialStage.TryGetValue(pair.Key, out currentProgress))
                {
                    // missing stage data for a conversation, user hasn't played far enough to reach these convo
                    Dictionary<int, TutorialStage> trackStages;
                    TutorialStage tutorialStage;
                    // A track with no progress keeps its data only when its stage 1 exists and
                    // CanStart(null) passes; otherwise it is dropped.
                    if (!TechTreeStore.Instance.techTree.tutorials.TryGetValue(pair.Key, out trackStages) ||
                        !trackStages.TryGetValue(1, out tutorialStage) ||
                        tutorialStage == null || !tutorialStage.CanStart(null))
                    { // first stage not compatible, erase convo from persisted data;
                        dirtyStore = true;
                        continue;
                    }
                }

                storedTutorialConversations[pair.Key] = new Dictionary<int, List<int>>();
                foreach (KeyValuePair<int, List<int>> convoStage in pair.Value)
                {
                    // Stages past the next playable one are dropped; with progress 3, stage 4 is
                    // kept and stage 5 is dropped, which marks the store for rewriting.
                    if (currentProgress + 1 < convoStage.Key)
                    {
                        // skipping will purge convo data
                        dirtyStore = true;
                        continue;
                    }

                    storedTutorialConversations[pair.Key][convoStage.Key] = new List<int>();

                    foreach (int convo in convoStage.Value)
                    {
                        storedTutorialConversations[pair.Key][convoStage.Key].Add(convo);
                    }
                }
            }

            // clean up persisted data if it needs to be deleted 
            if (dirtyStore)
            {
                // The preference is rewritten only when something was pruned.
                PreferenceStore.Instance.completedTutorialConversationDictionary = storedTutorialConversations;
            }
        }
    }

    // persists conversations viewed locally so that they are only shown once
    public void MarkTutorialConversationDisplayed(TutorialConversation tutorialConversation)
    {
        // Set up session data for ease of use
        Dictionary<int, List<int>> trackDictionary = null;
        List<int> stageList = null;
		// Adds the sub-step to both the session and the stored maps, creating missing track and
		// stage entries, then persists the whole stored map. storedTutorialConversations must
		// already be loaded.
		if (!sessionTutorialConversations.TryGetValue(tutorialConversation.tutorialTrack, out trackDictionary) || trackDictionary == null)
		{
			trackDictionary = new Dictionary<int, List<int>>();
			sessionTutorialConversations[tutorialConversation.tutorialTrack] = trackDictionary;
		}

		if (!trackDictionary.TryGetValue(tutorialConversation.tutorialStage, out stageList) || stageList == null)
		{
			stageList = new List<int>();
			trackDictionary[tutorialConversation.tutorialStage] = stageList;
		}

		// The Contains check keeps each sub-step once per stage.
		if (!stageList.Contains(tutorialConversation.tutorialSubStep))
		{
			stageList.Add(tutorialConversation.tutorialSubStep);
		}

		// Set up stored data and persist it
		if (!storedTutorialConversations.TryGetValue(tutorialConversation.tutorialTrack, out trackDictionary) || trackDictionary == null)
		{
			trackDictionary = new Dictionary<int, List<int>>();
			storedTutorialConversations[tutorialConversation.tutorialTrack] = trackDictionary;
		}

		if (!trackDictionary.TryGetValue(tutorialConversation.tutorialStage, out stageList) || stageList == null)
		{
			stageList = new List<int>();
			trackDictionary[tutorialConversation.tutorialStage] = stageList;
		}

		if (!stageList.Contains(tutorialConversation.tutorialSubStep))
		{
			stageList.Add(tutorialConversation.tutorialSubStep);
		}

		PreferenceStore.Instance.completedTutorialConversationDictionary = storedTutorialConversations;
	}

	/// <summary>
	/// One static UserConversation is reused as the lookup probe, and its conversation field is
	/// overwritten on each call.
	/// </summary>
	static UserConversation checkConvo = new UserConversation();
	/// <summary>
	/// thisSession picks the session map over the stored one. With currentlyRunning, the method
	/// returns false while ConversationStore's tutorial conversations contain an entry matching the
	/// probe.
	/// </summary>
	public bool IsConversationComplete(TutorialConversation tutorialConversation, bool thisSession = false, bool currentlyRunning = false)
	{
		var dict = thisSession ? sessionTutorialConversations : storedTutorialConversations;
		Dictionary<int, List<int>> trackDictionary = null;
		List<int> stageData = null;
		if (!dict.TryGetValue(tutorialConversation.tutorialTrack, out trackDictionary) || trackDictionary == null)
		{
			return false;
		}

		if (!trackDictionary.TryGetValue(tutorialConversation.tutorialStage, out stageData) || stageData == null)
		{
			return false;
		}

        if (currentlyRunning)
        {
            checkConvo.conversation = tutorialConversation;
            if (ConversationStore.Instance.tutorialConversations.Contains(checkConvo))
                return false;
        }

		return stageData.Contains(tutorialConversation.tutorialSubStep);
	}

	public void OnResume()
	{
		if (storedTutorialConversations != null)
		{
			// The session set resets when a resume comes more than tutorialSessionDuration seconds
			// after the last reset. Example: with a duration of 3600, resuming two hours later
			// clears it and restarts the clock.
			if ((TimeSyncStore.Instance.CurrentClientTime - resetConversationDate).TotalSeconds > ConfigStore.Instance.tutorialSessionDuration)
			{
				sessionTutorialConversations.Clear();
				resetConversationDate = TimeSyncStore.Instance.CurrentClientTime;
			}
		}
	}

	/// <summary>
	/// Rebuilds the stored checkpoints from persisted ids, keeping only ids set by store-flagged
	/// SET_TUTORIAL_CHECKPOINT hooks in stages up to one past each track's progress. Ids not
	/// reached are dropped, and the preference is rewritten when the count shrinks.
	/// </summary>
	public void LoadStoredTutorialCheckpoints()
	{
		// fill session data from stored data
		HashSet<int> storedData = PreferenceStore.Instance.storedTutorialCheckpoints;

		// only run once per session
		if (storedTutorialCheckpoints == null)
		{
			storedTutorialCheckpoints = new HashSet<int>();
			foreach (KeyValuePair<int, Dictionary<int, TutorialStage>> trackPair in TechTreeStore.Instance.techTree.tutorials)
			{
				foreach (KeyValuePair<int, TutorialStage> stagePair in trackPair.Value)
				{
					// GetValueOrDefault gives 0 for tracks with no progress, so only stage ids up
					// to 1 are considered there.
					if (stagePair.Key <= currentTutorialStage.GetValueOrDefault(trackPair.Key) + 1)
					{
						foreach (TutorialHook hook in stagePair.Value.hooks)
						{
							if (hook.hookType == TutorialHook.HookType.SET_TUTORIAL_CHECKPOINT)
							{
								var realHook = hook as TwoIntTutorialHook;
								if (realHook.intParameter2 == TutorialHook.TUTORIAL_STORE_CHECKPOINT)
								{
									if (storedData.Contains(realHook.intParameter1))
									{
										storedTutorialCheckpoints.Add(realHook.intParameter1);
									}
								}
							}
						}
					}
				}
			}

			// persist if there is dirty data
			if (storedData.Count != storedTutorialCheckpoints.Count)
			{
				PreferenceStore.Instance.storedTutorialCheckpoints = storedTutorialCheckpoints;
			}

			// tutorialCheckpoints is replaced with the stored set; session checkpoints are not
			// re-added here.
			tutorialCheckpoints.Clear();
			tutorialCheckpoints.AddRange(storedTutorialCheckpoints);
		}
	}

	public void MarkTutorialCheckpoint(TwoIntTutorialHook checkpointHook)
	{
		// Store-flagged ids are persisted. If an id was already a session checkpoint, it moves out
		// of the session set without being added to tutorialCheckpoints again, which avoids
		// duplicates. Other ids go only to the session set.
		if (checkpointHook.intParameter2 == TutorialHook.TUTORIAL_STORE_CHECKPOINT)
		{
			if (storedTutorialCheckpoints.Add(checkpointHook.intParameter1))
			{
				PreferenceStore.Instance.storedTutorialCheckpoints = storedTutorialCheckpoints;
				if (!sessionTutorialCheckpoints.Remove(checkpointHook.intParameter1))
				{
					tutorialCheckpoints.Add(checkpointHook.intParameter1);
				}
			}
		}
		else
		{
			if (sessionTutorialCheckpoints.Add(checkpointHook.intParameter1))
			{
				tutorialCheckpoints.Add(checkpointHook.intParameter1);
			}
		}
	}
}
