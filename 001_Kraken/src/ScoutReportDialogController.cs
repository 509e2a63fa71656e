/*
 * Fills a scout-report dialog from a ScoutResult and an optional Notice, building pooled troop and
 * dragon rows and sizing their containers to fit. Setup stores both arguments and calls SetUpSite.
 * It then empties old rows through Clean and fills the date, banner, resources, footer, troops,
 * dragons and ally stats in that order. OnPush reports an unviewed report through
 * CombatManager.ViewScoutResult and scrolls to the top, and OnPop hands every row back to its
 * pool. troopItems and dragonItems hold the rows currently taken from the pools, so that Clean can
 * return them.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using JALMELIO.Utility;
using UnityEngine.UI;
using System;

public class ScoutReportDialogController : CombatReportDialogController {
	[Header("Prefabs")]
	public ObjectPool troopItemPool;
	public ObjectPool dragonItemPool;

	[Header("General")]
	public TMP_Text dateText;
	public GradientButton shareButton;
	public GradientButton attackButton;
	public StatLayoutController marchLayout;
	public ScrollRect scrollRect;

	[Header("Banner")]
	public TMP_Text tagText;
	public TMP_Text usernameText;
	public TMP_Text powerText;
	public TMP_Text locationText;

	[Header("General Stats")]
	public TMP_Text resourcesTitle;
	public CostLayoutController resourcesLayout;
	public CombatAllyLayoutController allyStatLayout;

	[Header("Troops")]
	public TMP_Text troopTitleText;
	public LayoutElement troopContainer;
	public LayoutGroup troopListLayout;
	public StatLayoutController troopHeader;

	[Header("Dragons")]
	public TMP_Text dragonTitleText;
	public LayoutElement dragonContainer;
	public LayoutGroup dragonListLayout;

	/// <summary>
	/// Heights feed the container minHeight sums in SetupTroops and SetupDragons: one row per item,
	/// plus one header when any garrisoned rows exist.
	/// </summary>
	private const float TROOP_HEADER_HEIGHT = 50f;
	private const float TROOP_ROW_HEIGHT = 132f;
	private const float DRAGON_ROW_HEIGHT = 102f;

	/// <summary>
	/// Rows taken from troopItemPool and owned until Clean; field rows come first, then garrisoned
	/// rows are appended after the header.
	/// </summary>
	private List<ScoutReportDialogTroopItemController> troopItems = new List<ScoutReportDialogTroopItemController> ();
	private List<ScoutReportDialogDragonItemController> dragonItems = new List<ScoutReportDialogDragonItemController> ();

	private ColorAssetContainer colorAsset {
		get{ return SingletonBehaviour<AssetContainerController>.Instance.colorAsset; }
	}

	private UIAssetContainer uiAsset {
		get{ return SingletonBehaviour<AssetContainerController>.Instance.uiAsset; }
	}

	public override void Setup (params object[] args) {
		// Exactly two arguments are required; on any other count the error is logged and the
		// dialog is left as it was.
		if (args.Length != 2) {
			Logging.LogError ("{0}: 2 parameters expected [(ScoutResult) scoutResult, (Notice) notice], got {1}", new object[] { Logging.GetLogPrefix (this), args.Length });
			return;
		}
		// Both casts use as, so a wrong type gives null; a null notice hides the share button in
		// SetupFooter.
		notice = args [1] as Notice;
		scout = args [0] as ScoutResult;
		// Runs before OnSiteUpdate and SetupAllyStats, which read the inherited site and spot
		// members.
		SetUpSite ();

		// Clears rows from any earlier Setup first, since the Setup* methods only append rows and
		// never replace them.
		Clean ();
		dateText.text = KrakenUtility.TimestampToLocalTime (scout.timestamp);
		OnSiteUpdate ();
		SetupBanner ();
		SetupResources ();
		SetupFooter ();
		SetupTroops ();
		SetupDragons ();
		SetupAllyStats ();
	}

	public override void OnPush () {
		base.OnPush ();
		// Only the first push of an unviewed report makes the call; setting viewed locally keeps
		// later pushes from repeating it.
		if (!scout.viewed) {
			CombatManager.ViewScoutResult (scout.scoutInstanceId, null, KrakenUtility.GetDefaultFailureCallback (null, null, null, true), true);
			scout.viewed = true;
		}

		// A normalized vertical position of 1 is the top of a ScrollRect.
		scrollRect.verticalNormalizedPosition = 1f;
	}

	public override void OnPop () {
		Clean ();
		base.OnPop ();
	}

	/// <summary>
	/// Returns each row through its poolableComponent and empties both lists, so a second call
	/// finds nothing left to release.
	/// </summary>
	private void Clean () {
		// Clean troop items
		foreach (ScoutReportDialogTroopItemController troopController in troopItems) {
			troopController.poolableComponent.Destroy ();
		}
		troopItems.Clear ();
		// Clean dragon items
		foreach (ScoutReportDialogDragonItemController dragonController in dragonItems) {
			dragonController.poolableComponent.Destroy ();
		}
		dragonItems.Clear ();
		// Clean ally stat
		allyStatLayout.Clean ();
	}

	/* UI Setups */
	protected override void OnSiteUpdate () {
		// Three cases. For a non-resource-node target, the tag is "[groupName]" when a group id
		// exists, and the name is the target's own. For a resource node with loaded site data, the
		// tag holds the formatted occupant name and the name line holds the node's name. Otherwise
		// both are blank.
		if (scout.targetType != SiteType.RESOURCE_NODE) {
			tagText.text = (scout.targetGroupId == null) ? String.Empty : string.Format ("[{0}]", scout.targetGroupName);
			usernameText.text = scout.targetName;
		} else if (site != null && site.resourceNode != null) {
			tagText.text = KrakenUtility.FormatUserName (scout.targetName, scout.targetGroupId, scout.targetGroupName);
			usernameText.text = site.resourceNode.name;
		} else {
			tagText.text = string.Empty;
			usernameText.text = string.Empty;
		}
	}

	public override void OnShareButtonClicked () {
		ChatService.ShareScoutReport (scout.scoutInstanceId, null, KrakenUtility.GetDefaultFailureCallback (null, null, null, false));
	}

	private void SetupBanner () {
		// The tag uses the defensive colour when the target's group id equals the player's own
		// group id, and the offensive colour otherwise.
		tagText.color = (Singleton<GroupStore>.Instance.groupId == scout.targetGroupId) ? colorAsset.outlinedTextDefensive : colorAsset.outlinedTextOffensive;
		powerText.text = KrakenUtility.FormatDecimal (scout.power, KrakenUtility.NameOfNumber.NONE, false);
		locationText.text = KrakenUtility.FormatCoordinate (scout.x, scout.y);
	}

	private void SetupResources () {
		// The fourth amount is always passed as 0, so only the three scouted resources are shown.
		resourcesLayout.Setup ((float) scout.res1, (float) scout.res2, (float) scout.res3, 0f);
		if (scout.targetType != SiteType.RESOURCE_NODE) {
			resourcesTitle.text = (string) new LocalizedString ("Lootable Resources");
		} else {
			resourcesTitle.text = (string) new LocalizedString ("Available Resources");
		}
	}

	private void SetupFooter () {
		// Sharing is offered only when the dialog was opened with a notice.
		shareButton.gameObject.SetActive (notice != null);
		marchLayout.statText = KrakenUtility.GetMarchTimeToSite (scout.x, scout.y);
	}
	/// <summary>
	/// Each ScoutTroop can give two rows: a field row for amount minus garrisonedAmount, and a
	/// garrisoned row for garrisonedAmount. For example, amount 100 with 30 garrisoned gives a row
	/// of 70 and a row of 30, and totalTroops grows by 100. Garrisoned rows are collected apart and
	/// parented only after the header is placed.
	/// </summary>
	private void SetupTroops () {
		Transform listLayout = troopListLayout.transform;
		RectTransform listRectTransform = troopListLayout.GetComponent<RectTransform> ();
		long totalTroops = 0;
		List<ScoutReportDialogTroopItemController> garrisonedTroops = new List<ScoutReportDialogTroopItemController> ();

		foreach (ScoutTroop scoutTroop in scout.sortedTroops) {
			if (scoutTroop.amount - scoutTroop.garrisonedAmount > 0) {
				ScoutReportDialogTroopItemController controller = troopItemPool.GetObject ().GetComponent<ScoutReportDialogTroopItemController> ();
				controller.Setup (scoutTroop, scoutTroop.amount - scoutTroop.garrisonedAmount);
				controller.transform.SetParent (listLayout);
				troopItems.Add (controller);
			}
			if (scoutTroop.garrisonedAmount > 0) {
				ScoutReportDialogTroopItemController controller = troopItemPool.GetObject ().GetComponent<ScoutReportDialogTroopItemController> ();
				controller.Setup (scoutTroop, scoutTroop.garrisonedAmount);
				garrisonedTroops.Add (controller);
			}
			totalTroops += scoutTroop.amount;
		}

		if (garrisonedTroops.Count > 0) {
			// The header's sibling index is set to the number of field rows, so the garrisoned
			// rows appended next follow it.
			troopHeader.transform.SetSiblingIndex (troopItems.Count);
			troopHeader.gameObject.SetActive (true);
		} else {
			troopHeader.gameObject.SetActive (false);
		}

		foreach (ScoutReportDialogTroopItemController controller in garrisonedTroops) {
			controller.transform.SetParent (listLayout);
			troopItems.Add (controller);
		}

		// At least one row height is reserved even with no troops. For example, 3 rows with a
		// garrisoned section give 132*3 + 50 = 446.
		float newHeight = TROOP_ROW_HEIGHT * Mathf.Max (1, troopItems.Count);
		if (garrisonedTroops.Count > 0) {
			newHeight += TROOP_HEADER_HEIGHT;
		}
		// In Unity, offsetMax.y is the top-edge offset (negative when inset) and offsetMin.y is
		// the bottom-edge offset. With -10 and 10, 446 becomes 466.
		troopContainer.minHeight = newHeight - listRectTransform.offsetMax.y + listRectTransform.offsetMin.y; //the height of list plus top and bottom margin
		// The count is the full amount over all troops, garrisoned included, not the number of
		// rows.
		troopTitleText.text = string.Format ((string) new LocalizedString ("Enemy Troops ({0})"), KrakenUtility.FormatDecimal (totalTroops, false, false));
	}

	private void SetupDragons () {
		// City targets title the section "Guardian Dragons"; every other target type uses
		// "Dragons".
		string guardianWord = (string) (scout.targetType == SiteType.USER_CITY ? new LocalizedString ("Guardian Dragons") : new LocalizedString ("Dragons"));
		dragonTitleText.text = string.Format ((string) new LocalizedString ("{0} ({1})"), guardianWord, KrakenUtility.FormatDecimal ((long) scout.sortedHeroes.Count, false, false));
		Transform listLayout = dragonListLayout.transform;
		RectTransform listRectTransform = dragonListLayout.GetComponent<RectTransform> ();
		foreach (ScoutHero scoutHero in scout.sortedHeroes) {
			ScoutReportDialogDragonItemController controller = dragonItemPool.GetObject ().GetComponent<ScoutReportDialogDragonItemController> ();
			controller.Setup (scoutHero, scout.targetType);
			controller.transform.SetParent (listLayout);
			dragonItems.Add (controller);
		}
		// Same sizing as troops: 102 per dragon, with at least one row even when the list is
		// empty.
		dragonContainer.minHeight = DRAGON_ROW_HEIGHT * Mathf.Max (1, scout.sortedHeroes.Count) - listRectTransform.offsetMax.y + listRectTransform.offsetMin.y; //the height of list plus top and bottom margin
	}

	private void SetupAllyStats () {
		allyStatLayout.Setup (scout, spot.BiomeName, false);
	}
}
