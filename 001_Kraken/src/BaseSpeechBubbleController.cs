using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Speech bubble controller base class, mainly to display localized messages with nice animations...
/// </summary>
/// <typeparam name="T">The specialized type derived from BaseSpeechBubbleContent</typeparam>
public class BaseSpeechBubbleController<T> : MonoBehaviour where T : BaseSpeechBubbleContent
{
	[Header("Text Size")]
	public Text textContent;            // The default but deprecated text control
	public TextMeshProUGUI tmpContent;           // The new TextMeshPro control, which should replace the text control above eventually...
	public int[] textWidthPresets;      // The width of the text control, to adjust the amount ofr lines mostly...
	public LayoutElement textLayout;    // The layout element for the bubble

	[Header("Animation Components")]
	public UICollider contentCollider;
	public RectTransform scaleTransform;
	public RectTransform contentTransform;
	public CanvasGroup[] contentGroups;
	public RectTransform backgroundTransform;
	
	[Header("Animation Curves")]
	public AnimationCurve hideCurveX;
	public AnimationCurve hideCurveY;
	public AnimationCurve hideCurveText;	// The curve to use when animating the texts, for the hide animation

    [Space]
	public ButtonStyleController collectButton;
	public RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver;

    // Public variables
    [Space]
	public float contentDelay = 0.15f;
	public float contentDuration = 0.05f;
	public float scaleDuration = 0.2f;
    [Space]
    public AnimationCurve showCurveX;
    public AnimationCurve showCurveY;
    public AnimationCurve showCurveText;	// The curve to use when animating the texts, for the show animation
    public float contentDisplayDuration;
    public bool interactable = true;
    // Private variables
    private float animationStart;
	protected T targetContent;	// Access modifier is protected to allow sub classes to be able to write their own ...
	protected T currentContent;	// Access modifier is protected to allow sub classes to be able to write their own ...
    private bool shouldHide;
    // Whether the lastly played audio event was "hidden" variant, since we should only play "appeared" and "disappeared" events interchangably
    private bool lastAudioEventPlayedHidden = true;

    /// <summary>
    /// Property to get the currently displayed content
    /// </summary>
    public T DisplayedContent { get { return targetContent; } private set { } }

    /// <summary>
    /// execute this action first time unity active
    /// </summary>
    void Awake()
    {
        // Disable itself
        this.enabled = false;

        // Check the button, if it exists, hide it...
        if(collectButton != null) collectButton.gameObject.SetActive(false);

        // Hide all our content
        foreach(CanvasGroup group in contentGroups) group.alpha = 0;

        // Set default values
        backgroundTransform.anchorMin = new Vector2(0, 0);
        scaleTransform.localScale = new Vector3(0, 0, 1);
    }

	/// <summary>
	/// Update is used to display the bubble animations and set the lastAudioEventPlayedHidden flag accordingly
	/// </summary>
	void Update()
	{
		// Are we animating to hide the bubble?
		if(shouldHide)
		{
			// First, check which step of the animation we're at! We hide the content first, then the background
			if(Time.time < animationStart + contentDuration)
			{
				// We're hiding the text and the button... Not the background...
				float value = (Time.time - animationStart) / contentDuration;
				// Runs from 0 to 1 over contentDuration, so with 0.05 the text is fully faded out
				// 50 ms after the hide starts.
				float curveValue = hideCurveText.Evaluate(value);

				// Animate the alpha
				foreach(CanvasGroup group in contentGroups)
					group.alpha = 1 - curveValue;

				// Set background scale...
				scaleTransform.localScale = Vector3.one;
			}
			else
            {
				// We're done hiding the texts, so make sure they are invisible
				foreach(CanvasGroup group in contentGroups)
					group.alpha = 0;
			}

			// Check if we're already hiding the background
			float backgroundStart = animationStart + contentDuration + contentDelay - scaleDuration;
			if(Time.time < backgroundStart + scaleDuration)
			{
				// We're currently animating the background...
				float value = (Time.time - backgroundStart) / scaleDuration;
				// The curves are subtracted from 1 so the scale runs from 1 down to 0 as the
				// curves go from 0 to 1.
				Vector2 scaleValue = new Vector2(1 - hideCurveX.Evaluate(value), 1 - hideCurveY.Evaluate(value));

				// Calculate the anchors for the width and height
				Vector2 anchorValues = new Vector2(1 - (textLayout.minWidth / contentTransform.rect.width), 1 - (textLayout.minHeight / contentTransform.rect.height));

				// Animate
				backgroundTransform.anchorMin = new Vector2(anchorValues.x * (1 - scaleValue.x), anchorValues.y * (1 - scaleValue.y));
				scaleTransform.localScale = new Vector3(scaleValue.x, scaleValue.y, 1);

				// Should update the collider?
				if(contentCollider != null)
					contentCollider.DelayedRefresh();
			}
			else
            {
				// We're done, hide the background as well...
				backgroundTransform.anchorMin = new Vector2(1 - (textLayout.minWidth / contentTransform.rect.width), 1 - (textLayout.minHeight / contentTransform.rect.height));
				scaleTransform.localScale = new Vector3(0, 0, 1);
			}

			// Check if we're done animating and that the first animation times passed
			if(Time.time > Mathf.Max(backgroundStart + scaleDuration , animationStart + contentDuration))
            {
				// Only if first animation time has passed, as we could be animating back before the
				// texts have even appeared...
				this.enabled = false;
				// shouldHide is cleared here so the next enable plays the show branch;
				// CheckTargetContent then starts any content queued during the hide.
				shouldHide = false;
                // Check if we should refresh the content...
                CheckTargetContent();
            }

            // Play appeared/disappeared sound
            if(lastAudioEventPlayedHidden == false)
            {
				AudioController.Instance.PlayInterfaceQuestHudBubbleDisappear();
				lastAudioEventPlayedHidden = true;
            }
		}
		else
        {
			// We're animating to show the speech bubble
			if(Time.time < animationStart + scaleDuration)
            {
				// First animation, we're scaling up the background...
				float value = (Time.time - animationStart) / scaleDuration;
				Vector2 scaleValue = new Vector2(showCurveX.Evaluate(value), showCurveY.Evaluate(value));

				// Calculate the anchors for the width and height
				Vector2 anchorValues = new Vector2(1 - (textLayout.minWidth / contentTransform.rect.width), 1 - (textLayout.minHeight / contentTransform.rect.height));

				// Animate
				backgroundTransform.anchorMin = new Vector2(anchorValues.x * (1 - scaleValue.x), anchorValues.y * (1 - scaleValue.y));
				scaleTransform.localScale = new Vector3(scaleValue.x, scaleValue.y, 1);

				// Should update the collider?
				if(contentCollider != null) contentCollider.DelayedRefresh();
			}
			else
            {
				// We're done, reset the scale...
				backgroundTransform.anchorMin = new Vector2(0, 0);
				scaleTransform.localScale = Vector3.one;
			}

            // Now we're animating the texts
			if(Time.time < animationStart + contentDelay + contentDuration)
            {
				// Animate the alpha
				float value = (Time.time - animationStart - contentDelay) / contentDuration;
				float curveValue = showCurveText.Evaluate(value);
				foreach(CanvasGroup group in contentGroups)
					group.alpha = curveValue;
			}
			else
            {
				// We're done animating the texts...
				foreach(CanvasGroup group in contentGroups)
					group.alpha = 1.0f;
			}

			// Should we switch to hide anim?
			float start = Mathf.Max(scaleDuration, contentDelay + contentDuration);
			if(Time.time > animationStart + start)
            {
				// Switch!
				shouldHide = true;
				this.enabled = false;
                // Make sure we hide the speech bubble if we do not need the collect button...
                if(currentContent == null || !currentContent.shouldShowCollectButton)
                {
                    // Make sure we hide the speech bubble eventually...

                    // First, make sure nothing is scheduled...
                    CancelInvoke();

                    // Then, schedule a disappearance
                    Invoke("HidePrompt", contentDisplayDuration);
                }
                // Check if we should refresh the content...
                CheckTargetContent();
            }

            // Play appeared/disappeared sound
            if(lastAudioEventPlayedHidden == true)
            {
				AudioController.Instance.PlayInterfaceQuestHudBubbleAppear();
				lastAudioEventPlayedHidden = false;
			}
		}
	}

	/// <summary>
	/// OnDisable is used to prepare for the next time OnEnable is called
	/// </summary>
	public void OnDisable()
    {
		// When we're disabled, but shouldn't, reset because Unity is broken
		if(this.enabled is true && shouldHide)
        {
			// Hide all our content
			foreach(CanvasGroup group in contentGroups)
				group.alpha = 0;

			// Reset values for the background panel
			backgroundTransform.anchorMin = new Vector2(1 - (textLayout.minWidth / contentTransform.rect.width), 1 - (textLayout.minHeight / contentTransform.rect.height));
			scaleTransform.localScale = new Vector3(0, 0, 1);

			// NOTE: We are writing to shouldHide directly to avoid triggering the show animation when
			// we should be in a hided state...
			this.enabled = false;
			shouldHide = false;
		}
	}

    /// <summary>
    /// Hide the speech bubble prompt
    /// </summary>
    private void HidePrompt()
    {
        // Hide the prompt
        if(collectButton != null) collectButton.gameObject.SetActive(false);

        // Reset to nothing
        currentContent = null;
        // Clearing both fields means CheckTargetContent finds nothing new after the hide animation
        // ends.
        targetContent = null;

        // Animate back!
        this.enabled = true;
        animationStart = Time.time;

        // Make sure nothing is scheduled...
        CancelInvoke();
    }

	/// <summary>
	/// Actually sets the content of the speech bubble and updates the UI
	/// </summary>
	/// <param name="element"></param>
	public bool SetContent(T element, bool skipAnimation = false)
	{
        // Set to prepare to show, but keep old data...
        targetContent = element;

		// Check if we're already playing the animation in this controller...
		if(this.enabled is false)
        {
			// Make sure nothing is scheduled...
			CancelInvoke();

			// We're allowed to play, Okay to update the content...
			if(skipAnimation && targetContent != null)
				UpdateContent();

			// Start the animation
			CheckTargetContent();
		}

        // Tell whether we set content or not
        return element != null;
	}

	/// <summary>
	/// Update the currently displayed content to the target
	/// </summary>
	void UpdateContent()
    {
        // Copy the value from the target content
        currentContent = targetContent;

        // Update the width/height
        for (int i = 0; i < textWidthPresets.Length; ++ i)
        {
			// Check for Text first...
			if (textContent != null && textContent.cachedTextGenerator.GetPreferredHeight(currentContent.msg, textContent.GetGenerationSettings(new Vector2(textWidthPresets[i] / 2f, textWidthPresets[i] / 2f))) < textWidthPresets[i])
			{
				textLayout.minWidth = textWidthPresets[i];
				textLayout.preferredWidth = textWidthPresets[i];
				break;
			}
			else if (tmpContent != null)
            {
				// Similar approach for TextMeshPro, but just slightly different... Cleaner?
				Vector2 prefSize = tmpContent.GetPreferredValues(currentContent.msg, textWidthPresets[i], textWidthPresets[i]);
				if(prefSize.y < textWidthPresets[i])
					{
					textLayout.minWidth = textWidthPresets[i];
					textLayout.preferredWidth = textWidthPresets[i];
					break;
				}
			}
        }

        // Update the text contents...
        if (textContent != null) textContent.text = currentContent.msg;
        if (tmpContent != null) tmpContent.text = currentContent.msg;

        // Check the collect button
        if (collectButton != null)
        {
            if (currentContent.shouldShowCollectButton)
            {
                collectButton.gameObject.SetActive(true);
                collectButton.interactable = true;
            }
            else
            {
                collectButton.gameObject.SetActive(false);
            }
        }

        // Special case for dialogue profiles, where we want to play some audio if it needs to attach...
        if (currentContent.audioAsset != null && !currentContent.audioAssetPlayed)
        {
            AudioController.Instance.PlayDialogueGobbledyGook(currentContent.audioAsset, currentContent.msg);
            // This flag lives on the content object, so a bubble shown again with the same content
            // does not replay its audio.
            currentContent.audioAssetPlayed = true;
        }
    }

	/// <summary>
	/// Check if we need to begin new animations to show new content
	/// </summary>
	void CheckTargetContent()
    {
		// If the current content is different
		if(currentContent != targetContent)
		{
			// Must hide the collect button while changing bubbles as the player could get the reward for the current bubble otherwise.
			if (collectButton != null)
			{
				collectButton.gameObject.SetActive(false);
			}

			// Check if we're hiding...
			if (shouldHide is false)
            {
				// We should check to display something else
				if(targetContent != null)
				{
					// Okay to update the content
					UpdateContent();

					// Toggle and reset
					this.enabled = true;
					animationStart = Time.time;
				}
				else
				{
					currentContent = null;
				}
			}
			else
            {
				// Reset to nothing
				HidePrompt();
			}
		}
	}

    /// <summary>
    /// Event handler for clicks on the speech bubble
    /// </summary>
    public void OnBubbleClick()
    {
        if (interactable)
        {
            // Check to see if we need to hide the speech bubble
            if (currentContent != null && !currentContent.shouldShowCollectButton)
            {
                // Hide the bubble prompt
                HidePrompt();
            }
            else if (currentContent == null)
            {
                // Hide the speech bubble if it's not currently displaying content
                HidePrompt();
            }
        }
    }
}
