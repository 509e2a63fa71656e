/*
 * Shows a preview dialog for a reward site on the world map. Setup takes one Site, fills the
 * title, biome, banner, icon and reward grid, and wires the pin and share helpers. While the
 * dialog is enabled after a successful Setup, it observes that site's key and the activity list in
 * RealmStore, and either change reruns SetupActivityThings. That method picks which buttons and
 * progress sections show from who owns the ongoing gathering activity and whether the user's
 * gathering level meets the node level. When an activity exists, a tick observation refreshes the
 * amount bars; OnPop returns reward items to the pool and clears the setup flag.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;
using Newtonsoft.Json.Linq;
using System;
using JALMELIO;
using JALMELIO.Extension;


/// <summary>
/// Popup controller pushed and popped by the screen controller, with Setup called before it is
/// enabled.
/// </summary>
public class RewardNodePreviewDialogController : KrakenDialogController
{
	[Header("Title")]
	public TMP_Text title;

	[Header("Scroll View")]
	public ScrollRect scrollView;

	[Header("Banner")]
	public Image banner;

	public GameObject ProgressesContainer;

	public TextMeshProUGUI biomeName;

	[Header("Gathered Amount")]
	public GameObject gatheredAmountContainer;
	public ProgressBarStyleController gatheredAmountProgressBar;

	[Header("Remaining Amount")]
	public GameObject remainingAmountContainer;
	public ProgressBarStyleController remainingAmountProgressBar;
	public Image resourceIcon;

	[Header("Gathering Time")]
	public GameObject gatheringTimeContainer;
	public ProgressBarTimerDriver gatheringTimeProgressBar;

	[Header("Occupier Info")]
	public GameObject occupierInfoContainer;
	public TMP_Text occupierName;

	[Header("Rewards")]
	public LayoutElement rewardContainer;
	public GridLayoutGroup rewardGridView;
	public ObjectPool rewardItemPool;

	[Header("Footer")]
	public TMP_Text requirementText;
	public GameObject marchTimeContainer;
	public TMP_Text marchTimeText;
	public ButtonStyleController attackButton;
	public ButtonStyleController scoutButton;
	public ButtonStyleController gatherButton;
	public ButtonStyleController recallButton;

	[Header("Supporting Controllers")]
	public RealmPinSiteButtonController pinController;
	public RealmShareSiteButtonController shareController;

	/// <summary>
	/// The site being previewed; each site update replaces it with the store's current copy, and
	/// the dialog closes if that leaves it null.
	/// </summary>
	private Site site;
	/// <summary>
	/// Ongoing gathering activity on this site's key, or null; OnActivitiesUpdate compares it by
	/// reference to decide whether to rebuild.
	/// </summary>
	private Activity gatheringActivity;

	/// <summary>
	/// All four footer buttons; SetupActivityThings hides every one, then re-shows the subset that
	/// fits the current state.
	/// </summary>
	private ButtonStyleController[] buttons;

	/// <summary>
	/// Gates OnEnable, so observations start only after Setup got past its argument and tech-tree
	/// checks.
	/// </summary>
	private bool isSetup;

	// Setup
	public override void Setup(params object[] args)
	{
		// Placeholders and hidden sections; the dialog stays in this state if either check below
		// returns early.
		title.text = (string)new LocalizedString("Loading...");
		biomeName.text = (string)new LocalizedString("Loading...");
		ProgressesContainer.SetActive(false);
		occupierInfoContainer.SetActive(false);
		rewardContainer.gameObject.SetActive(false);
		requirementText.gameObject.SetActive(false);
		marchTimeContainer.gameObject.SetActive(false);

		if (args.Length != 1)
		{
			JALMELIO.Utility.Logging.LogError("{0}: 1 parameter expected [(Site) site], got {1}", JALMELIO.Utility.Logging.GetLogPrefix(this), args.Length);
			return;
		}

		// A non-Site argument makes `as` yield null.
		site = args[0] as Site;
		
		if (site.resourceNode == null)
		{
			if (site.level != null)
			{
				JALMELIO.Utility.Logging.LogError("{0}: Reward Node with id {1} not found in tech tree.", JALMELIO.Utility.Logging.GetLogPrefix(this), site.level.Value);
			}
			else 
			{
				JALMELIO.Utility.Logging.LogError("{0}: site {1}, {2} does not have level set.", JALMELIO.Utility.Logging.GetLogPrefix(this), site.objectType, site.objectId);
			}
			// The restart prompt's id carries the site's type and id, so each failing site reports
			// separately.
			string errorId = string.Format("reward_node_missing_{0}_{1}", site.objectType, site.objectId);
			KrakenUtility.PromptToRestartGame(errorId, (string)new LocalizedString("Could not find information about this reward node. Please restart the game!"));
			return;
		}
		
		buttons = new ButtonStyleController[] { attackButton, scoutButton, gatherButton, recallButton };

		SetupOverview();
		SetupRewards();

		ProgressesContainer.SetActive(true);

		// The remaining bar is set up from the node's amount here; SetProgress later feeds it the
		// current remaining value.
		remainingAmountProgressBar.Setup(site.resourceNode.amount);
		// Attack and scout get their unactionable handler once, while gather's is set per state
		// because it can show either the requirement or the clan message.
		attackButton.SetUnactionableAction(OnAttackNotActionable);
		scoutButton.SetUnactionableAction(OnScoutNotActionable);

		if (site != null)
		{
			if (pinController != null)
			{
				pinController.Setup(site);
			}

			if (shareController != null)
			{
				shareController.Setup(site);
			}

		}

		// Set last, so any early return above leaves observations off in OnEnable.
		isSetup = true;
	}

	public override void OnPush()
	{
		base.OnPush();

		// A normalized position of 1 scrolls a ScrollRect to the top, so each push starts at the
		// top.
		scrollView.verticalNormalizedPosition = 1;
	}

	public override void OnPop()
	{
		Clean();

		base.OnPop();

		// Cleared after popping, so re-enabling a popped dialog does not subscribe again.
		isSetup = false;
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if (isSetup)
		{
			if (site != null)
			{
				// OnSiteUpdate removes and re-adds this key observation itself, so the direct call
				// below leaves it registered on the current site's key.
				RealmStore.Instance.sites.ObserveKey(site.key, OnSiteUpdate);
			}

			RealmStore.Instance.activities.Observe(OnActivitiesUpdate);

			// Both arguments are ignored by the handler, which re-reads the store; these direct
			// calls sync the view right away instead of waiting for a change.
			OnSiteUpdate(site, site);
			OnActivitiesUpdate();
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();

		// Unsubscribes all three observations so a disabled dialog receives no store or tick
		// callbacks.
		RealmStore.Instance.activities.RemoveObservation(OnActivitiesUpdate);
		RemoveSiteObservation();
		TimerTrackingController.Instance.RemoveTickObservation(UpdateNonTimerProgresses);
	}

	void OnSiteUpdate(Site oldSite, Site newSite)
	{
		// The observation must come off the old key before site may be replaced, then goes back on
		// the current key.
		RemoveSiteObservation();
		
		if (site != null)
		{
			// The check below handles the case where this leaves site null, closing the dialog;
			// AddSiteObservation then registers nothing.
			RealmStore.Instance.sites.TryGetValue(site.key, out site);
		}
		
		AddSiteObservation();
		
		if (site == null)
		{
			KrakenScreenController.Instance.HideDialog();
			return;
		}

		// Unity's overloaded equality makes a destroyed component compare equal to null; in that
		// case a stack trace is reported and nothing is rebuilt.
		if (this == null)
		{
			try
			{
				throw new Exception();
			}
			catch (Exception e)
			{
				KrakenApplication.Instance.feedbackManager.SendDebugInfo(
					"devuser - RewardNodePreviewDialogController - OnSiteUpdate - why is this being called? - stacktrace: " + e.StackTrace);
			}
			return;
		}

		SetupActivityThings();
	}

	void AddSiteObservation()
	{
		if (site != null)
		{
			RealmStore.Instance.sites.ObserveKey(site.key, OnSiteUpdate);
		}
	}

	void RemoveSiteObservation()
	{
		if (site != null)
		{
			RealmStore.Instance.sites.RemoveObservationOnKey(site.key, OnSiteUpdate);
		}
	}

	void OnActivitiesUpdate()
	{
		var oldGatheringActivity = gatheringActivity;
		if (site != null)
		{
			gatheringActivity = RealmStore.Instance.GetOngoingGatheringActivity(site.key, true);
			// If ongoing GatheringActivity on gatheringNode isn't the same as the Activity on the GatheringNodePreviewPopup
			if (oldGatheringActivity != gatheringActivity)
			{
				if (this == null)
				{
					try
					{
						throw new Exception();
					}
					catch (Exception e)
					{
						KrakenApplication.Instance.feedbackManager.SendDebugInfo(
							"devuser - RewardNodePreviewDialogController - OnActivitiesUpdate - why is this being called? - stacktrace: " + e.StackTrace);
					}
					return;
				}

				SetupActivityThings();
			}
		}
	}

	void Clean()
	{
		// Returns every pooled reward item taken in SetupRewards, so the next Setup starts with an
		// empty grid.
		rewardItemPool.Reset();
	}

	void SetupOverview()
	{
		title.text = site.resourceNode.name;
		biomeName.text = WorldService.GetBiomeName(site.x, site.y);
		// Cleared first so a previous site's banner is not shown while the new one loads; a null
		// result keeps it cleared.
		banner.overrideSprite = null;
		assetStore.GetAssetAsync<Sprite>(this,
			AssetStore.GetAssetName(AssetChannel.BattleReport, site.resourceNode.displayedPreviewBannerAsset), sprite =>
			{
				if (sprite != null)
				{
					banner.overrideSprite = sprite;
				}
			});
		assetStore.GetRewardIconAssetAsync(this, site.resourceNode.RewardType, site.resourceNode.rewardId, SizeVarientSprite.Size.SMALL, sprite =>
		{
			if (sprite != null)
			{
				resourceIcon.sprite = sprite;
			}
		});
	}

	void SetupRewards()
	{
		var rewardDescriptions = site.resourceNode.rewardDescriptions;
		if (site != null
		    && site.resourceNode != null
		    && site.resourceNode.rewardDescriptions != null
		    && site.resourceNode.rewardDescriptions.Count > 0)
		{
			var rewardGridTransform = rewardGridView.transform;
			var rewardGridRT = rewardGridView.GetComponent<RectTransform>();
			foreach (var reward in rewardDescriptions)
			{
				var rewardItem = rewardItemPool.GetObject<RewardItemController>();
				rewardItem.Setup(reward);
				rewardItem.transform.SetParent(rewardGridTransform);
			}
			// Example: grid height 300, offsetMax.y 10 and offsetMin.y -10 give 300 - 10 + (-10) =
			// 280.
			rewardContainer.minHeight = rewardGridView.GetHeight(rewardDescriptions.Count) 
				- rewardGridRT.offsetMax.y + rewardGridRT.offsetMin.y;	// Deduct grid layout default padding
			rewardContainer.gameObject.SetActive(true);
		}
		else 
		{
			rewardContainer.gameObject.SetActive(false);
		}
	}

	void SetupActivityThings()
	{
		if (this == null)
		{
			try
			{
				throw new Exception();
			}
			catch (Exception e)
			{
				KrakenApplication.Instance.feedbackManager.SendDebugInfo(
					"devuser - RewardNodePreviewDialogController - SetupActivityThings - why is this being called? - stacktrace: " + e.StackTrace);
			}
			return;
		}

		// Removed first so the ObserveTicks call below never adds a second observation across
		// rebuilds.
		TimerTrackingController.Instance.RemoveTickObservation(UpdateNonTimerProgresses);

		if (site != null)
		{
			requirementText.gameObject.SetActive(false);
			marchTimeContainer.SetActive(false);
			gatheredAmountContainer.SetActive(false);
			remainingAmountContainer.SetActive(false);
			gatheringTimeContainer.SetActive(false);
			occupierInfoContainer.SetActive(false);

			// Each button starts hidden, interactable only if its march type can march to the
			// site, and actionable, so a false flag from an earlier rebuild does not carry over.
			foreach (var b in buttons)
			{
				b.gameObject.SetActive(false);
				MarchType m = MarchType.NONE;
				if (b == attackButton)
				{
					m = MarchType.USER_OFFENSIVE_STATIC;
				}
				else if (b == scoutButton)
				{
					m = MarchType.USER_SCOUTING;
				}
				else if (b == gatherButton)
				{
					m = MarchType.USER_GATHERING;
				}
				else if (b == recallButton)
				{
					m = MarchType.USER_GATHERING;
				}

				b.interactable = WorldService.CanMarch(site.x, site.y, m);
				b.Actionable = true;
			}

			// Recall shares the gathering march type above, but is forced interactable here.
			recallButton.interactable = true;

			// No activity shows gather and the remaining bar; my activity shows gathered,
			// remaining, time and recall; a clan member's shows gather unactionable; anyone else's
			// shows attack and scout.
			if (gatheringActivity == null)
			{
				gatherButton.gameObject.SetActive(true);
				remainingAmountContainer.SetActive(true);
				// With no activity the remaining bar shows the full site size, or 0 when size is
				// unset.
				UpdateRemainingAmountProgress(site.size.GetValueOrDefault());
			}
			else
			{
				occupierInfoContainer.SetActive(true);
				ColorAssetContainer colors = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;
				occupierName.text = KrakenUtility.FormatUsernameWithColor(
					gatheringActivity.ownerUsername, gatheringActivity.ownerGroupId, gatheringActivity.ownerGroupName, Color.white, colors.textClan, colors.textOther);

				if (gatheringActivity.OwnedByMe)
				{
					gatheredAmountContainer.SetActive(true);
					remainingAmountContainer.SetActive(true);
					SetupGatheringTimeProgress();
					recallButton.gameObject.SetActive(true);
				}
				else if (gatheringActivity.OwnedByMyClan)
				{
					remainingAmountContainer.SetActive(true);
					gatherButton.gameObject.SetActive(true);
					gatherButton.SetUnactionableAction(OnGatherNotActionableDueToClanMember);
					gatherButton.Actionable = false;
				}
				else
				{
					remainingAmountContainer.SetActive(true);
					attackButton.gameObject.SetActive(true);
					scoutButton.gameObject.SetActive(true);
				}

				// Tick refresh runs only while an activity exists, and the direct call fills the
				// bars right away.
				TimerTrackingController.Instance.ObserveTicks(UpdateNonTimerProgresses);
				UpdateNonTimerProgresses();
			}

			// Jewel nodes query their own attribute context and use the jewel addition key for the
			// requirement label; other rewards use NONE.
			var resourceType = AttributeContext.NONE;
			var addAttribute = AttributeKey.GATHERING_LEVEL_ADDITION;
			if (site.resourceNode != null && site.resourceNode.RewardType == Reward.Type.JEWEL)
			{
				resourceType = GatheringUtility.GetAttributeContext(site.resourceNode.RewardType, site.resourceNode.rewardId);
				addAttribute = AttributeKey.JEWEL_GATHERING_LEVEL_ADDITION;
			}
			// The cast truncates, so a queried 4.9 counts as level 4.
			int userSkillLevel = (int)AttributeStore.Instance.Query(AttributeType.GATHERING_LEVEL, 0f, resourceType);
			bool requirementMet = true;
			string requirementString = string.Empty;

			// With level 4 and a node level of 5 the requirement fails and the label reads
			// "Research {name} 5".
			if (site.resourceNode != null && userSkillLevel < site.resourceNode.level)
			{
				requirementMet = false;

				var attributeStrings = AssetStore.Instance.GetAttributeStrings(this);
				if (attributeStrings == null)
				{
					KrakenApplication.Instance.feedbackManager.SendDebugInfo("devuser - RewardNodePreviewDialogController - attributeStrings is null. WTF? - Let's see if you can be null.");
				}
				else
				{
					var options = attributeStrings.GetAttributeRenderOptions(addAttribute);
					requirementString = string.Format((string)new LocalizedString("Research {0} {1}"), options.name, site.resourceNode.level);
				}
			}

			// Runs after the ownership branch, so for a clan-owned site the requirement handler
			// replaces the clan-member one on gather.
			if (!requirementMet)
			{
				requirementText.text = requirementString;
				requirementText.gameObject.SetActive(true);
				attackButton.Actionable = false;
				scoutButton.Actionable = false;
				gatherButton.SetUnactionableAction(OnGatherNotActionableDueToRequirement);
				gatherButton.Actionable = false;
			}
			else 
			{
				// March time is shown only when the level requirement is met.
				marchTimeText.text = KrakenUtility.GetMarchTimeToSite(site.x, site.y);
				marchTimeContainer.gameObject.SetActive(true);
			}
		}
	}

	void SetupGatheringTimeProgress()
	{
		if (gatheringActivity != null)
		{
			// The activity type maps to a timer type, and the tracker for that activity's id
			// drives the time bar.
			TimerType timerType = TimerTrackingController.activityToTimer[gatheringActivity.activityType];
			AbstractTimerTracker tracker = TimerTrackingController.Instance.GetTracker(timerType, gatheringActivity.objectId);
			gatheringTimeProgressBar.Setup(tracker);
			gatheringTimeContainer.SetActive(true);
		}
	}

	void UpdateGatheredAmountProgress(float remainingResource)
	{
		if (gatheredAmountContainer.activeSelf && gatheringActivity != null && site != null)
		{
			// Example: total 1000 and activity size 600 set up a bar of 400, and 700 remaining
			// sets progress 1000 - 700 = 300.
			var total = site.size.GetValueOrDefault();
			var gathered = Mathf.Max(total - gatheringActivity.size.GetValueOrDefault(), 0);
			gatheredAmountProgressBar.Setup(gathered);
			gatheredAmountProgressBar.SetProgress(total - remainingResource);
		}
	}

	void UpdateRemainingAmountProgress(float remainingResource)
	{
		// Skipped while the section is hidden, so only states that show the bar update it.
		if (remainingAmountContainer.activeSelf)
		{
			remainingAmountProgressBar.SetProgress(remainingResource);
		}
	}

	void UpdateNonTimerProgresses()
	{
		if (gatheringActivity != null && site != null)
		{
			// Ceil rounds fractional amounts up, so 699.2 shows as 700 in both bars.
			var currentNodeAmount = Mathf.Ceil(gatheringActivity.GetCurrentNodeAmount(site.size.GetValueOrDefault()));
			UpdateGatheredAmountProgress(currentNodeAmount);
			UpdateRemainingAmountProgress(currentNodeAmount);
		}
	}

	#region Buttons
	public void OnOccupierAvatarClicked()
	{
		if (gatheringActivity != null && gatheringActivity.ownerUserId != null)
		{
			// Opens the occupier's profile only when the activity carries an owner id.
			ProfileService.ProfileLink(gatheringActivity.ownerUserId.Value);
		}
	}

	public void OnAttackButtonClicked()
	{
		if (site == null)
		{
			return;
		}

		// A returned true means a modal was shown for the missing march type, so the attack flow
		// stops.
		if (UnfoldingService.ShowMissingMarchUnfoldingModal(MarchType.USER_OFFENSIVE_STATIC, site.siteType))
		{
			return;
		}

		if (KrakenUtility.CheckSpawningState(site))
		{
			var m = new Action(() => {
				if (KrakenUtility.CheckMarchHero())
				{
					if (KrakenUtility.PreMarchCheck())
					{
						KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, site, MarchType.USER_OFFENSIVE_STATIC);
					}
				}
			});

			// The march setup is passed to ConfirmIfShielded under the "Attack" label rather than
			// run directly.
			KrakenUtility.ConfirmIfShielded((string)new LocalizedString("Attack"), m);
		}
	}

	public void OnScoutButtonClicked()
	{
		WorldService.SendUserScoutingMarchCall(gameObject, site);
	}

	public void OnGatherButtonClicked()
	{
		if (site == null)
		{
			return;
		}

		if (UnfoldingService.ShowMissingMarchUnfoldingModal(MarchType.USER_GATHERING, site.siteType))
		{
			return;
		}

		if (KrakenUtility.CheckSpawningState(site))
		{
			var m = new System.Action(() => {
				March march = null;
				// Scans the marches bound for this site and stops at the first gathering march the
				// user owns, which blocks sending another.
				var ownedMarches = RealmStore.Instance.marchesByDestination.GetValueOrDefault(site.key);
				if (ownedMarches != null) 
				{
					foreach (var mm in ownedMarches.Values) 
					{
						if (mm.marchType == MarchType.USER_GATHERING && mm.OwnedByMe)
						{
							march = mm;
							break;
						}
					}
				}
				if (march != null)
				{
					KrakenScreenController.Instance.ShowAlertModal(
						(string)new LocalizedString("March Exists"), 
						string.Format((string)new LocalizedString("You've already sent a gathering march towards {0} at {1}"), site.name, KrakenUtility.FormatCoordinate(site.x, site.y))
					);
					return;
				}
				else if (KrakenUtility.CheckMarchHero())
				{
					if (KrakenUtility.PreMarchCheck())
					{
						KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, site, MarchType.USER_GATHERING);
					}
				}
			});
			// Unlike the attack flow, the gather action runs immediately.
			m();
		}
	}

	public void OnRecallButtonClicked()
	{
		if (gatheringActivity != null && gatheringActivity.OwnedByMe)
		{
			// The recall target is found by the activity's id, and RecallSuccess closes the dialog
			// when the call succeeds.
			var march = RealmStore.Instance.GetUserMarchWithTargetActivity(MarchType.USER_GATHERING, gatheringActivity.objectId);
			if (march != null)
			{
				WorldService.RecallUserMarchCall(gameObject, march, RecallSuccess, KrakenUtility.GetDefaultFailureCallback(gameObject));
			}
			else 
			{
				// With no matching march, every user activity's debug string is joined with
				// newlines and both logged and reported.
				var myUsersActivitiesString = "";
				foreach (var activity in RealmStore.Instance.userActivities.Values)
				{
					myUsersActivitiesString += activity.ToDebugString() + "\n";
				}
				Debug.LogError("devuser - " + name + " - OnRecallButtonClicked - my ongoing gathering activity exists but march for this activity does not exist - realmStoreUserActivities: " 
					+ myUsersActivitiesString + " my ongoing gathering activity: " + gatheringActivity.objectId);
					
				KrakenApplication.Instance.feedbackManager.SendDebugInfo(
					"devuser - " + name + " - OnRecallButtonClicked - my ongoing gathering activity exists but march for this activity does not exist - realmStoreUserActivities: " 
					+ myUsersActivitiesString
					+ " my ongoing gathering activity: " + gatheringActivity.objectId);
			}
		}
		else 
		{
			Debug.LogError("devuser - RewardNodePreviewDialogController - OnRecallButtonClicked - gathering activity is null or not owned by me when recall button is showing - SHOULD NOT HAPPEN");
		}
	}

	public void RecallSuccess(JObject data)
	{
		// Stops the indicator tied to this dialog's object before closing it.
		ActivityIndicatorController.StopActivityIndicator(gameObject);
		KrakenScreenController.Instance.HideDialog();
	}

	public void OnAttackNotActionable()
	{
		// Shows the requirement label that SetupActivityThings filled when the level check failed.
		KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Research Required!"), requirementText.text);
	}

	public void OnScoutNotActionable()
	{
		KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Research Required!"), requirementText.text);
	}

	public void OnGatherNotActionableDueToRequirement()
	{
		KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Research Required!"), requirementText.text);
	}

	public void OnGatherNotActionableDueToClanMember()
	{
		// Shown when gathering is blocked because a clan member already gathers this site.
		KrakenScreenController.Instance.ShowAlertModal(
			(string)new LocalizedString("Cannot Gather!"),
			(string)new LocalizedString("Your clan member is gathering")
		);
	}

	#endregion
}
