/*
 * Drives one speaker slot of a conversation overlay. It shows a character portrait and name,
 * reveals the stage message one character at a time in Update, and returns DOTween tweens for the
 * caller to put in sequence. DisplayConversationStage loads the content, startTextAnimation begins
 * the reveal, and finishTextAnimation shows the whole message at once. Clean puts the slot back in
 * its hidden, off-screen state. TextAnimationStarted and TextAnimationFinished fire when the
 * reveal begins, pauses on punctuation, resumes and ends, so listeners can start and stop sounds
 * in step with the text.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ConversationElementController : MonoBehaviour {
	[Header("Components")]
	public Image characterImage;
	public TMPro.TextMeshProUGUI characterName;
	public TMPro.TextMeshProUGUI conversationMessage;

	[Header("RectTransform")]
	public RectTransform conversationContainer;
	public RectTransform offScreen;
	public RectTransform onScreenSpeaking;
	public RectTransform onScreenNotSpeaking;
	public RectTransform widthLimiter;

	[Header("Animation wait times")]
	public float nonpunctuationWaitTime;
	public float periodWaitTime;
	public float commaWaitTime;
	public float exclaimationWaitTime;
	public float questionMarkWaitTime;

    [Space]
	public float characterShrinkTime;
	public float speechAnimationTime;
	public float characterFadeTime;
	public AnimationCurve animationCurve;

	/// <summary>
	/// Seconds since the last revealed character. Update compares it with the wait chosen from
	/// lastCharacter, which is '\0' before the first character, so the first character uses the
	/// default wait.
	/// </summary>
	private float timePassedSinceLastCharacter;
	private char lastCharacter;

	private int currentMessageIndex;
	private string fullMessage;

	private bool isFinished = false;
	private Action enableTap;
	private bool toStart = false;

    private bool currentlyActive = false;

	ConversationStage currentStage;
	/// <summary>
	/// True while a Started event has been raised without a matching Finished. It is only set when
	/// the event has subscribers.
	/// </summary>
	bool isTextAnimationStarted;

	public delegate void TextAnimationStateHandler(ConversationStage stage);
	public event TextAnimationStateHandler TextAnimationStarted;
	public event TextAnimationStateHandler TextAnimationFinished;

	/// <summary>
	/// Shared by all instances and built in the first Awake only. It supplies the {username}
	/// replacement used by HanselFormat.
	/// </summary>
	private static Dictionary<string, string> stringFormatDictionary = null;

	private void Awake() {
		//Setup string format dictionary if it is not available, the dictionary could be needed before setup
		if(stringFormatDictionary == null){
			stringFormatDictionary = new Dictionary<string, string>{
				{ "username", KrakenUtility.FormatUserName(UserStore.Instance.gameUser.username, GroupStore.Instance.groupId, GroupStore.Instance.groupTag) }
			};
		}
	}

	public void setup(Action enableTapDelegate) {
		enableTap = enableTapDelegate;
        currentlyActive = false;
		Clean();
	}

	public void DisplayConversationStage(ConversationStage stage){
		isFinished = false;
		currentMessageIndex = 0;
		timePassedSinceLastCharacter = 0;
		lastCharacter = '\0';

		// The sprite arrives asynchronously, so the portrait may change after other content is
		// set. The request is made with this controller, which is the same object Clean passes to
		// ClearQueriedAssets.
		AssetStore.Instance.GetConversationSpriteAsync(this, stage.characterAsset, (Sprite sprite) => {
			characterImage.sprite = sprite;
		});

		characterName.text = stage.characterName;
		fullMessage = StringLib.HanselmanFormatter.HanselFormat(stringFormatDictionary, stage.stageMessage);
		conversationMessage.text  =  string.Empty;

		// Rebuilds the layout now rather than at the end of the frame, so sizes that follow the
		// new name and the empty text are in place before any tween reads them.
		LayoutRebuilder.ForceRebuildLayoutImmediate(widthLimiter);

		currentStage = stage;
	}

	public void startTextAnimation() {
		conversationMessage.text = string.Empty;
		// Enabling the component lets Unity call Update, which performs the reveal.
		// activateCharacter(false) disables it again.
		enabled = true;
		toStart = true;

		if(TextAnimationStarted != null){
			TextAnimationStarted(currentStage);
			isTextAnimationStarted = true;
		}
	}

	public void finishTextAnimation() {
		currentMessageIndex = 0;
		isFinished = true;
		conversationMessage.text = fullMessage;
		lastCharacter = '\0';

		toStart = false;

		if(TextAnimationFinished != null){
			TextAnimationFinished(currentStage);
			isTextAnimationStarted = false;
		}
	}

    public bool animationFinished() {
        return isFinished;
    }

	/// <summary>
	/// Returns null when the slot is already in the requested state. Activating scales, moves and
	/// tints the portrait white toward the speaking slot; deactivating moves, scales and tints it
	/// gray toward the idle slot, both over characterShrinkTime.
	/// </summary>
	public Sequence activateCharacter(bool active){
        if (active == currentlyActive) {
            return null;
        }
		currentlyActive = active;
		Sequence activeSequence = DOTween.Sequence();

		if(active){
			activeSequence.Append(characterImage.rectTransform.DOScale(onScreenSpeaking.localScale, characterShrinkTime))
                .Join(characterImage.rectTransform.DOLocalMove(onScreenSpeaking.localPosition, characterShrinkTime))
                .Join(characterImage.DOColor(Color.white, characterShrinkTime));
            return activeSequence;
		} else {
            enabled = false;
            activeSequence.Append(characterImage.rectTransform.DOLocalMove(onScreenNotSpeaking.localPosition, characterShrinkTime))
                .Join(characterImage.rectTransform.DOScale(onScreenNotSpeaking.localScale, characterShrinkTime))
                .Join(characterImage.DOColor(Color.gray, characterShrinkTime));
            return activeSequence;
		}
	}

	/// <summary>
	/// Moves the portrait to the speaking position or off screen over characterFadeTime. It returns
	/// null if the portrait is already there, for example when the same character is still on
	/// screen.
	/// </summary>
	public Tweener animateCharacterFadeInOrOut(bool fadeIn){
		Vector3 charPosition = fadeIn ? onScreenSpeaking.localPosition : offScreen.localPosition;

		if (characterImage.rectTransform.localPosition != charPosition) {
			return characterImage.rectTransform.DOLocalMove(charPosition, characterFadeTime);
		}
		return null;
	}
		
	public Tweener animateSpeechBubbleShrinkOrGrow(bool grow){
		if(grow){
			return conversationContainer.DOScale(new Vector3(1, 1, 1), speechAnimationTime);
		} else {
			return conversationContainer.DOScale(new Vector3(0, 0, 0), speechAnimationTime);
		}
	}

	public void Clean() {
        currentMessageIndex = 0;
        isFinished = true;
        conversationMessage.text = string.Empty;
        lastCharacter = '\0';
        toStart = false;

        characterName.text = string.Empty;
        fullMessage = string.Empty;

        currentlyActive = false;

        conversationContainer.localScale = new Vector3(0,0,0);
        characterImage.rectTransform.localPosition = offScreen.localPosition;
        characterImage.rectTransform.localScale = offScreen.localScale;
        characterImage.sprite = null;

        AssetStore.Instance.ClearQueriedAssets(this);
	}

    public void setCurrentlyActive(bool active) {
        currentlyActive = active;
    }

    void Update() {
        if (toStart)
        {
            timePassedSinceLastCharacter += Time.deltaTime;
            float time = timeUntilNext();

            // Example with nonpunctuationWaitTime 0.05 and periodWaitTime 0.4 for "Hi. Yo": H, i
            // and . each appear after 0.05 s. The space waits 0.4 s because the last character is
            // '.', then Y and o follow at 0.05 s. Reaching the end finishes the reveal and enables
            // tapping.
            if (timePassedSinceLastCharacter >= time && !isFinished)
            {
				if(!isTextAnimationStarted && TextAnimationStarted != null){
					TextAnimationStarted(currentStage);
					isTextAnimationStarted = true;
				}

                // The increment runs before Substring, so revealing index 0 shows one character
                // and leaves currentMessageIndex at 1.
                lastCharacter = fullMessage[currentMessageIndex];
                conversationMessage.text = fullMessage.Substring(0, ++currentMessageIndex);

                if (currentMessageIndex == fullMessage.Length)
                {
                    finishTextAnimation();
                    enableTap();
                }
                timePassedSinceLastCharacter = 0;
            }

            // During a pause longer than the normal per-character wait, such as the 0.4 s after
            // '.', Finished is raised once. The next revealed character raises Started again
            // through the check above.
            if(isFinished == false && 
			   isTextAnimationStarted &&
			   time > nonpunctuationWaitTime && 
			   timePassedSinceLastCharacter < time &&
			   TextAnimationFinished != null) {
				TextAnimationFinished(currentStage);
				isTextAnimationStarted = false;
           }
        }
    }

	/// <summary>
	/// Any character other than these four marks, including the initial '\0', uses
	/// nonpunctuationWaitTime.
	/// </summary>
	private float timeUntilNext() {
		switch (lastCharacter) {
			case '!':
				return exclaimationWaitTime;
			case '.':
				return periodWaitTime;
			case '?':
				return questionMarkWaitTime;
			case ',':
				return commaWaitTime;
		default:
				return nonpunctuationWaitTime;
		}
	}
}
