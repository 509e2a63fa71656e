/*
 * Drives the troop activity HUD button from realm and clan data. It counts the player's own
 * marches, enemy marches, and clan and enemy rallies, opens while any of them exist, and closes
 * when all are zero. The badge shows own marches plus incoming attacks, and any incoming attack
 * tints the button. Observers registered in OnEnable and removed in OnDisable recompute the
 * counts, with one refresh on enable. A click opens the dialog on a tab chosen from the counts.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class TroopActivityDialogButtonController : BaseMovingHUDController {

    public BasicBadgeController badgeController;
    public Image buttonImage;
    public Color buttonColorWhenIncomingAttack;

    private int incomingAttacksCount = 0;
    private int myMarchesCount = 0;
    private int enemyMarchesCount = 0;
    private int clanRalliesCount = 0;
    private int enemyRalliesCount = 0;
    private int totalCount = 0;

    /// <summary>
    /// Captured in Awake before any tint, so clearing the alert restores the original colour.
    /// </summary>
    private Color buttonOriginalColor;

    private void Awake() {
        this.buttonOriginalColor = this.buttonImage.color;
    }

    public override void OnEnable() {
        base.OnEnable();
        Singleton<RealmStore>.Instance.userMarches.Observe(OnUserMarchesUpdate);
        Singleton<RealmStore>.Instance.marches.Observe(OnPotentialIncomingAttackUpdate);
        Singleton<RealmStore>.Instance.activities.Observe(OnPotentialIncomingAttackUpdate);
        Singleton<GroupStore>.Instance.groupInfo.Observe(OnPotentialIncomingAttackUpdate);

        this.OnUserMarchesUpdate();
        this.OnPotentialIncomingAttackUpdate();
    }

    public override void OnDisable() {
        base.OnDisable();
        Singleton<RealmStore>.Instance.userMarches.RemoveObservation(OnUserMarchesUpdate);
        Singleton<RealmStore>.Instance.marches.RemoveObservation(OnPotentialIncomingAttackUpdate);
        Singleton<RealmStore>.Instance.activities.RemoveObservation(OnPotentialIncomingAttackUpdate);
        Singleton<GroupStore>.Instance.groupInfo.RemoveObservation(OnPotentialIncomingAttackUpdate);
    }

    /// <summary>
    /// Every count except myMarchesCount is rebuilt from zero here. Own marches come only from
    /// OnUserMarchesUpdate, so either callback can run alone.
    /// </summary>
    public void OnPotentialIncomingAttackUpdate() {
        this.incomingAttacksCount = 0;
        this.enemyMarchesCount = 0;
        this.clanRalliesCount = 0;
        this.enemyRalliesCount = 0;

        // Case 1: Incoming Rally Attack - Targeting me / my clan
        foreach (Activity activity in Singleton<RealmStore>.Instance.activities.Values) {
            // Only unended COMBAT activities count. A clan-owned rally adds only to
            // clanRalliesCount. Another clan's rally aimed at me or my clan adds to enemy rallies
            // and incoming attacks. A non-rally attack counts only when aimed at me, not my clan.
            if (activity.activityType == ActivityType.COMBAT
                && !activity.IsActivityObjectEnded
            ) {
                if (activity.IsRallyCombatActivity) {
                    if (activity.OwnedByMyClan) {
                        // Case 2: Ongoing Rally Attack - Owned by me / my clan
                        this.clanRalliesCount++;
                    } else if (activity.TargetingMe || activity.TargetingMyClan) {
                        // Case 3: Ongoing Rally Attack - Owned by another clan, targeting me / my clan
                        this.enemyRalliesCount++;
                        this.incomingAttacksCount++;
                    }
                } else if (activity.TargetingMe) {
                    // Case 4: Incoming Attack - Single user march
                    this.enemyMarchesCount++;
                    this.incomingAttacksCount++;
                }
            }
        }

        // Case 5: Check for reinforcements targeting a gathering activity (i.e. Gold Boss)
        foreach (Activity activity in Singleton<RealmStore>.Instance.GetOngoingUserGatheringActivities(true)) {
            HashSet<MarchType> marchTypes = new HashSet<MarchType> { MarchType.USER_GATHERING };
            List<March> marchesToSite = Singleton<RealmStore>.Instance.GetMarchesToSite(activity.siteObjectType,
                activity.siteObjectId, marchTypes);
            foreach (March march in marchesToSite) {
                if (march.isArriving && !march.OwnedByMyClan && !march.OwnedByMe) {
                    this.enemyMarchesCount++;
                    this.incomingAttacksCount++;
                }
            }
        }

        if (this.incomingAttacksCount > 0) {
            this.buttonImage.color = this.buttonColorWhenIncomingAttack;
        } else {
            this.buttonImage.color = this.buttonOriginalColor;
        }

        this.UpdateBadge();
        this.UpdateState();
    }

    public void OnUserMarchesUpdate() {
        this.myMarchesCount = Singleton<RealmStore>.Instance.userMarches.Count;
        this.UpdateBadge();
        this.UpdateState();
    }

    public void UpdateBadge() {
        // Clan rallies never raise the badge, but they still open the button through totalCount.
        this.badgeController.BadgeCount = this.myMarchesCount + this.incomingAttacksCount;
    }

    public void UpdateState() {
        // For example, no own marches and one clan rally give totalCount 1, which opens a closed
        // button; all zeros close an open one.
        totalCount = myMarchesCount + enemyMarchesCount + clanRalliesCount + enemyRalliesCount;
        if (_state == State.CLOSED && totalCount > 0) {
            ToggleState();
        } else if (_state == State.OPEN && totalCount == 0) {
            ToggleState();
        }
    }

    public void OnButtonClick() {
        // Switch to a sane default tabs
        AudioController.Instance.PlayInterfaceHudActivity();
        // Any own march selects the own marches tab. Otherwise the order is enemy marches, then
        // enemy rallies, then clan rallies, falling back to own marches when every count is zero.
        var defaultTab = TroopActivityDialogController.Tab.MyMarchesTab;
        if (myMarchesCount == 0) {
            if (enemyMarchesCount > 0) {
                defaultTab = TroopActivityDialogController.Tab.EnemyMarchesTab;
            } else if (enemyRalliesCount > 0) {
                defaultTab = TroopActivityDialogController.Tab.EnemyRalliesTab;
            } else if (clanRalliesCount > 0) {
                defaultTab = TroopActivityDialogController.Tab.ClanRalliesTab;
            }
        }

        KrakenScreenController.Instance.ShowDialog<TroopActivityDialogController>(defaultTab);
    }
}
