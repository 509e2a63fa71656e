/*
 * Runs the store-review flow. A rise in the STORE_REVIEW unfolding value opens a modal asking
 * whether the player enjoys the game. Acceptance leads to a review modal that opens the store
 * page; refusal can lead to a feedback modal that opens help. The prompt appears only if
 * GetAvailableReviewSlot allows it, based on ask, review and slot timestamps kept in
 * PreferenceStore. The conversation overlay is paused before the first modal, and the review and
 * feedback modals resume it when they close. Each step records a counting client metric.
 */
using Newtonsoft.Json.Linq;
using VoxelBusters.NativePlugins;

public class StoreReviewController : SingletonBehaviour<StoreReviewController>
{
	ClientMetric metric;

    void Awake()
    {
        // Registers for changes to the STORE_REVIEW unfolding step when the object wakes.
        UnfoldingStore.Instance.userUnfoldings.ObserveKey(UnfoldingStep.STORE_REVIEW, OnUnfoldingUpdate);
    }

    void OnUnfoldingUpdate(int oldValue, int newValue)
    {
        // Only an increase triggers the prompt; unchanged or lower values are ignored.
        if (newValue > oldValue)
        {
            PromptPreReview();
        }
    }

	/// <summary>
	/// Open fancy modal to see if the user enjoys the app, and then deep link to the store listing
	/// </summary>
	public void PromptPreReview()
	{
		PromptPreReview(null, null, null, null, null, true);
	}

	public void PromptPreReview(string title, string message, string cancelText, string acceptText, string character, bool feedbackOnCancel)
	{
		// Each null argument falls back to a localized default; the parameterless overload passes
		// all nulls.
		title = title != null ? title : (string)new LocalizedString("Enjoying Heckfire?");
		message = message != null ? message : (string)new LocalizedString("Tell us {0}, are you not entertained!?");
		cancelText = cancelText != null ? cancelText : (string)new LocalizedString("Nope");
		acceptText = acceptText != null ? acceptText : (string)new LocalizedString("Heck Yeah!");
		character = character != null ? character :  "Quest_Giver_Braxx";

		string reviewSlot = GetAvailableReviewSlot();
		// If no slot is available, the method returns before pausing the conversation or recording
		// an ask.
		if (null == reviewSlot)
		{
			return;
		}

		KrakenScreenController.Instance.conversationOverlayController.PauseConversation();

		// The ask time is recorded before the player answers, so dismissing the prompt still
		// starts the 7-day wait.
		PreferenceStore.Instance.lastReviewAskDate = (int) TimeSyncStore.Instance.CurrentServerTimestamp;
		LogMetric("ui.store-review.pre-review-prompt");

		System.Action<bool> response = (bool confirmed) =>
		{
            if (confirmed)
            {
			    PromptReview(reviewSlot, character);
            }
            else if (feedbackOnCancel)
            {
                PromptFeedback();
            }                       
        };

		// The message's {0} placeholder is filled with the player's username.
		var modal = KrakenScreenController.Instance.ShowModal<FancyConfirmationModalController>(title, string.Format(message, UserStore.Instance.gameUser.username), cancelText, acceptText, response);
		// The character icon loads asynchronously and is applied to the modal whenever it arrives,
		// or not at all if the asset is null.
		AssetBundleService.GetStoryCharacterAssetAsync(modal, character, (StoryCharacterAsset characterAsset) => 
		{
			if (characterAsset != null)
			{
				modal.SetSprite(characterAsset.questIcon);
			}
		}, true);
	}

	/// <summary>
	/// Find the most appropriate review slot to store a review record in
	/// </summary>
	/// <returns>The available review slot</returns>
	public string GetAvailableReviewSlot()
	{
		// Timestamps are compared as seconds. The prompt is blocked if the last ask was under 7
		// days ago (604800 s) or the last review under 30 days ago (2592000 s).
		if ((int) TimeSyncStore.Instance.CurrentServerTimestamp - PreferenceStore.Instance.lastReviewAskDate < 7*24*60*60)
		{
			return null;
		}

		if ((int) TimeSyncStore.Instance.CurrentServerTimestamp - PreferenceStore.Instance.lastReviewDate < 30*24*60*60)
		{
			return null;
		}

		// Find an empty review slot
		string slot = null;
		// Returns the first slot, in the dictionary's enumeration order, last stamped more than
		// 366 days (31622400 s) ago; null if none qualifies.
		foreach (var entry in PreferenceStore.Instance.reviewSlots)
		{
			// If the slot is older than a year, ask for a new review
			if ((int) TimeSyncStore.Instance.CurrentServerTimestamp - entry.Value > 366*24*60*60)
			{
				slot = entry.Key;
				break;
			}
		}

		return slot;
	}

	void PromptReview(string reviewSlot, string character)
	{
		LogMetric("ui.store-review.review-prompt");
		System.Action<bool> response = (bool confirmed) =>
		{
			// Acceptance stamps both the review date and the slot, which blocks prompts for 30
			// days and keeps this slot unavailable for 366.
			if (confirmed)
			{
				// Set metadata
				PreferenceStore.Instance.lastReviewDate = (int) TimeSyncStore.Instance.CurrentServerTimestamp;
				PreferenceStore.Instance.SetReviewSlot(reviewSlot, (int) TimeSyncStore.Instance.CurrentServerTimestamp);

				NPBinding.Utility.OpenStoreLink(NPSettings.Application.StoreIdentifier);
				LogMetric("ui.store-review.review");
			}

			// Runs on either answer, closing the pause taken before the pre-review prompt.
			KrakenScreenController.Instance.conversationOverlayController.ResumeConversation();
		};

		var modal = KrakenScreenController.Instance.ShowModal<FancyConfirmationModalController>(new LocalizedString("Tell the World!"), new LocalizedString("Spread the word by rating us 5 stars!"), new LocalizedString("Not Now"), new LocalizedString("Sure!"), response);
		AssetBundleService.GetStoryCharacterAssetAsync(modal, character, (StoryCharacterAsset characterAsset) => 
		{
			if (characterAsset != null)
			{
				modal.SetSprite(characterAsset.questIcon);
			}
		}, true);
	}

	/// <summary>
	/// Call this method when the user exits the help menu without making an inquiry. This is the safest way to open the Feedback Prompt
	/// </summary>
	public void PromptFeedbackSafe()
	{
		// Pauses first because PromptFeedback's response always resumes the conversation.
		KrakenScreenController.Instance.conversationOverlayController.PauseConversation();
		PromptFeedback();
	}

	void PromptFeedback()
	{
		LogMetric("ui.store-review.feedback-prompt");
		System.Action<bool> response = (bool confirmed) =>
		{
			if (confirmed)
			{
				OpenHelp();
				LogMetric("ui.store-review.feedback");
			}

			KrakenScreenController.Instance.conversationOverlayController.ResumeConversation();
		};

		var modal = KrakenScreenController.Instance.ShowModal<FancyConfirmationModalController>(new LocalizedString("Be heard!"), new LocalizedString("Help us improve, we want your feedback!"), new LocalizedString("Not Now"), new LocalizedString("Sure"), response);
		AssetBundleService.GetStoryCharacterAssetAsync(modal, "Quest_Giver_Braxx", (StoryCharacterAsset characterAsset) => 
		{
			if (characterAsset != null)
			{
				modal.SetSprite(characterAsset.questIcon);
			}
		}, true);
	}

	void OpenHelp()
	{
		// A server configuration flag decides between the help manager and an inbox compose modal.
		if (KrakenConfig.Instance.serverConfiguration.HelpfishEnabled)
		{
			HelpfishManager.Instance.Open();
		}
		else
		{
			KrakenScreenController.Instance.ShowModal<InboxComposeModalController>("Example Studio");
		}
	}

	void LogMetric(string name)
	{
		// One ClientMetric instance is created lazily and reused, with SetValues overwriting it
		// before each AddMetric.
		if (null == metric)
		{
			metric = new ClientMetric();
		}

		metric.SetValues(KrakenApplication.Instance.clientMetrics.FormatMetricName(name, false, false), 1, ClientMetric.MetricType.COUNTING);
		KrakenApplication.Instance.clientMetrics.AddMetric(metric);
	}
}
