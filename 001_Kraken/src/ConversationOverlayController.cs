/*
 * Runs one conversation at a time over the game UI, picking it from the conversation store and
 * playing its stages through a left and a right speaker slot. Store changes, resumes and newly
 * active trigger categories all lead to OnUserConversationsUpdated, which starts the first
 * eligible conversation and keeps the overlay visible only while one runs. UpdateStage builds each
 * stage change as a DOTween sequence that retires the previous speaker's bubble and brings in the
 * new speaker. Taps in OnConversationClicked either fast-forward that sequence and the text
 * reveal, or advance to the next stage. After the last stage, an exit sequence hides both slots
 * and ends the conversation, and the slots' text events start and stop the dialogue babble audio.
 */
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Observation;
using DG.Tweening;
using UnityEngine.UI;

public class ConversationOverlayController : JALMELIO.UI.AbstractViewController {
	public ConversationElementController elementLeft;
	public ConversationElementController elementRight;
	public GameObject tapToContinue;

	/// <summary>
	/// The conversation started or ended most recently. OnUserConversationsUpdated skips it, so a
	/// conversation that is still listed after ending does not restart.
	/// </summary>
	UserConversation previousUserConversation = null;
    UserConversation runningUserConversation = null;
	int stageIndex = 0;
	/// <summary>
	/// Name of the babble audio event now playing, kept so StopGobbledyGookAudio knows which event
	/// to stop.
	/// </summary>
	string lastGobbledyGookAudioAsset = null;
	/// <summary>
	/// Character asset last shown on each side, or null if that side has had no speaker. It decides
	/// whether a side's portrait must leave the screen or be dimmed.
	/// </summary>
	string lastCharacterImageNameOnLeft = null;
	string lastCharacterImageNameOnRight = null;
	/// <summary>
	/// The stage transition now playing. It is set back to null when a normal stage transition
	/// completes.
	/// </summary>
	Sequence dialogSequence = null;
    HashSet<Conversation.TriggerCategory> activeTriggerCategories = new HashSet<Conversation.TriggerCategory>();
    /// <summary>
    /// Nesting count: each PauseConversation needs a matching ResumeConversation before a new
    /// conversation can start. A conversation that is already running keeps playing while paused.
    /// </summary>
    int numberOfPauses = 0;
    public ObservableObject<bool> isConversationRunning = new ObservableObject<bool>() { val = false };

    protected override void Awake(){
		base.Awake();

		runningUserConversation = null;
		stageIndex = 0;
		ConversationStore.Instance.userConversations.Observe(OnUserConversationsUpdated);
        ConversationStore.Instance.tutorialConversations.Observe(OnUserConversationsUpdated);
        // Checks once right away, because conversations may already be queued before any change is
        // observed.
        OnUserConversationsUpdated();

		tapToContinue.SetActive(false);

		// Both slots call enableTapToContinue when their text reveal reaches the end.
		elementLeft.setup(enableTapToContinue);
		elementRight.setup(enableTapToContinue);
	}

	/// <summary>
	/// Slot events are subscribed only while this overlay is enabled, so text events raised while
	/// it is disabled play no audio.
	/// </summary>
	protected override void OnEnable(){
		base.OnEnable();
		elementLeft.TextAnimationStarted += OnConversationElementTextAnimationStarted;
		elementLeft.TextAnimationFinished += OnConversationElementTextAnimationFinished;
		elementRight.TextAnimationStarted += OnConversationElementTextAnimationStarted;
		elementRight.TextAnimationFinished += OnConversationElementTextAnimationFinished;
	}

	protected override void OnDisable(){
		base.OnDisable();
		elementLeft.TextAnimationStarted -= OnConversationElementTextAnimationStarted;
		elementLeft.TextAnimationFinished -= OnConversationElementTextAnimationFinished;
		elementRight.TextAnimationStarted -= OnConversationElementTextAnimationStarted;
		elementRight.TextAnimationFinished -= OnConversationElementTextAnimationFinished;
	}

    protected override void OnDestroy() {
        ConversationStore.Instance.userConversations.RemoveObservation(OnUserConversationsUpdated);
        ConversationStore.Instance.tutorialConversations.RemoveObservation(OnUserConversationsUpdated);
        base.OnDestroy();
    }

    public void PauseConversation() {
        numberOfPauses++;
    }

    public void ResumeConversation() {
        numberOfPauses--;
        // Only the resume that brings the count back to zero triggers a new check; for example,
        // two pauses need two resumes.
        if (numberOfPauses == 0) {
            OnUserConversationsUpdated();
        }
    }

    public void AddActiveTriggerCategory(Conversation.TriggerCategory category) {
        activeTriggerCategories.Add(category);
        // A newly active category can unlock a waiting triggered conversation but never interrupts
        // one that is running. Removing a category does not stop a running conversation.
        if (runningUserConversation == null) {
            OnUserConversationsUpdated();
        }
    }

    public void RemoveActiveTriggerCategory(Conversation.TriggerCategory category) {
        activeTriggerCategories.Remove(category);
    }

    public void OnUserConversationsUpdated() {
        if (runningUserConversation == null && numberOfPauses == 0){
            // An empty store forgets the previous conversation, so the same one can run again if
            // it is listed later.
            if (ConversationStore.Instance.conversationsByPriority.Count == 0) {
                previousUserConversation = null;
            }

            // Starts the first conversation, in priority order, that passes the checks below, then
            // stops looking.
            foreach (UserConversation conversation in ConversationStore.Instance.conversationsByPriority) {
                if (conversation.Equals(previousUserConversation)) {
                    continue;
                }

                // A conversation with no ConcreteConversation is treated like an automatic one.
                if (conversation.ConcreteConversation != null && conversation.ConcreteConversation.triggerMode != Conversation.TriggerMode.AUTOMATIC) {
                    if (conversation.ConcreteConversation.triggerCategory == null ||
                        !activeTriggerCategories.Contains(conversation.ConcreteConversation.triggerCategory.Value)) {
                        continue;
                    }
                }
                StartConversation(conversation);
                break;
            }
        }

        // Runs even when nothing new started, so the overlay is shown, and background audio is
        // ducked, exactly while a conversation is running.
        gameObject.SetActive(runningUserConversation != null);
        if (BackgroundAudioStateController.Instance != null) {
            if (gameObject.activeSelf) {
                BackgroundAudioStateController.Instance.AddAdditionalDuckingView(gameObject);
            } else {
                BackgroundAudioStateController.Instance.RemoveAdditionalDuckingView(gameObject);
            }
        }
    }

	private void StartConversation(UserConversation userConversation){
		if(runningUserConversation == null){

			previousUserConversation = userConversation;
			runningUserConversation = userConversation;

			stageIndex = 0;
			UpdateStage();

			AudioController.Instance.PlayInterfaceConversationStart();

            isConversationRunning.val = true;
        }
	}

	private void UpdateStage(){
		// Cleanup current conversation information
		StopGobbledyGookAudio();
		// Kill(true) completes the previous transition before discarding it, so its tweens jump to
		// their end states instead of stopping halfway.
		if(dialogSequence != null){
			dialogSequence.Kill(true);
			dialogSequence = null;
		}

		// Clean
		if(runningUserConversation == null || runningUserConversation.conversation.stages.Count <= stageIndex){
			// This shoudln't happen, but just in case

			dialogSequence = DOTween.Sequence();
			dialogSequence.AppendCallback(()=>{
				AudioController.Instance.PlayInterfaceConversationCharacterDisappear();
				AudioController.Instance.PlayInterfaceConversationBubbleDisappear();
			});
			dialogSequence.Append(elementLeft.animateCharacterFadeInOrOut(false));
			dialogSequence.Join(elementRight.animateCharacterFadeInOrOut(false));
			dialogSequence.Join(elementLeft.animateSpeechBubbleShrinkOrGrow(false).SetEase(Ease.OutExpo));
			dialogSequence.Join(elementRight.animateSpeechBubbleShrinkOrGrow(false).SetEase(Ease.OutExpo));
			dialogSequence.OnComplete(()=>{
				EndConversation();
				lastCharacterImageNameOnRight = null;
				elementRight.Clean();
				lastCharacterImageNameOnLeft = null;
				elementLeft.Clean();
			});;

		} else {	

			// Continue to next conversation stage
			dialogSequence = DOTween.Sequence();
			// Clearing the field when a normal transition completes is how OnConversationClicked
			// tells that nothing is still animating.
			dialogSequence.OnComplete(()=>{
				dialogSequence = null;
			});

            ConversationStage updateStage = runningUserConversation.conversation.stages [stageIndex];

            // Stage 0 has no previous bubble to retire.
            if (stageIndex > 0) {
                ConversationStage prevStage = runningUserConversation.conversation.stages [stageIndex - 1];

                //cleanup old stage
                if (prevStage.onRight) {
                    // The previous speaker's asset is recorded here, so these fields describe who
                    // was last shown on each side.
                    lastCharacterImageNameOnRight = prevStage.characterAsset;
                    dialogSequence.AppendCallback (() => {
                        AudioController.Instance.PlayInterfaceConversationBubbleDisappear();
                    });
                    dialogSequence.Append(elementRight.animateSpeechBubbleShrinkOrGrow(false).SetEase(Ease.OutExpo));
                } else {
                    lastCharacterImageNameOnLeft = prevStage.characterAsset;
                    dialogSequence.AppendCallback (() => {
                        AudioController.Instance.PlayInterfaceConversationBubbleDisappear();
                    });
                    dialogSequence.Append(elementLeft.animateSpeechBubbleShrinkOrGrow(false).SetEase(Ease.OutExpo));
                }

                // Animate new conversation onto screen
                if (updateStage.onRight) {
                    // A different character on the same side first moves off screen. Marking the
                    // slot inactive lets the later activateCharacter(true) build its tween instead
                    // of returning null.
                    if (lastCharacterImageNameOnRight != null && lastCharacterImageNameOnRight != updateStage.characterAsset) {
                        dialogSequence.AppendCallback(()=>{
                            AudioController.Instance.PlayInterfaceConversationCharacterDisappear();
                        });
                        dialogSequence.Append(elementRight.animateCharacterFadeInOrOut(false));
                        elementRight.setCurrentlyActive (false);
                    }
                    rightConversationAnimation(updateStage);
                } else {
                    if (lastCharacterImageNameOnLeft != null && lastCharacterImageNameOnLeft != updateStage.characterAsset) {
                        dialogSequence.AppendCallback(()=>{
                            AudioController.Instance.PlayInterfaceConversationCharacterDisappear();
                        });
                        dialogSequence.Append(elementLeft.animateCharacterFadeInOrOut(false));
                        elementLeft.setCurrentlyActive (false);
                    }
                    leftConversationAnimation(updateStage);
                }
            } else {
                if (updateStage.onRight) {
                    rightConversationAnimation (updateStage);
                } else {
                    leftConversationAnimation (updateStage);
                }
            }
            dialogSequence.Play();
		}
	}

	public void EndConversation(){
		StopGobbledyGookAudio();
		AudioController.Instance.PlayInterfaceConversationEnd();
		if(runningUserConversation != null){
			// Kept so OnUserConversationsUpdated skips this conversation on its next pass.
			previousUserConversation = runningUserConversation;

			gameObject.SetActive(false);
			tapToContinue.SetActive(false);

			runningUserConversation = null;
			stageIndex = 0;

			// Runs after the running state is cleared, so any store update it causes finds no
			// conversation running.
			previousUserConversation.conversation.Complete (gameObject);

            isConversationRunning.val = false;
		}
	}

	public void OnConversationClicked(){
		if(runningUserConversation != null && stageIndex < runningUserConversation.conversation.stages.Count){
			//if there's an animation playing, complete it and wait for next user interaction
			ConversationStage currentStage = runningUserConversation.conversation.stages[stageIndex];
			// Despite its name, animationFinished is true while the current speaker's text is
			// still being revealed.
			bool animationFinished = currentStage.onRight ? !elementRight.animationFinished() : !elementLeft.animationFinished();

            // A tap during a transition or reveal calls Complete(true), which jumps the sequence
            // to its end with callbacks, including startTextAnimation. finishTextAnimation then
            // shows the full text, so one tap shows the whole stage.
            if(dialogSequence != null || animationFinished){
				dialogSequence.Complete (true);
				if (currentStage.onRight) {
					elementRight.finishTextAnimation ();
				} else {
					elementLeft.finishTextAnimation();
				}
				tapToContinue.SetActive(true);
            } else {
				// otherwise, go to next piece of conversation
				stageIndex = stageIndex + 1;
				UpdateStage();
				tapToContinue.SetActive(false);
			}
		} else if(dialogSequence != null){
			dialogSequence.Complete (true);
			tapToContinue.SetActive(true);
		}
	}

	public void enableTapToContinue(){
		tapToContinue.SetActive(true);
	}

	/// <summary>
	/// Entry steps for a right-side speaker, mirrored by leftConversationAnimation. It dims the
	/// left speaker if one has been shown, loads the stage, brightens and moves the right portrait
	/// to the speaking spot, grows its bubble, then starts the reveal. The content is loaded in a
	/// callback, so it changes only when the sequence reaches that point, after the old bubble has
	/// shrunk.
	/// </summary>
	private void rightConversationAnimation(ConversationStage updateStage){
        if (lastCharacterImageNameOnLeft != null) {
            dialogSequence.Append(elementLeft.activateCharacter(false));
        }

		dialogSequence.AppendCallback(()=>{
			elementRight.DisplayConversationStage(updateStage);
		});
		dialogSequence.Append(elementRight.activateCharacter(true).SetEase(Ease.InOutBack));
		dialogSequence.AppendCallback(()=>{
			AudioController.Instance.PlayInterfaceConversationCharacterAppear();
		});
		dialogSequence.Append(elementRight.animateCharacterFadeInOrOut(true).SetEase(Ease.InOutElastic));
		dialogSequence.AppendCallback(()=>{
			AudioController.Instance.PlayInterfaceConversationBubbleAppear();
		});
		dialogSequence.Append(elementRight.animateSpeechBubbleShrinkOrGrow(true).SetEase(Ease.OutExpo));
		dialogSequence.AppendCallback(()=>{
			elementRight.startTextAnimation();
		});
	}

	private void leftConversationAnimation(ConversationStage updateStage){
        if (lastCharacterImageNameOnRight != null) {
            dialogSequence.Append(elementRight.activateCharacter(false));
        }

		dialogSequence.AppendCallback(()=>{
			elementLeft.DisplayConversationStage(updateStage);
		});
		dialogSequence.Append(elementLeft.activateCharacter(true).SetEase(Ease.InOutBack));
		dialogSequence.AppendCallback(()=>{
			AudioController.Instance.PlayInterfaceConversationCharacterAppear();
		});
		dialogSequence.Append(elementLeft.animateCharacterFadeInOrOut(true).SetEase(Ease.InOutElastic));
		dialogSequence.AppendCallback(()=>{
			AudioController.Instance.PlayInterfaceConversationBubbleAppear();
		});
		dialogSequence.Append(elementLeft.animateSpeechBubbleShrinkOrGrow(true).SetEase(Ease.OutExpo));
		dialogSequence.AppendCallback(()=>{
			elementLeft.startTextAnimation();
		});
	}

	#region Conversation Element

	private void OnConversationElementTextAnimationStarted(ConversationStage stage){
		PlayGobbledyGookAudioAsset(stage);
	}

	private void OnConversationElementTextAnimationFinished(ConversationStage stage){
		StopGobbledyGookAudio();
	}

	/// <summary>
	/// Remembers the asset only when one is played, so a stage without audio leaves nothing to
	/// stop.
	/// </summary>
	void PlayGobbledyGookAudioAsset(ConversationStage stage){
		if (stage.audioAsset != null) {
			AudioController.Instance.PlayDialogueGobbledyGook (stage.audioAsset, stage.stageMessage);
			lastGobbledyGookAudioAsset = stage.audioAsset;
		}
	}

	void StopGobbledyGookAudio(){
		if(lastGobbledyGookAudioAsset != null){
			AudioController.Instance.StopEvent (lastGobbledyGookAudioAsset);
			lastGobbledyGookAudioAsset = null;
		}
	}

	#endregion
}
