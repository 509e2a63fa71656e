/*
 * Renders one notice as a row in the combat and activity list, and keeps that row current until
 * the report it points to arrives. Setup clears the previous binding and calls the setup method
 * for the notice type, which fills in the icon, title, message, timestamp, unread badge and
 * whether the view button works. If a combat, scout or gathering result is missing from
 * CombatStore, or not yet completed, the row shows a placeholder, watches that store key and asks
 * CombatManager for the report. It retries through Unity's Invoke with exponential backoff until
 * the result is present, and any store update calls Setup again. Clean cancels the retry and stops
 * watching the store, and the two button handlers delete the notice or open the matching report
 * dialog.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Utility;
using Tacticsoft;


public class CombatDialogItemController : TableViewCell {

	/// <summary>
	/// Read from the singleton on every access rather than cached, so every setup method sees the
	/// container that is current at that moment.
	/// </summary>
	private ColorAssetContainer colorAsset {
		get {
			return SingletonBehaviour<AssetContainerController>.Instance.colorAsset;
		}
	}

	private UIAssetContainer uiAsset {
		get {
			return SingletonBehaviour<AssetContainerController>.Instance.uiAsset;
		}
	}

	/// <summary>
	/// Serializable so Unity can show and edit the pair of sprites in the inspector when this class
	/// is used as a field.
	/// </summary>
	[System.Serializable]
	public class CombatIcon {
		public Sprite unread;
		public Sprite read;
	}

	[Header("Icon")]
	public Image icon;
	
	[Header("Texts")]
	public Text title;
	public Text message;
	public Text timestamp;

	[Header("Buttons")]
	public Button deleteButton;
	public Button viewButton;

	[Header("Status")]
	public GameObject status;
	public Image arrow;
	public Image badge;

	[Header("Placeholder")]
    public GameObject content;
    public GameObject placeholder;
    public Animation rotation;

	/// <summary>
	/// Assigned from code rather than the inspector; Setup reads parent.trashToggle, so it must be
	/// set before the first Setup call.
	/// </summary>
	[HideInInspector] public CombatDialogController parent;

	private Notice notice = null;
	/// <summary>
	/// At most one of these results is filled by a binding. OnViewButtonClicked picks the dialog by
	/// which one is non-null, so Setup clears all three before it rebinds.
	/// </summary>
	private Combat combat = null;
	private ScoutResult scout = null;
	private ResourceGathering gathering = null;
	/// <summary>
	/// Each setup method sets this per notice. SetViewEnabled combines it with the trash-mode flag,
	/// so both must allow the view before the button works.
	/// </summary>
	private bool viewEnabled = false;

	/// <summary>
	/// Supplies the delay between report fetch retries. Current is passed to Invoke as seconds and
	/// MoveNext advances it; Setup resets it, so each new binding starts from the first delay.
	/// </summary>
	private ExponentialBackoff backoff = new ExponentialBackoff(2.0f, 2.0f, 16.0f);
	/// <summary>
	/// Unity's Invoke and CancelInvoke look the method up by name, so this string must match the
	/// GetReportData method exactly.
	/// </summary>
	private string GetReportDataInvokeString = "GetReportData";

	public void Setup(Notice notice) {
		// The cell is reused for other notices, so a retry still pending for the previous notice
		// must not fire against this one.
		CancelInvoke(GetReportDataInvokeString);

		backoff.Reset();
		this.notice = notice;
		combat = null;
		scout = null;
		gathering = null;

		if (notice.type == NoticeType.COMBAT) {
			SetupCombat();
		} else if (notice.type == NoticeType.SCOUT) {
			SetupScout();
		} else if (notice.type == NoticeType.GATHERING) {
			SetupGathering();
		} else if (notice.type == NoticeType.SCOUTED) {
			SetupScouted();
		} else if (notice.type == NoticeType.OFFENSIVE_REINFORCEMENT) {
			SetupOffensiveReinforcement();
		} else if (notice.type == NoticeType.DEFENSIVE_REINFORCEMENT) {
			SetupDefensiveReinforcement();
		} else if (notice.type == NoticeType.RESOURCES_RECEIVED) {
			SetupResourcesReceived();
		} else if (notice.type == NoticeType.RESOURCES_RETURNED) {
			SetupResourcesReturned();
		}

		// In trash mode the delete button shows, and the status area (arrow and badge) hides and
		// view is off; outside trash mode it is the reverse. This must run after the type setup
		// because SetViewEnabled reads the viewEnabled that setup just wrote.
		deleteButton.gameObject.SetActive(parent.trashToggle.isOn);
		status.SetActive(!parent.trashToggle.isOn);

		SetViewEnabled(!parent.trashToggle.isOn);
	}

	/// <summary>
	/// Runs when the cell is recycled. It removes the observers for every instance id the notice
	/// carries, matching the ObserveKey calls the setup methods may have made, and cancels any
	/// pending fetch retry.
	/// </summary>
	public override void Clean() {
		CancelInvoke(GetReportDataInvokeString);

		if (notice != null) {
			CombatStore store = Singleton<CombatStore>.Instance;

			if (notice.combatInstanceId != Notice.NULL) {
				store.combatResults.RemoveObservationOnKey(notice.combatInstanceId, OnCombatUpdate);
			}

			if (notice.scoutInstanceId != Notice.NULL) {
				store.scoutResults.RemoveObservationOnKey(notice.scoutInstanceId, OnScoutUpdate);
			}

			if (notice.gatheringInstanceId != Notice.NULL) {
				store.gatheringResults.RemoveObservationOnKey(notice.gatheringInstanceId, OnGatheringUpdate);
			}

			// Clear the previous setup
			notice = null;
		}
		
		base.Clean();
	}

	/// <summary>
	/// Takes one of three paths: with no combat id it shows an unknown battle; with a completed
	/// result it renders the full outcome; otherwise it shows the placeholder and starts watching
	/// and fetching.
	/// </summary>
	private void SetupCombat() {
		if (notice.combatInstanceId == Notice.NULL) {
			// Show unknown battle
			title.text = new LocalizedString("Unknown Battle");
			message.text = new LocalizedString("Stories of battle could not be found anywhere");
			timestamp.text = KrakenUtility.TimestampToLocalTime((long)notice.timestamp);
			// The badge marks the notice unread when its timestamp is newer than the last time the
			// combat list was viewed.
			badge.gameObject.SetActive(notice.timestamp > Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp);
			viewEnabled = false;
			SetShowPlaceholder(false);
		} else {
			Singleton<CombatStore>.Instance.combatResults.TryGetValue(notice.combatInstanceId, out combat);
			
			if (combat != null && combat.completed) {
				badge.gameObject.SetActive(notice.timestamp > Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp);
				viewEnabled = true;
				SetShowPlaceholder(false);

				// Whether the user is the attacker
				bool isattacker = combat.processedData.userSide == CombatSide.ATTACKER;
				
				// Whether the user won, both attacker success and defender success are considered as won
				bool iswon = (isattacker && combat.attackerSuccess) || (!isattacker && !combat.attackerSuccess);

				if (isattacker) {
					title.text = iswon ? new LocalizedString("Attack Won!") : new LocalizedString("Attack Lost");
				} else {
					title.text = iswon ? new LocalizedString("Defense Won!") : new LocalizedString("Defense Lost");
				}

				// The name of the enemy
				var username = "";
				// A report the user has not opened gets the active icon and colour-formatted
				// names. Once opened, it gets the disabled icon, plain names, a minor title colour
				// and no badge, overriding the timestamp rule applied above.
				if (!combat.viewed) {
					// Not viewed yet
					icon.sprite = isattacker ? uiAsset.activity.attack : uiAsset.activity.defend;
					if (isattacker) {
						username = KrakenUtility.FormatUsernameWithColor(combat.defenderName, combat.defenderGroupId, combat.defenderGroupName, colorAsset.titleNormal, colorAsset.textClan, colorAsset.textOther);
					} else {
						username = KrakenUtility.FormatUsernameWithColor(combat.attackerName, combat.attackerGroupId, combat.attackerGroupName, colorAsset.titleNormal, colorAsset.textClan, colorAsset.textOther);
					}
					// Won titles use titleClan and lost titles use titleOther; for example, a
					// defender whose attacker failed gets iswon true and the titleClan colour.
					title.color = iswon ? colorAsset.titleClan : colorAsset.titleOther;
				} else {
					// Already viewed
					icon.sprite = isattacker ? uiAsset.activity.attackDisabled : uiAsset.activity.defendDisabled;
					if (isattacker) {
						username = KrakenUtility.FormatUserName(combat.defenderName, combat.defenderGroupId, combat.defenderGroupName);
					} else {
						username = KrakenUtility.FormatUserName(combat.attackerName, combat.attackerGroupId, combat.attackerGroupName);
					}
					title.color = colorAsset.textMinor;
					badge.gameObject.SetActive(false);
				}

				// A land PvE combat shows only the elapsed time; every other combat also shows the
				// coordinate where it happened.
				if (combat.IsLandPve) {
					timestamp.text = KrakenUtility.TimestampToTimeSince(combat.endTime);
				} else {
					timestamp.text = string.Format(new LocalizedString("{0} @ {1}"),
						KrakenUtility.TimestampToTimeSince(combat.endTime),
						KrakenUtility.FormatCoordinate(combat.x, combat.y));
				}

				// For all PVE cases
				if (combat.defenderType == SiteType.WORLD_PVE) {
					if (combat.result == CombatResult.PVE_INVALID) {
						// Attack unsuccessful
						title.text = new LocalizedString("Attack Unsuccessful");
						message.text = string.Format(new LocalizedString("{0} was dead on arrival"), username);
					} else if (combat.result == CombatResult.PVE_KILL) {
						// Attack won
						title.text = combat.attackerSuccess ? new LocalizedString("Attack Won!") : new LocalizedString("Attack Unsuccessful");
						message.text = string.Format(new LocalizedString("You destroyed {0}"), username);
					} else if (combat.result == CombatResult.PVE_WITHDRAW) {
						// Attack unsuccessful
						title.text = new LocalizedString("Attack Unsuccessful");
						message.text = string.Format(new LocalizedString("withdrew from {0}"), username);
					} else {
						title.text = combat.attackerSuccess ? new LocalizedString("Attack Won!") : new LocalizedString("Attack Lost");
						message.text = string.Format(new LocalizedString("against {0}"), username);
					}
				} else if (isattacker) {
					// If the user is attacker
					if (combat.result == CombatResult.PVP_INVALID) {
						// Attack unsuccessful, battle over
						title.text = new LocalizedString("Attack Unsuccessful");
						message.text = string.Format(new LocalizedString("battle @{0} was over"), username);
						// An attack on a battle that was already over has no report to show, so
						// the view button stays off for it.
						viewEnabled = false;
					} else if (combat.result == CombatResult.PVP_SHIELD) {
						// Attack unsuccessful, target was shielded
						title.text = new LocalizedString("Attack Unsuccessful");
						message.text = string.Format(new LocalizedString("{0} was shielded"), username);
					} else if (combat.result == CombatResult.PVP_TELEPORT) {
						// Attack unsuccessful, target teleported away
						title.text = new LocalizedString("Attack Unsuccessful");
						message.text = string.Format(new LocalizedString("{0} teleported away"), username);
					} else if (combat.result == CombatResult.PVP_WITHDRAW) {
						// Attack unsuccessful, user withdrew / enemy retreated
						if (iswon) {
							// Attack won, enemy retreated
							title.text = new LocalizedString("Attack Won!");
							message.text = string.Format("{0} retreated", username);
						} else {
							// Attack unsuccessful, user withdrew
							title.text = new LocalizedString("Attack Unsuccessful");
							message.text = string.Format("withdrew from {0}", username);
						}
					} else {
						// Win or lose
						title.text = combat.attackerSuccess ? new LocalizedString("Attack Won!") : new LocalizedString("Attack Lost");
						message.text = string.Format(new LocalizedString("against {0}"), username);
					}
				} else {
					// If the user is defender
					if (combat.result == CombatResult.PVP_SHIELD) {
						// Defence won, target was shielded
						title.text = new LocalizedString("City Shielded");
						message.text = string.Format(new LocalizedString("against {0}"), username);
					} else if (combat.result == CombatResult.PVP_TELEPORT) {
						// Defence won, target teleported away
						title.text = new LocalizedString("Attack Evaded");
						message.text = string.Format(new LocalizedString("teleported from {0}"), username);
					} else if (combat.result == CombatResult.PVP_WITHDRAW) {
						// Defence won, target withdrew / user retreated
						if (iswon) {
							// Defence won, enemy withdrew
							title.text = new LocalizedString("Enemy Withdrew");
							message.text = string.Format(new LocalizedString("{0} retreated"), username);
						} else {
							// Attack evaded, user retreated
							title.text = new LocalizedString("Attack Evaded");
							message.text = string.Format(new LocalizedString("withdrew from {0}"), username);
						}
					} else {
						// Win or lose
						title.text = !combat.attackerSuccess ? new LocalizedString("Defense Won!") : new LocalizedString("Defense Lost");
						message.text = string.Format(new LocalizedString("against {0}"), username);
					}
				}
			} else {
				// The result is missing or the battle is not completed. The placeholder stays up
				// until OnCombatUpdate sees a completed or rally combat and calls Setup again.
				badge.gameObject.SetActive(false);
				viewEnabled = false;
				SetShowPlaceholder(true);

				// This observation rebinds the cell when the store entry changes; the fetch
				// success callback below only decides whether to retry and never updates the view.
				Singleton<CombatStore>.Instance.combatResults.ObserveKey(notice.combatInstanceId, OnCombatUpdate);

				GetReportData();
			}
		}
	}

	/// <summary>
	/// Follows the same three paths as SetupCombat, except that a scout result only has to exist in
	/// the store; it is not checked for completion.
	/// </summary>
	private void SetupScout() {
		if (notice.scoutInstanceId == Notice.NULL) {
			icon.sprite = uiAsset.activity.scoutDisabled;
			title.text = new LocalizedString("Scout Unsuccessful");
			title.color = colorAsset.textMinor;
			timestamp.text = string.Format("{0}", KrakenUtility.TimestampToTimeSince((long)notice.timestamp));
			// With no scout id, the message comes straight from the notice's JSON data under the
			// message key, cast from a JToken to a string.
			message.text = (string)notice.data["message"];
			badge.gameObject.SetActive(notice.timestamp > Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp);
			viewEnabled = false;
			SetShowPlaceholder(false);
		} else {
			Singleton<CombatStore>.Instance.scoutResults.TryGetValue(notice.scoutInstanceId, out scout);

			if (scout != null) {
				
				title.text = new LocalizedString("Scout Successful");
				var username = "";
				if (!scout.viewed) {
					icon.sprite = uiAsset.activity.scout;

					title.color = colorAsset.titleNormal;

					username = KrakenUtility.FormatUsernameWithColor(scout.targetName, scout.targetGroupId, scout.targetGroupName, colorAsset.titleNormal, colorAsset.textClan, colorAsset.textOther);
				} else {
					icon.sprite = uiAsset.activity.scoutDisabled;

					title.color = colorAsset.textMinor;

					username = KrakenUtility.FormatUserName(scout.targetName, scout.targetGroupId, scout.targetGroupName);
				}
				timestamp.text = string.Format(new LocalizedString("{0} @ {1}"),
				KrakenUtility.TimestampToTimeSince(scout.timestamp),
				KrakenUtility.FormatCoordinate(scout.x, scout.y));
				message.text = string.Format(new LocalizedString("You scouted {0}"), username);

				// Unlike a combat, an opened scout report does not force the badge off; the badge
				// follows only the timestamp comparison.
				badge.gameObject.SetActive(notice.timestamp > Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp);
				viewEnabled = true;
				SetShowPlaceholder(false);
			} else {
				badge.gameObject.SetActive(false);
				viewEnabled = false;
				SetShowPlaceholder(true);

				Singleton<CombatStore>.Instance.scoutResults.ObserveKey(notice.scoutInstanceId, OnScoutUpdate);

				GetReportData();
			}
		}
	}

	/// <summary>
	/// Follows the same three paths as SetupCombat for gathering results, requiring the result to
	/// be completed before the full row is shown.
	/// </summary>
	private void SetupGathering() {
		if (notice.gatheringInstanceId == Notice.NULL) {
			// Show unknown gathering
			title.text = new LocalizedString("Unknown Gathering");
			message.text = new LocalizedString("Stories of gathering could not be found anywhere");
			timestamp.text = KrakenUtility.TimestampToLocalTime((long)notice.timestamp);
			badge.gameObject.SetActive(notice.timestamp > Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp);
			viewEnabled = false;
			SetShowPlaceholder(false);
		} else {
			Singleton<CombatStore>.Instance.gatheringResults.TryGetValue(notice.gatheringInstanceId, out gathering);

			if (gathering != null && gathering.completed) {

				AccessibleTechTree tt = Singleton<TechTreeStore>.Instance.techTree;

				// The resource node's definition is found in the tech tree by resNodeId. Its name
				// fills the username slot of the name formatters, with group id 0 and an empty
				// group name.
				ResourceNode nodedef = tt.resourceNodes[gathering.resNodeId];

				var username = "";
				if (!gathering.viewed) {
					icon.sprite = uiAsset.activity.loot;
					title.color = colorAsset.titleNormal;
					username = KrakenUtility.FormatUsernameWithColor(nodedef.name, 0, string.Empty, colorAsset.titleNormal, colorAsset.textClan, colorAsset.textOther);
				} else {
					icon.sprite = uiAsset.activity.lootDisabled;
					title.color = colorAsset.textMinor;
					username = KrakenUtility.FormatUserName(nodedef.name, 0, string.Empty);
					badge.gameObject.SetActive(false);
				}

				// A defence failure means the march was attacked, and each listed bounce reason
				// means it never gathered; any other result code is shown as a successful
				// gathering.
				switch (gathering.result) {
				case ActivityModelResult.DEFENCE_FAILURE:
					title.text = new LocalizedString("Gathering Unsuccessful");
					message.text = string.Format(new LocalizedString("You were attacked at {0}"), username);
					break;
				case ActivityModelResult.BOUNCED_ATTACK_FAILURE:
				case ActivityModelResult.BOUNCED_NODE_DEPLETED:
				case ActivityModelResult.BOUNCED_CLAN_MEMBER:
				case ActivityModelResult.BOUNCED_SHIELDED:
				case ActivityModelResult.BOUNCED_INVALID:
					title.text = new LocalizedString("Gathering Unsuccessful");
					message.text = string.Format(new LocalizedString("You couldn't gather at {0}"), username);
					break;
				default:
					title.text = new LocalizedString("Gathering Successful");
					message.text = string.Format(new LocalizedString("You gathered {0}"), username);
					break;
				}
				timestamp.text = string.Format(new LocalizedString("{0} @ {1}"),
												KrakenUtility.TimestampToTimeSince(gathering.endTime),
												KrakenUtility.FormatCoordinate(gathering.x, gathering.y));
				badge.gameObject.SetActive(notice.timestamp > Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp);
				viewEnabled = true;
				SetShowPlaceholder(false);
			} else {
				badge.gameObject.SetActive(false);
				viewEnabled = false;
				SetShowPlaceholder(true);

				Singleton<CombatStore>.Instance.gatheringResults.ObserveKey(notice.gatheringInstanceId, OnGatheringUpdate);

				GetReportData();
			}
		}
	}

	/// <summary>
	/// Nothing is looked up in the store for this type. Read state comes only from timestamps: a
	/// notice at 100 with last viewed at 100 counts as viewed, so its icon is disabled and no badge
	/// shows.
	/// </summary>
	private void SetupScouted() {
		var viewed = notice.timestamp <= Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp;

		title.text = new LocalizedString("Scouted");
		
		var username = "";
		if (!viewed) {
			icon.sprite = uiAsset.activity.scout;

			title.color = colorAsset.titleNormal;

			// An unread notice colours the sender's tag and name; a read one shows the raw
			// username.
			username = KrakenUtility.FormatTagAndUsernameWithColor(notice.fromUsername, colorAsset.textClan, colorAsset.textOther);
		} else {
			icon.sprite = uiAsset.activity.scoutDisabled;

			title.color = colorAsset.textMinor;

			username = notice.fromUsername;
		}

		timestamp.text = KrakenUtility.TimestampToTimeSince(notice.timestamp);
		
		message.text = string.Format(new LocalizedString("You were scouted by {0}"), username);
		

		badge.gameObject.SetActive(!viewed);

		viewEnabled = true;
		SetShowPlaceholder(false);
	}

	/// <summary>
	/// Requires the combat to be in the store but not completed, which matches OnCombatUpdate also
	/// rebinding for rally combats that are still running.
	/// </summary>
	private void SetupOffensiveReinforcement() {
		Singleton<CombatStore>.Instance.combatResults.TryGetValue(notice.combatInstanceId, out combat);

		if (combat != null) {
			var viewed = notice.timestamp <= Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp;
			
			title.text = new LocalizedString("Rally Unsuccessful");

			if (!viewed) {
				icon.sprite = uiAsset.activity.attack;

				title.color = colorAsset.titleNormal;

				// The text comes from the server notice. The second argument is true once the
				// notice is read, the same read flag that picks the disabled icon.
				message.text = KrakenUtility.FormatColor(notice.message, false);
			} else {
				icon.sprite = uiAsset.activity.attackDisabled;

				title.color = colorAsset.textMinor;

				message.text = KrakenUtility.FormatColor(notice.message, true);
			}

			timestamp.text = KrakenUtility.TimestampToTimeSince(notice.timestamp);

			badge.gameObject.SetActive(!viewed);

			viewEnabled = true;
			SetShowPlaceholder(false);
		} else {
			badge.gameObject.SetActive(false);
			viewEnabled = false;
			SetShowPlaceholder(true);

			Singleton<CombatStore>.Instance.combatResults.ObserveKey(notice.combatInstanceId, OnCombatUpdate);

			GetReportData();
		}
	}

	/// <summary>
	/// Needs no store data. Read state, icon and message formatting follow only the timestamp
	/// comparison, as in SetupScouted.
	/// </summary>
	private void SetupDefensiveReinforcement() {
		var viewed = notice.timestamp <= Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp;
		
		title.text = new LocalizedString("Reinforcement Returned!");

		if (!viewed) {
			icon.sprite = uiAsset.activity.defend;

			title.color = colorAsset.titleNormal;
			message.text = KrakenUtility.FormatColor(notice.message, false);
		} else {
			icon.sprite = uiAsset.activity.defendDisabled;

			title.color = colorAsset.textMinor;
			message.text = KrakenUtility.FormatColor(notice.message, true);
		}

		timestamp.text = KrakenUtility.TimestampToTimeSince(notice.timestamp);

		badge.gameObject.SetActive(!viewed);

		viewEnabled = true;
		SetShowPlaceholder(false);
	}

	/// <summary>
	/// Shows the notice's message as it is, with no colour formatting, and only the icon and title
	/// colour change with read state.
	/// </summary>
	private void SetupResourcesReceived() {
		var viewed = notice.timestamp <= Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp;
		
		title.text = new LocalizedString("Resources Received!");

		if (!viewed) {
			icon.sprite = uiAsset.activity.loot;

			title.color = colorAsset.titleNormal;
		} else {
			icon.sprite = uiAsset.activity.lootDisabled;

			title.color = colorAsset.textMinor;
		}

		timestamp.text = KrakenUtility.TimestampToTimeSince(notice.timestamp);

		message.text = notice.message;
		badge.gameObject.SetActive(!viewed);

		viewEnabled = true;
		SetShowPlaceholder(false);
	}

	/// <summary>
	/// Built like SetupResourcesReceived, but the view stays off; OnViewButtonClicked also has no
	/// dialog for this type.
	/// </summary>
	private void SetupResourcesReturned() {
		var viewed = notice.timestamp <= Singleton<NoticeStore>.Instance.lastViewedCombatTimestamp;
		
		title.text = new LocalizedString("Resource March Returned");

		if (!viewed) {
			icon.sprite = uiAsset.activity.loot;

			title.color = colorAsset.titleNormal;
		} else {
			icon.sprite = uiAsset.activity.lootDisabled;

			title.color = colorAsset.textMinor;
		}

		timestamp.text = KrakenUtility.TimestampToTimeSince(notice.timestamp);

		message.text = notice.message;
		badge.gameObject.SetActive(!viewed);

		viewEnabled = false;
		SetShowPlaceholder(false);
	}

	/// <summary>
	/// Rebinds only for a rally combat or a completed one, so updates to a battle still in progress
	/// keep the placeholder showing. The notice check skips cells already cleaned.
	/// </summary>
	private void OnCombatUpdate(Combat oldVal, Combat newVal) {
		if (newVal != null && (newVal.IsRallyCombat || newVal.completed)) {
			if (notice != null) {
				// Rebind view
				Setup(notice);
			}
		}
	}

	/// <summary>
	/// Any non-null scout result is enough to rebind, which matches SetupScout not checking for
	/// completion.
	/// </summary>
	private void OnScoutUpdate(ScoutResult oldVal, ScoutResult newVal) {
		if (newVal != null && notice != null) {
			// Rebind view
			Setup(notice);
		}
	}

	private void OnGatheringUpdate(ResourceGathering oldVal, ResourceGathering newVal) {
		if (newVal != null && notice != null) {
			// Rebind view
			Setup(notice);
		}
	}

	/// <summary>
	/// The parameter is the trash-mode allowance. When the result is false, the arrow is drawn at
	/// half alpha and the button ignores taps.
	/// </summary>
	private void SetViewEnabled(bool enabled) {
		enabled = enabled && viewEnabled;

		arrow.color = enabled ? Color.white : new Color(1.0f, 1.0f, 1.0f, 0.5f);
		viewButton.interactable = enabled;
	}

	/// <summary>
	/// Swaps the content and the placeholder. The rotation animation is stopped while the
	/// placeholder shows and played while the content shows; the isPlaying checks leave an
	/// animation already in the right state untouched on repeated rebinds.
	/// </summary>
	private void SetShowPlaceholder(bool show) {
		if (show) {
			content.SetActive(false);
			placeholder.SetActive(true);
			if (rotation.isPlaying) {
				rotation.Stop();
			}
		} else {
			content.SetActive(true);
			placeholder.SetActive(false);
			if (!rotation.isPlaying) {
				rotation.Play();
			}
		}
	}

	/// <summary>
	/// A server delete is sent only when the notice has a deletion handle, with the instance id
	/// argument chosen by notice type. The notice is always removed from the local store right
	/// away, without waiting for the server, and failures go to the default failure callback.
	/// </summary>
	public void OnDeleteButtonClicked() {
		if (notice.deletionHandle != Notice.NULL) {
			switch (notice.type) {
			case NoticeType.COMBAT:
				CombatManager.RemoveResultNotice(notice.deletionHandle, combatInstanceId: notice.combatInstanceId,
					failure: KrakenUtility.GetDefaultFailureCallback());
				break;
			case NoticeType.SCOUT:
				CombatManager.RemoveResultNotice(notice.deletionHandle, scoutInstanceId: notice.scoutInstanceId,
					failure: KrakenUtility.GetDefaultFailureCallback());
				break;
			case NoticeType.GATHERING:
				CombatManager.RemoveResultNotice(notice.deletionHandle, gatheringInstanceId: notice.gatheringInstanceId,
					failure: KrakenUtility.GetDefaultFailureCallback());

				// Remove the gathering result from the store. The result will be fetched again when needed
				if (Singleton<CombatStore>.Instance.gatheringResults.ContainsKey(notice.gatheringInstanceId)) {
					Singleton<CombatStore>.Instance.gatheringResults.Remove(notice.gatheringInstanceId);
				}
				break;
			default:
				CombatManager.RemoveResultNotice(notice.deletionHandle, failure: KrakenUtility.GetDefaultFailureCallback());
				break;
			}
		}
		Singleton<NoticeStore>.Instance.notices.Remove(notice.id);
	}

	/// <summary>
	/// Checks run in order of which result is loaded, then by notice type. An offensive
	/// reinforcement with a loaded combat skips the battle report and, with no scout or gathering,
	/// opens the reinforcement dialog with that combat. A returned-resources notice matches no
	/// branch.
	/// </summary>
	public void OnViewButtonClicked() {
		if (combat != null && notice.type != NoticeType.OFFENSIVE_REINFORCEMENT) {
			KrakenScreenController.Instance.ShowDialog<BattleReportDialogController>(combat, notice);
		} else if (scout != null) {
			KrakenScreenController.Instance.ShowDialog<ScoutReportDialogController>(
				scout, notice
			);
		} else if (gathering != null) {
			KrakenScreenController.Instance.ShowDialog<GatheringReportDialogController>(
				gathering, notice
			);
		} else if (notice.type == NoticeType.SCOUTED) {
			KrakenScreenController.Instance.ShowDialog<ScoutedReportDialogController>(notice);
		} else if (notice.type == NoticeType.OFFENSIVE_REINFORCEMENT) {
			KrakenScreenController.Instance.ShowDialog<ReinforcementReportDialogController>
				(notice, combat);
		} else if (notice.type == NoticeType.DEFENSIVE_REINFORCEMENT) {
			KrakenScreenController.Instance.ShowDialog<ReinforcementReportDialogController>
				(notice);
		} else if (notice.type == NoticeType.RESOURCES_RECEIVED) {
			KrakenScreenController.Instance.ShowDialog<ResourceReportDialogController>(notice);
		}
	}

	// Returns the int instance id of the first online report that is either unavailable or has not been updated
	private int? GetUnavailableReportInstanceId() {
		// Only the first id that is set is checked, in the order combat, scout, gathering. A
		// combat or gathering result counts as unavailable until it is completed; a scout result
		// only needs to exist. With no notice, the result is null.
		int? instanceid = null;
		if (notice != null) {
			if (notice.combatInstanceId != Notice.NULL) {
				Combat c;
				if (!Singleton<CombatStore>.Instance.combatResults.TryGetValue(notice.combatInstanceId, out c) || c == null || !c.completed) {
					instanceid = notice.combatInstanceId;
				}
			} else if (notice.scoutInstanceId != Notice.NULL) {
				ScoutResult s;
				if (!Singleton<CombatStore>.Instance.scoutResults.TryGetValue(notice.scoutInstanceId, out s) || s == null) {
					instanceid = notice.scoutInstanceId;
				}
			} else if (notice.gatheringInstanceId != Notice.NULL) {
				ResourceGathering g;
				if (!Singleton<CombatStore>.Instance.gatheringResults.TryGetValue(notice.gatheringInstanceId, out g) || g == null || !g.completed) {
					instanceid = notice.gatheringInstanceId;
				}
			}
		}
		return instanceid;
	}

	/// <summary>
	/// Called directly by the setup methods and later by name through Invoke. It checks the ids in
	/// the same order as GetUnavailableReportInstanceId, so the request kind matches the returned
	/// id, and it does nothing once every needed result is present.
	/// </summary>
	private void GetReportData() {
		int? instanceid = GetUnavailableReportInstanceId();
		if (instanceid != null) {
			if (notice.combatInstanceId != Notice.NULL) {
				CombatManager.GetCombat((int)instanceid, OnGetReportDataSuccess, KrakenUtility.GetDefaultFailureCallback(null, OnGetReportDataFailure));
			} else if (notice.scoutInstanceId != Notice.NULL) {
				CombatManager.GetScout((int)instanceid, OnGetReportDataSuccess, KrakenUtility.GetDefaultFailureCallback(null, OnGetReportDataFailure));
			} else if (notice.gatheringInstanceId != Notice.NULL) {
				CombatManager.GetGathering((int)instanceid, OnGetReportDataSuccess, KrakenUtility.GetDefaultFailureCallback(null, OnGetReportDataFailure));
			}
		}
	}

	/// <summary>
	/// The response body is not read here, because the view is updated through the store observers.
	/// This method only schedules another attempt while a result is still missing or not completed,
	/// which also polls a battle that is still running.
	/// </summary>
	private void OnGetReportDataSuccess(JObject data) {
		// Cancel the failure attempt of another report
		CancelInvoke(GetReportDataInvokeString);

		// Check if there are still other unavailable reports
		if (GetUnavailableReportInstanceId() != null) {
			// Current is read before MoveNext, so the first retry uses the initial delay and each
			// later one uses the next delay from the sequence.
			Invoke(GetReportDataInvokeString, backoff.Current);
			backoff.MoveNext();
		}
	}

	/// <summary>
	/// A failed request is logged and then goes through the same retry scheduling as a success, so
	/// failures are also retried with backoff.
	/// </summary>
	private void OnGetReportDataFailure(JObject data, string message)
	{
		Logging.LogError("Error getting report data {0}", message);
		OnGetReportDataSuccess(data);
	}
}
