/*
 * Fills the header row of the realm context panel from the parent's site, march or tile, checked
 * in that order, so a site wins over a march and a march over a tile. Setup switches the mail,
 * avatar, biome, tag and might widgets and gives the pin and share buttons their target. It writes
 * a subtitle into goldDescription: a city's size, a site's coordinate, a troop count or march
 * action, or a tile's coordinate. GetAdjustedHeightDiff reports how much of the full layout height
 * the header is not using, with MinHeight captured at Awake through InitHeight.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class RealmContextControlHeaderController : RealmContextControlItemController {
	public GradientButton mailButton;
	public RealmPinSiteButtonController pinController;
	public RealmShareSiteButtonController shareController;

	public Image avatarIcon;
	public Image biomeIcon;
	public TMP_Text tagLabel;
	public TMP_Text whiteArialNameLabel;
	public Image mightIcon;
	public TMP_Text goldDescription;

	public float MinHeight { get; private set; }
	
	/// <summary>
	/// Also records the layout element's minHeight, the collapsed height used for tiles that cannot
	/// be teleported to.
	/// </summary>
	protected override void InitHeight(LayoutElement layoutElement) {
		base.InitHeight(layoutElement);
		MinHeight = layoutElement.minHeight;
	}
	
	/// <summary>
	/// An active header on a non-teleportable tile gives FullHeight - MinHeight, e.g. 120 full and
	/// 80 min gives 40; any other active header gives 0, and an inactive one gives its whole
	/// FullHeight.
	/// </summary>
	public override float GetAdjustedHeightDiff() {
		if (gameObject.activeSelf) {
			// The current tile cannot be teleported to
			if (parent.tile != null && !WorldService.CanTeleport(parent.tile.coordinate)) {
				return FullHeight - MinHeight;
			}
			return 0f;
		}
		return FullHeight;
	}

	/// <summary>
	/// Unlike the base Setup, this always shows the row; mail, pin, share and the subtitle are
	/// reset first so a previous target's state is not left behind.
	/// </summary>
	public override void Setup(RealmContextControlController parent) {
		InternalSetup(parent);
		this.gameObject.SetActive(true);
		mailButton.gameObject.SetActive(false);
		pinController.Clean();
		shareController.Clean();
		goldDescription.gameObject.SetActive(true);

		if (parent.site != null) {
			pinController.Setup(parent.site);

			// User cities show the owner's avatar and offer mail only when someone else owns them;
			// other sites get the share button and no icon.
			if (parent.site.siteType == SiteType.USER_CITY) {
				mailButton.gameObject.SetActive(!parent.site.OwnedByMe);
				SetupAvatarIcon(parent.site);
				biomeIcon.gameObject.SetActive(false);
			} else {
				shareController.Setup(parent.site);
				avatarIcon.gameObject.SetActive(false);
				biomeIcon.gameObject.SetActive(false);
			}

			SetupOwnerName(parent.site.name, parent.site);

			if (parent.site.siteType == SiteType.USER_CITY) {
				mightIcon.gameObject.SetActive(true);
				goldDescription.text = KrakenUtility.FormatDecimal(parent.site.size.Value, KrakenUtility.NameOfNumber.NONE, false);
			} else {
				mightIcon.gameObject.SetActive(false);
				goldDescription.text = parent.site.CoordinateString;
			}
		} else if (parent.march != null) {
			mailButton.gameObject.SetActive(!parent.march.OwnedByMe);
			SetupAvatarIcon(parent.march);
			biomeIcon.gameObject.SetActive(false);
			SetupOwnerName(parent.march.ownerUsername, parent.march);
			mightIcon.gameObject.SetActive(false);
			switch (parent.march.marchType) {
				case MarchType.USER_OFFENSIVE_STATIC:
				case MarchType.USER_DEFENSIVE:
				case MarchType.USER_GATHERING:
				case MarchType.USER_RALLY_JOIN: {
					// Singular or plural template by size: size 1 uses "{0} Troop", size 5 uses
					// "{0} Troops"; other march types show the march's action text instead.
					string template = (string)(parent.march.size.Value > 1 ? new LocalizedString("{0} Troops") : new LocalizedString("{0} Troop"));
					goldDescription.text = string.Format(template, KrakenUtility.FormatDecimal(parent.march.size.Value, KrakenUtility.NameOfNumber.NONE, false));
				}
				break;
				default:
					goldDescription.text = parent.march.action;
					break;
			}
		} else if (parent.tile != null) {
			pinController.Setup(parent.contextCoordinate, parent.contextName);

			// Only teleportable tiles get the share button and a biome icon; this matches
			// GetAdjustedHeightDiff, which collapses the header for the other tiles.
			if (WorldService.CanTeleport(parent.tile.coordinate)) {
				shareController.Setup(parent.contextCoordinate, parent.contextName);
				avatarIcon.gameObject.SetActive(false);
				biomeIcon.gameObject.SetActive(true);

				string biomeIconAssetName = AssetStore.GetAssetName(AssetChannel.Biome, "Icon", WorldService.GetBiomeName(parent.tile.coordinate));
				// The sprite is loaded asynchronously and assigned whenever the callback runs.
				AssetStore.Instance.GetAssetAsync<Sprite>(parent, biomeIconAssetName, (sprite) => {
					biomeIcon.sprite = sprite;
				});
			} else {
				avatarIcon.gameObject.SetActive(false);
				biomeIcon.gameObject.SetActive(false);
			}

			SetupOwnerName(parent.tile.displayName, null);
			mightIcon.gameObject.SetActive(false);
			goldDescription.text = parent.tile.coordinate.ToString();
		}
	}

	/// <summary>
	/// The player's own objects load their avatar item, using id 0 when the avatar type is not ITEM
	/// and passing "Default_Avatar"; other owners' objects clear overrideSprite so the image's base
	/// sprite shows.
	/// </summary>
	private void SetupAvatarIcon(RealmObject target) {
		avatarIcon.gameObject.SetActive(true);

		if (target.OwnedByMe) {
			GameUser user = UserStore.Instance.gameUser;
			int avatarId = (user.avatarType == (int)GameUser.AvatarType.ITEM) ? user.avatarId : 0;
			AssetStore.Instance.GetItemAssetAsync(this, avatarId, (sprite) => {
				avatarIcon.overrideSprite = sprite;
			}, "Default_Avatar");
		}
		else {
			avatarIcon.overrideSprite = null;
		}
	}

	/// <summary>
	/// The group tag is shown in brackets, e.g. "[Wolves]", coloured for clan or enemy; it is
	/// hidden for tiles (obj null) and for owners without a group name.
	/// </summary>
	private void SetupOwnerName(string name, RealmObject obj) {
		if (obj == null || String.IsNullOrEmpty(obj.ownerGroupName)) {
			tagLabel.gameObject.SetActive(false);
		} else {
			tagLabel.gameObject.SetActive(true);
			tagLabel.text = "[" + obj.ownerGroupName + "]";
			ColorAssetContainer colorAsset = AssetContainerController.Instance.colorAsset;
			tagLabel.color = (obj.OwnedByMyClan) ? colorAsset.troopClan : colorAsset.troopEnemy;
		}
		whiteArialNameLabel.text = name;
		whiteArialNameLabel.gameObject.SetActive(true);
	}

	public void OnAvatarClicked() {
		RealmObject target = parent.contextObject;
		// Only objects with an owner user id open a profile.
		if ((target != null) && target.ownerUserId.HasValue) {
			ProfileService.ProfileLink(target.ownerUserId.Value);
		}
	}
	
	public void OnMailButtonClicked() {
		RealmObject target = parent.contextObject;
		// Mail opens only for another player's object with a username; otherwise an alert says
		// whether the object is the player's own or has no owner.
		if ((target != null) && !String.IsNullOrEmpty(target.ownerUsername) && !target.OwnedByMe) {
			KrakenScreenController.Instance.ShowModal<InboxComposeModalController>(target.ownerUsername);
		} else {
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Invalid Recipient"),
				(target.OwnedByMe) ? new LocalizedString("Cannot mail yourself.") : new LocalizedString("There's no owner of this object.")
			);
		}
	}
}
