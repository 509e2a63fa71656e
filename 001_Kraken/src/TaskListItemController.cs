/*
 * Drives one task card in the task list from an ITaskViewAdapter. SetupWithData clears any earlier
 * binding and subscribes to the adapter's ProgressUpdated event and its timer's ticks. It also
 * loads the theme and character sprites asynchronously, then calls UpdateFromData. UpdateFromData
 * hides every sub-view and re-enables only those for the adapter's current state, filling the
 * progress bar and its tier callouts for ongoing score competitions. Clean must run before
 * rebinding and on destroy so the old adapter and timer stop calling into this card.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Extension;
using System;
using TMPro;

public class TaskListItemController : MonoBehaviour, ITaskListItem {

	[Header("Theme")]
	public Image frame;
	public Image background;
	public Image banner;

	[Header("Character")]
	public Image character;

	[Header("Title")]
	public TMP_Text title;

	[Header("Badge")]
	public GameObject badgeView;

	[Header("Timer")]
	public GameObject timerView;
	public TMP_Text timerPrefix;
	public TMP_Text timerTime;

    [Header("Expiry Timer (red)")]
    public GameObject expiryTimerView;
    public TMP_Text expiryTimerPrefix;
    public TMP_Text expiryTimerTime;

    [Header("Message")]
	public GameObject messageView;
	public TMP_Text messageText;

	[Header("Progress Bar")]
	public GameObject progressBarView;
	public ProgressBarStyleController progressBar;
	public TMP_Text progressBarLabel;
	public GameObject progressBarCalloutContainer;
	public CompetitionDetailProgressBarCalloutController progressBarCalloutPrefab;

	[Header("Leaderboard Center Icon")]
	public GameObject leaderboardIconView;
	public Image leaderboardIcon;
	public Image leaderboardIconBackground;

	[Header("Lower Right View")]
	public GameObject lowerRightView;
	public TMP_Text lowerRightTitle;
	public TMP_Text lowerRightMessage;

	[Header("Join Clan View")]
	public GameObject joinClanView;
	public TMP_Text joinClanMessage;
	public Button joinClanButton;

	[Header("Non Participant View")]
	public GameObject nonParticipantView;

	[Header("Collect Button")]
	public GameObject collectView;
	public ButtonStyleController collectButton;
	public CompetitionDetailProgressBarCalloutController collectCallout;
	public RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver;

	/// <summary>
	/// Source of all displayed data; it is set by SetupWithData and unsubscribed in Clean.
	/// </summary>
	private ITaskViewAdapter adapter;
	/// <summary>
	/// Timer whose tick observation is removed in Clean; it stays null until the first setup.
	/// </summary>
	private AbstractTimerTracker currentTimer;
	/// <summary>
	/// Owning dialog, whose isRewardAnimating flag stays raised while a single-level collect is in
	/// progress.
	/// </summary>
	private TaskListDialogController dialog;

	void OnDestroy() {
		this.Clean();
	}

    public GameObject GetGameObject()
    {
        return this.gameObject;
    }

	public void SetDialog(TaskListDialogController dialog) {
		this.dialog = dialog;
	}

    /// <summary>
    /// Re-enables the collect button, which OnCollect disables during a single-level collect, so a
    /// rebound card does not start with a locked button.
    /// </summary>
    public void Reset()
    {
        // Reset buttons
        collectButton.Actionable = true;
        collectButton.interactable = true;
    }

	/// <summary>
	/// Detaches from the current timer and adapter, then drops the sprite references and the asset
	/// queries owned by this card. The adapter and timer fields keep their values, so SetupWithData
	/// overwrites them afterwards.
	/// </summary>
	public void Clean() {
		if (this.currentTimer != null) {
			this.currentTimer.RemoveTickObservation(this.OnTimerTick);
		}
		if (this.adapter != null) {
			this.adapter.ProgressUpdated -= this.OnProgressUpdated;
		}

        this.frame.sprite = null;
        this.background.sprite = null;
        this.banner.sprite = null;
        this.character.sprite = null;
        this.leaderboardIcon.sprite = null;
        this.leaderboardIconBackground.sprite = null;
        AssetStore.Instance.ClearQueriedAssets(this);
	}

	/// <summary>
	/// Clean runs before the new subscription, so a card rebound to another adapter stops receiving
	/// the old adapter's events and ticks.
	/// </summary>
	public void SetupWithData(ITaskViewAdapter adapter) {
        this.Reset();
        this.Clean();

        this.adapter = adapter;
        this.adapter.ProgressUpdated += this.OnProgressUpdated;

		AssetBundleService.GetQuestThemeAsset(this, adapter.GetThemeAssetName(), delegate(QuestThemeAsset theme) {
            if(theme != null){
                this.frame.sprite = theme.frame;
                this.background.sprite = theme.background;
                this.banner.sprite = theme.banner;
            }
        }, true); // Stored is true since a quest card may exist in maximum of 1 item at a time

		AssetBundleService.GetStoryCharacterAssetAsync(this, adapter.GetCharacterAssetName(), delegate(StoryCharacterAsset characterAsset) {
            if(characterAsset != null){
                this.character.sprite = characterAsset.questIcon;
            }
		}, true); // Stored is true since only one quest card is shown in a tasks screen

		this.title.text = adapter.GetTitle();
		this.currentTimer = adapter.GetTimer();
		// Each tick calls OnTimerTick, which also redraws the card, so a start or an end shows up
		// on the next tick.
		this.currentTimer.ObserveTicks(this.OnTimerTick);

		this.UpdateFromData();
	}

	void OnProgressUpdated() {
		this.UpdateFromData();
	}

	private void UpdateFromData() {
		// Every sub-view is hidden first and the switch turns on only the ones for the current
		// state, so views from a previous state never stay visible.
		this.badgeView.SetActive(adapter.GetBadgeShown());

		this.timerView.SetActive(false);
        this.expiryTimerView.SetActive(false);
        this.messageView.SetActive(false);
		this.progressBarView.SetActive(false);
		this.leaderboardIconView.SetActive(false);
		this.lowerRightView.SetActive(false);
		this.joinClanView.SetActive(false);
		this.nonParticipantView.SetActive(false);
		this.collectView.SetActive(false);
		switch (this.adapter.GetState()) {
			case TaskListItemState.UNSTARTED:
				this.timerView.SetActive(true);
				this.lowerRightView.SetActive(true);
				this.lowerRightTitle.text = string.Empty;
				this.lowerRightMessage.text = new LocalizedString("New Quest!");
				break;
			case TaskListItemState.ONGOING:
				this.timerView.SetActive(true);
				this.progressBarView.SetActive(true);
				this.UpdateProgressBar();
				this.UpdateProgressBarCallouts();
				break;
			case TaskListItemState.ONGOING_LEADERBOARD:
                this.timerView.SetActive(true);
                this.lowerRightView.SetActive(true);
                this.lowerRightTitle.text = new LocalizedString("Leaderboard Rank");
                this.lowerRightMessage.text = adapter.GetUserLeaderboardRank();
                if (adapter.GetUserLeaderboardTierAssetName() != null) {
                    AssetBundleService.GetQuestRewardTierDialogAssetAsync(this, adapter.GetUserLeaderboardTierAssetName(), delegate (QuestRewardTierDialogAsset tierConfig) {
                        if (tierConfig != null) {
                            this.leaderboardIconView.SetActive(true);
                            this.leaderboardIcon.sprite = tierConfig.rewardPanelDisplayIcon;
                            this.leaderboardIconBackground.sprite = tierConfig.background;
                        }
                    }, true); // Stored is true since only one quest card is shown in a tasks screen
                }

				break;
			case TaskListItemState.COLLECTABLE:
				TaskViewRewardTier rewardTierForUserLevel = this.adapter.GetCollectableLevel();
				// A positive time to end means the competition is still running, so the reward
				// name is shown. After the end the expiry timer view replaces it, and OnTimerTick
				// fills in its text.
				if (this.adapter.GetTimeToEnd().TotalSeconds > 0) {
					this.messageView.SetActive(true);
					this.messageText.text = rewardTierForUserLevel.rewardName;
				} else {
                    // hide message for the time being since the expiry timer performs this function
                    this.expiryTimerView.SetActive(true);
				}
				this.collectView.SetActive(true);
				// Loads the callout icon for the lowest uncollected tier, which the adapter
				// returns.
				AssetBundleService.GetQuestRewardTierDialogAssetAsync(this, rewardTierForUserLevel.assetName, delegate(QuestRewardTierDialogAsset tierConfig) {
					if (tierConfig != null) {
						this.collectCallout.SetImage(true, tierConfig.calloutIcon);
					}
				}, true);
				break;
			case TaskListItemState.LOCKED:
				this.nonParticipantView.SetActive(true);
				break;
			case TaskListItemState.LOCKED_JOIN_CLAN:
				this.joinClanView.SetActive(true);
				this.joinClanButton.gameObject.SetActive(true);
                // A user who is already in a clan has nothing to join, so the button is hidden and
                // the message says they will take part in the next event.
                if (Singleton<GroupStore>.Instance.groupId.HasValue) {
                    this.joinClanButton.gameObject.SetActive(false);
                    this.joinClanMessage.text = new LocalizedString("You will be part of the next clan event!");
                } else {
                    this.joinClanMessage.text = new LocalizedString("Join a clan before the event starts to participate.");
                }
				break;
		}
	}

    

	/// <summary>
	/// Splits the bar into equal sections, one per fixed tier, and fills within the section that
	/// holds the score. Take thresholds 100, 300 and 600 and a score of 200: the first tier is
	/// passed (startingScore 100, iterator 1), and the second holds 100 of its 200 points, a
	/// proportion of 0.5. The bar is then set to (1 + 0.5) / 3 = 0.5. A score exactly on a
	/// threshold fills that tier's section completely.
	/// </summary>
	private void UpdateProgressBar() {
		this.progressBar.SetDisplayStyle(ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_INT);
		this.progressBar.Setup(this.adapter.GetProgressBarMax());


		int startingScore = 0;
		float highestProportionInTier = 1f;
		long userScore = this.adapter.GetUserProgress();
		List<TaskViewRewardTier> tierConfig = this.adapter.GetFixedRewardTiers();
		int tierConfigIterator = 0;
		foreach (TaskViewRewardTier rewardTier in tierConfig) {
			int thisScore = rewardTier.thresholdMin;
			if (userScore <= thisScore) {
				int rangeInThisTier = (thisScore - startingScore);
				int progressInThisTier = (int) (userScore - startingScore);
				highestProportionInTier = (float) progressInThisTier / (float) rangeInThisTier;
				break;
			}
			startingScore = thisScore;
			tierConfigIterator++;
		}
		float tierSectionSize = 1f / tierConfig.Count;
		progressBar.SetProgressNormalized(tierSectionSize * (tierConfigIterator + highestProportionInTier));
		this.progressBarLabel.text = string.Format(new LocalizedString("{0} PTS"), KrakenUtility.FormatDecimal(userScore));
	}

	/// <summary>
	/// Places one callout per fixed tier at the right edge of its bar section, matching the equal
	/// sections UpdateProgressBar uses. Positions come from the sorted thresholds, so list order
	/// does not matter: tier i of n sits at (i + 1) / n, mapped into the span after the sprite
	/// borders. With three tiers and a border fraction of 0.1, the second tier lands at 0.1 + (2/3)
	/// * 0.9 = 0.7.
	/// </summary>
	public void UpdateProgressBarCallouts() {
		// Erase any existing callouts and give them some time to disappear
		foreach (Transform child in this.progressBarCalloutContainer.transform) {
			// Unity defers Destroy to the end of the frame, so the old callouts still exist during
			// this method but are gone before the next render.
			GameObject.Destroy(child.gameObject);
		}

		float pogressBarCalloutContainerWidth = this.progressBarCalloutContainer.GetComponent<RectTransform>().rect.width;

		// The sprite's left and right border sizes are scaled by its pixelsPerUnit. Their sum over
		// the bar's width gives the fraction of the bar that callout positions start after.
		float borderWidthPixelsLeft = ((progressBar.progressBar.sprite.border.x * 100) / progressBar.progressBar.sprite.pixelsPerUnit);
		float borderWidthPixelsRight = ((progressBar.progressBar.sprite.border.z * 100) / progressBar.progressBar.sprite.pixelsPerUnit);
		float calloutBarSectionStart = (borderWidthPixelsLeft + borderWidthPixelsRight) / (this.progressBar.transform as RectTransform).rect.size.x;

		if (this.progressBarCalloutPrefab == null){
            Debug.LogError("Timer issue debug - Progress bar callout prefab is null.  WHY???");
            Debug.LogError("Is it REALLY null? " + object.ReferenceEquals(this.progressBarCalloutPrefab, null));
            KrakenApplication.Instance.feedbackManager.SendDebugInfo("Progress bar callout prefab is null.  Current timer is null? " + (this.currentTimer == null) + " REALLY null? " + object.ReferenceEquals(this.progressBarCalloutPrefab, null));
            return;
        }

		List<int> levelScoreList = this.adapter.GetFixedRewardTiers().Select(o => o.thresholdMin).ToList();
		long userScore = this.adapter.GetUserProgress();
		levelScoreList.Sort();

		foreach (TaskViewRewardTier rewardTier in this.adapter.GetFixedRewardTiers()) {
			int thisScoreIndex = levelScoreList.IndexOf(rewardTier.thresholdMin);
			float calloutPositionIndex = (thisScoreIndex + 1f) / levelScoreList.Count;

			calloutPositionIndex = calloutBarSectionStart + (calloutPositionIndex * (1f - calloutBarSectionStart));

            // Create the Reward callout
			CompetitionDetailProgressBarCalloutController calloutGameObject = UnityEngine.Object.Instantiate(
					this.progressBarCalloutPrefab,
					new Vector3(0f, 0f, 0f),
					Quaternion.identity
				);
			RectTransform calloutButtonTransform = calloutGameObject.GetComponent<RectTransform>();
			calloutButtonTransform.anchorMin = new Vector2(calloutPositionIndex, 0f);
			calloutButtonTransform.anchorMax = new Vector2(calloutPositionIndex, 0f);
			// A callout's icon shows as reached only once the user's score meets that tier's
			// threshold. userScore and rewardTier are captured per iteration, so each async
			// callback updates its own callout.
			AssetBundleService.GetQuestRewardTierDialogAssetAsync(this, rewardTier.assetName, delegate(QuestRewardTierDialogAsset tierConfig) {
				if (tierConfig != null) {
					calloutGameObject.SetImage(userScore >= rewardTier.thresholdMin, tierConfig.calloutIcon);
				}
			}, false); // Setting this false since there are multiple callout instances
			calloutGameObject.transform.SetParent(this.progressBarCalloutContainer.transform, false);
		}
	}

	/// <summary>
	/// Redraws the whole card before writing the timer text, because the state can change between
	/// ticks. Before the start bound it counts down to the start. In the collectable state it
	/// writes the expiry countdown into the view that UpdateFromData enabled; otherwise it counts
	/// down to the end.
	/// </summary>
	void OnTimerTick() {	
		this.UpdateFromData();
		if (this.currentTimer.State == TimeBoundsState.BEFORE_BOUNDS) {
			this.timerPrefix.text = new LocalizedString("Starts in");
			this.timerTime.text = KrakenUtility.FormatAbbreviatedTimeSpan(this.adapter.GetTimeToStart(), true, 0);
		} else if (this.adapter.GetState() == TaskListItemState.COLLECTABLE) {
            this.expiryTimerPrefix.text = new LocalizedString("Rewards expire in");
            this.expiryTimerTime.text = KrakenUtility.FormatAbbreviatedTimeSpan(this.adapter.GetTimeToExpiry(), true, 0);
        } else {
            this.timerPrefix.text = new LocalizedString("Ends in");
			this.timerTime.text = KrakenUtility.FormatAbbreviatedTimeSpan(this.adapter.GetTimeToEnd(), true, 0);
		}
	}

	public void OnFindClan() {
		KrakenScreenController.Instance.ShowDialog<ClanJoinDialogController>();
	}

	/// <summary>
	/// With several levels pending, the collect goes ahead with an empty cleanup and the button
	/// stays usable. With one level, the dialog flag and the button stay locked until cleanup. The
	/// null checks cover the dialog, button or card being destroyed before the reply, since Unity
	/// makes a destroyed object compare equal to null.
	/// </summary>
	public void OnCollect() {
        int numCollectable = adapter.GetNumCollectableLevels();
        if(numCollectable > 1) {
            adapter.Collect(rewardBurstingDriver, delegate {});
        }else{
            this.dialog.isRewardAnimating = true;
            this.collectButton.Actionable = false;
            this.collectButton.interactable = false;
            adapter.Collect(this.rewardBurstingDriver, delegate () {
                if (this.dialog != null) {
                    this.dialog.isRewardAnimating = false;
                }
                if(this.collectButton != null){
                    this.collectButton.Actionable = true;
                    this.collectButton.interactable = true;
                }
                if (this != null) {
                    this.UpdateFromData();
                }
            });
        }

	}

	/// <summary>
	/// A tap on a collectable card claims its rewards instead of opening the details dialog.
	/// </summary>
	public void OnViewDetails() {
		if (this.adapter.GetState() == TaskListItemState.COLLECTABLE) {
			this.OnCollect();
		} else {
			this.adapter.ViewDetails();
		}
	}
}
