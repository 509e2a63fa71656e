/*
 * Chooses which action buttons appear for the selected user city or tile and handles their clicks.
 * Setup hides every button, the scout container and the shield timer, then turns on a set by
 * ownership: own city gets shield and enter, a clan city gifting and defend, any other city scout,
 * rally and attack, and a tile gets teleport. Whether each button can be used comes from
 * WorldService checks and the city's shield flag. Click handlers pass through unfolding, slot,
 * hero and energy checks before opening a dialog or modal, and defend, rally and attack run their
 * final step through ConfirmIfShielded.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class RealmContextControlSiteButtonItemController : RealmContextControlItemController {
	public GradientButton teleportButton;
	public GradientButton shieldButton;
	public GradientButton enterButton;
	public GradientButton giftingButton;
	public GradientButton defendButton;
	public GradientButton scoutButton;
	public GradientButton rallyButton;
	public GradientButton attackButton;
	public TMPTimerDriver shieldTextDriver;
	public GameObject scoutButtonContainer;
	public GameObject scoutCostContainer;
	public Image scoutCostIcon;
	public TMP_Text scoutCostLabel;

	public override void Setup(RealmContextControlController parent) {
		InternalSetup(parent);

		// Everything is turned off first because each branch below only turns some buttons on.
		GradientButton[] gradientButtons = {
			teleportButton, shieldButton, enterButton, giftingButton,
			defendButton, scoutButton, rallyButton, attackButton
		};
		foreach (GradientButton gradientButton in gradientButtons) {
			gradientButton.gameObject.SetActive(false);
		}
		scoutButtonContainer.SetActive(false);
		shieldTextDriver.Setup(null, null);

		// A site that is not a user city falls to the tile check, so a tile shows only teleport;
		// with neither the row is hidden.
		if ((parent.site != null) && (parent.site.siteType == SiteType.USER_CITY)) {
			this.gameObject.SetActive(true);
			bool isShielded = parent.site.isShielded;

			if (parent.site.OwnedByMe) {
				shieldButton.gameObject.SetActive(true);
				enterButton.gameObject.SetActive(true);

				// The shield countdown is looked up by the player's own user id.
				AbstractTimerTracker shieldTimer = TimerTrackingController.Instance.GetTracker(TimerType.SHIELD_EXPIRY, UserStore.Instance.gameUser.userId);
				shieldTextDriver.Setup(shieldTimer);
			} else if (parent.site.OwnedByMyClan) {
				giftingButton.gameObject.SetActive(true);
                giftingButton.Actionable = WorldService.CanMarch(parent.site.x, parent.site.y, MarchType.USER_RESOURCE);

				defendButton.gameObject.SetActive(true);
				defendButton.Actionable = WorldService.CanMarch(parent.site.x, parent.site.y, MarchType.USER_DEFENSIVE);
			} else {
				scoutButtonContainer.SetActive(true);

				scoutButton.gameObject.SetActive(true);
				// Scout, rally and attack stay visible but cannot be used on a shielded city;
				// rally and attack use the same march-type check.
				scoutButton.Actionable = WorldService.CanMarch(parent.site.x, parent.site.y, MarchType.USER_SCOUTING) && !isShielded;
				int scoutCost = ConfigStore.Instance.GetScoutCost(parent.site);
				SetupScoutCost(ExtendedResourceType.GOLD, scoutCost);

				rallyButton.gameObject.SetActive(true);
				rallyButton.Actionable = WorldService.CanMarch(parent.site.x, parent.site.y, MarchType.USER_OFFENSIVE_STATIC) && !isShielded;

				attackButton.gameObject.SetActive(true);
				attackButton.Actionable = WorldService.CanMarch(parent.site.x, parent.site.y, MarchType.USER_OFFENSIVE_STATIC) && !isShielded;
			}
		} else if (parent.tile != null) {
			this.gameObject.SetActive(true);

			teleportButton.gameObject.SetActive(true);
			teleportButton.Actionable = WorldService.CanTeleport(parent.tile.coordinate);
		} else {
			this.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// A cost of zero or less hides the cost display; a positive cost such as 500 shows the gold
	/// icon and the formatted amount.
	/// </summary>
	private void SetupScoutCost(ExtendedResourceType resType, int cost) {
		if (cost <= 0) {
			scoutCostContainer.SetActive(false);
		} else {
			scoutCostContainer.SetActive(true);
			scoutCostIcon.sprite = KrakenUtility.GetIconFromExtendedResourceType(this.parent, resType, SizeVarientSprite.Size.LARGE);
			scoutCostLabel.text = KrakenUtility.FormatDecimal(cost, true, true);
		}
	}

	public void OnTeleportButtonClicked() {
		if (parent.tile == null) {
			return;
		}
		RealmCoordinate clickedCoordinate = parent.tile.coordinate.Copy();
		InventoryService.TeleportLink(clickedCoordinate);
	}

	public void OnShieldButtonClicked() {
		Action doShield = delegate () {
			InventoryService.ShieldLink();
		};
		// Warn that shielding will send back defense troops
		if (WorldService.IsUserReinforced()) {
			KrakenScreenController.Instance.ShowConfirmationModal(
				new LocalizedString("Shield?"), 
				new LocalizedString("Shield will return all defensive troops in your city that are sent by other players. Continue?"), 
				null, 
				doShield, null, null, null);
		} else {
			doShield();
		}
	}

	public void OnEnterButtonClicked() {
		KrakenScreenController.Instance.HideRealmMenu();
		NavigationController.Instance.NavigateToCity();
	}

	public void OnGiftingButtonClicked() {
		if (parent.site == null) {
			return;
		}

		// Gifting needs a free march slot and a RESOURCE_SENDING_CAP above zero; a cap of 0 stops
		// with an alert before the send dialog opens.
		if (!KrakenUtility.PreMarchCheck()) {
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Ooops"),
				new LocalizedString("You don't have any march slots available!"));
			return;
		}

		// if a user has not researched send resource we will stop him
		float maxResource = AttributeStore.Instance.Query(AttributeType.RESOURCE_SENDING_CAP);
		if (maxResource <= 0) {
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Ooops"),
				new LocalizedString("You haven't researched resource marches yet!"));
			return;
		}

		KrakenScreenController.Instance.ShowDialog<SendResourcesDialogController>(parent.site);
	}
	public void OnDefendButtonClicked() {
		if (parent.site == null || !parent.site.ownerUserId.HasValue) {
			return;
		}
		if (UnfoldingService.ShowMissingMarchUnfoldingModal(MarchType.USER_DEFENSIVE, parent.site.siteType)) {
			return;
		}

		// Only the key is captured; when the confirmation runs, the site is fetched again from
		// RealmStore and the slot check repeated, and a site no longer in the store only logs an
		// error.
		RealmKey siteKey = parent.site.key;
		Action confirmDefense = delegate() {
			Site defendingSite;
			if (Singleton<RealmStore>.Instance.sites.TryGetValue(siteKey, out defendingSite)) {
				if (KrakenUtility.PreMarchCheck()) {
					KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, defendingSite, MarchType.USER_DEFENSIVE);
				}
			} else {
				Debug.LogError("RealmContextControlSiteButtonItemController - OnDefendButtonClicked - defendingSite: " + siteKey + " does not exist.");
			}
		};
		KrakenUtility.ConfirmIfShielded(new LocalizedString("Defend"), confirmDefense);
	}

	public void OnScoutButtonClicked() {
		if (UnfoldingService.ShowMissingMarchUnfoldingModal(MarchType.USER_SCOUTING, parent.site.siteType)) {
			return;
		}

		// Scouting has no shield confirmation or dialog; once the unfolding check passes, the
		// march call is sent directly.
		WorldService.SendUserScoutingMarchCall(parent.gameObject, parent.site, false);
	}

	public void OnRallyButtonClicked() {
		if (parent.site == null) {
			return;
		}
		if (UnfoldingService.ShowMissingMarchUnfoldingModal(MarchType.USER_OFFENSIVE_STATIC, parent.site.siteType)) {
			return;
		}

		// Rally requires a hero and a march slot, plus energy for the site's level on WORLD_PVE
		// sites; the rally-time modal then passes the chosen duration to the setup dialog.
		Action confirmRally = delegate () {
			if (KrakenUtility.CheckMarchHero() && KrakenUtility.PreMarchCheck()) {
				if ((parent.site.siteType != SiteType.WORLD_PVE) || KrakenUtility.CheckPveEnergy(parent.site.level.Value)) {
					Action<int> OnRallyTimeSelected = delegate (int rallyDuration) {
						KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, parent.site, MarchType.USER_OFFENSIVE_STATIC, rallyDuration);
					};
					KrakenScreenController.Instance.ShowModal<RallyTimeModalController>(parent.site, OnRallyTimeSelected);
				}
			}
		};

		KrakenUtility.ConfirmIfShielded(new LocalizedString("Rally"), confirmRally);
	}

	public void OnAttackButtonClicked() {
		if (parent.site == null) {
			return;
		}
		
		if (UnfoldingService.ShowMissingMarchUnfoldingModal(MarchType.USER_OFFENSIVE_STATIC, parent.site.siteType)) {
			return;
		}

		// Same checks as rally, but the setup dialog opens directly with no rally duration.
		Action confirmAttack = delegate () {
			if (KrakenUtility.CheckMarchHero() && KrakenUtility.PreMarchCheck()) {
				if ((parent.site.siteType != SiteType.WORLD_PVE) || KrakenUtility.CheckPveEnergy(parent.site.level.Value)) {
					KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, parent.site, MarchType.USER_OFFENSIVE_STATIC);
				}
			}
		};

		KrakenUtility.ConfirmIfShielded(new LocalizedString("Attack"), confirmAttack);
	}
}
