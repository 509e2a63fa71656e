/*
 * Fills a table cell that describes a rally target. The offensive entry point shows a red cell
 * with the name of the player whose city is attacked, taken from the rally's initiator march. The
 * defensive entry point shows a blue cell with the site owner's name and how many troops are
 * reinforcing the site against its cap. Clicking the cell opens the profile for the stored id when
 * that id is non-zero.
 */
using System.Collections.Generic;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class TroopActivityDialogMarchTargetItemController : TableViewCell {
	public Image blueBackground;
	public Image redBackground;

	public TMPro.TextMeshProUGUI targetName;

	public GameObject defenseSizeContainer;
	public TMPro.TextMeshProUGUI defenseSize;

	private int userId;

	private TroopActivityRallyInfoDialogController parent;

	private void Setup(RealmObject realmObject, TroopActivityRallyInfoDialogController parent, ActivityType activityType, int siteType, int siteId) {
		this.parent = parent;

		ColorAssetContainer color = AssetContainerController.Instance.colorAsset;
		// The cell is reset to a loading state first, so a null object, or a combat activity that
		// isn't against a user city, leaves this text showing.
		targetName.text = new LocalizedString("Loading...");
		defenseSizeContainer.gameObject.SetActive(false);

		if (realmObject == null) return;

		userId = siteId;
		if (activityType == ActivityType.COMBAT && siteType == (int)SiteType.USER_CITY) {
			blueBackground.gameObject.SetActive(false);
			redBackground.gameObject.SetActive(true);
			Activity activity = realmObject as Activity;
			March march = null;
			if (RealmStore.Instance.marches.TryGetValue(activity.initiatorMarchKey, out march)) {
				// The name is only shown if the initiator march still targets this activity;
				// otherwise the text stays at loading.
				if (march.targetActivityId.HasValue && march.targetActivityId.Value == activity.objectId) {
					string tag = string.Empty;
					string username = string.Empty;
					KrakenUtility.SplitTagAndUsername(march.displayTargetName, out tag, out username);
					targetName.text = KrakenUtility.FormatUsernameWithColor(username, march.targetGroupId, tag, Color.white,
						color.textClan, color.textOther);
				}
			} else {
				Debug.LogError("initiator march with key: " + activity.initiatorMarchKey + " for activity: " + realmObject.key + " does not exist. Should not happen");
			}
			defenseSizeContainer.gameObject.SetActive(false);
		} else if (activityType == ActivityType.DEFENSIVE_REINFORCE) {
			blueBackground.gameObject.SetActive(true);
			redBackground.gameObject.SetActive(false);

			targetName.text = KrakenUtility.FormatUsernameWithColor(realmObject.ownerUsername, realmObject.ownerGroupId, realmObject.ownerGroupName, Color.white,
				color.textClan, color.textOther);

			ulong alreadyReinforced = 0;

			RealmKey key = RealmObject.GetObjectKey(siteType, siteId);
			Dictionary<RealmKey, March> marchDict = null;
			RealmStore.Instance.marchesByDestination.TryGetValue(key, out marchDict);
			// Sums the non-returning defensive marches headed to the site, counting a missing size
			// as 0; for example, marches of 500 and 300 with a cap of 2000 show 800/2000.
			if (marchDict != null) {
				foreach (March march in marchDict.Values) {
					if (march.marchType == MarchType.USER_DEFENSIVE && !march.returning) {
						alreadyReinforced += (march.size.HasValue ? march.size.Value : 0);
					}
				}
			} else {
				ulong marchSize = realmObject.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_SIZE);
				if (marchSize > 0) {
					Debug.LogError("reinforcing marches does not exist. if activity.size is > 0 but marches do not exist. it's a bug.");
				}
			}
			ulong capSize = realmObject.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_CAP);

			defenseSizeContainer.gameObject.SetActive(true);
			defenseSize.text = string.Format(new LocalizedString("{0}/{1}"), alreadyReinforced, capSize);
		}
	}

	public void SetupOffensive(Activity activity, TroopActivityRallyInfoDialogController parent) {
		Setup(activity, parent, ActivityType.COMBAT, activity.siteObjectType, activity.siteObjectId);
	}

	public void SetupDefensive(Site site, TroopActivityRallyInfoDialogController parent) {
		Setup(site, parent, ActivityType.DEFENSIVE_REINFORCE, site.objectType, site.objectId);
	}

	public void OnItemClicked() {
		if (userId != 0) {
			ProfileService.ProfileLink(userId);
		}
	}
}
