using JALMELIO;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Table cell for one rally. Setup must run before the cell is enabled, because OnEnable only
/// re-subscribes to the initiator march that Setup found.
/// </summary>
public class TroopActivityDialogRallyItemController : Tacticsoft.TableViewCell {

    [Header("Top Part")]

    // initiator of the rally march
    public UnityEngine.UI.Image initiatorAvatarImage;
    public TextMeshProUGUI initiatorName;
    public TextMeshProUGUI rallyTroopSizeCapacity;
    // background of the top part of the cell, which belongs to a friendly clan
    // either the rally initiator or the defender is friendly
    public Image initiatorFriendlyBackground;
    // background of the top part of the cell, which belongs to an enemy clan
    public Image initiatorEnemyBackground;

    [Header("Middle Part")]

    public TextMeshProUGUI rallyAction;
    public TMPTimerDriver timer;

    [Header("Bottom Part")]

    // container of user's joined state(also surrounding margins)
    public GameObject joinedStateContainer;
    public Image notJoinedImage;
    public Image joinedImage;
    public TextMeshProUGUI myJoinedTroopSize;

    // target of the rally march
    public UnityEngine.UI.Image targetAvatarImage;
    public TextMeshProUGUI targetName;
    // background of the bottom part of the cell, which belongs to a friendly clan
    // either the target or the defender is friendly
    public Image targetFriendlyBackground;
    // background of the bottom part of the cell, which belongs to an enemy clan
    public Image targetEnemyBackground;

    TroopActivityDialogController parent;
    March initiatorMarch;
    Activity combatActivity;
    Activity rallyActivity;
    Site defendingSite;

    AbstractTimerTracker marchTracker;
    /// <summary>
    /// Swapping trackers unhooks the old one first, so a recycled cell never keeps getting timer
    /// callbacks for a rally it no longer shows. Assigning the same tracker again leaves its
    /// observation in place.
    /// </summary>
    AbstractTimerTracker MarchTracker {
        get { return marchTracker; }
        set {
            if (marchTracker != null && marchTracker != value) {
                marchTracker.RemoveStateObservation(OnTimerStateUpdate);
            }
            marchTracker = value;
        }
    }

    // Call from TroopActivityDialogController to populate the dialog.
    public void Setup(Activity combatActivity, TroopActivityDialogController parent)
    {
        // populate text fields with some init loading string to prevent them to be empty
        initiatorName.text = new LocalizedString("Loading...");
        myJoinedTroopSize.text = new LocalizedString("Loading...");
        rallyTroopSizeCapacity.text = new LocalizedString("Loading...");
        targetName.text = new LocalizedString("Loading...");
        rallyAction.text = new LocalizedString("Loading...");

        this.combatActivity = combatActivity;
        this.parent = parent;

        // find initiator march first, which serves as foundation for other data
        // no way of referencing the march from combatActivity
        Dictionary<RealmKey, March> marchDict = null;
        initiatorMarch = null;
        // The search only finds the initiator when the march store already holds marches for the
        // site. Otherwise initiatorMarch stays null.
        if( Singleton<RealmStore>.Instance.marchesByDestination.TryGetValue(combatActivity.siteKey, out marchDict) ) {
            foreach( March march in marchDict.Values ) {
                if( march.isRallyInitiator && march.targetActivityId == combatActivity.objectId ) {
                    initiatorMarch = march;
                    break;
                }
            }
        }

        // An early return leaves every field showing the loading text and skips the background and
        // joined-state setup.
        if( initiatorMarch == null ) {
            Debug.LogError( "initiatorMarch does not exist for activity: " + combatActivity.key + " Should not happen.");
            // data is still loading
            return;
        }

        // -- initiate member values --

        // user's name for initiator, clan's name for target
        ColorAssetContainer colorContainer = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;

        string initiatorText = combatActivity.ownerUsername;
        if (!combatActivity.OwnedByMyClan)
        {
            initiatorText = KrakenUtility.FormatUsernameWithColor(combatActivity.ownerUsername, combatActivity.ownerGroupId,
                combatActivity.ownerGroupName, initiatorName.color, colorContainer.textClan, colorContainer.textOther);
        }

        string targetText = initiatorMarch.targetName;
        // Any target with no group, or with a group other than ours, gets clan or other colouring.
        // Only a target in our own group keeps the plain name.
        if (initiatorMarch.targetGroupId == null || initiatorMarch.targetGroupId != Singleton<GroupStore>.Instance.groupId)
        {
            targetText = KrakenUtility.FormatUsernameWithColor(initiatorMarch.targetName, initiatorMarch.targetGroupId, initiatorMarch.targetGroupTag, targetName.color,
                colorContainer.textClan, colorContainer.textOther);
        }

        initiatorName.text = initiatorText;
        targetName.text = targetText;

        // left, friendly, right, enemy background
        initiatorFriendlyBackground.gameObject.SetActive(combatActivity.OwnedByMyClan || combatActivity.OwnedByMe);
        // Each enemy background is the exact inverse of its friendly one, so exactly one of each
        // pair is visible.
        initiatorEnemyBackground.gameObject.SetActive(!initiatorFriendlyBackground.gameObject.activeSelf);

        targetFriendlyBackground.gameObject.SetActive(combatActivity.TargetingMyClan || combatActivity.TargetingMe);
        targetEnemyBackground.gameObject.SetActive(!targetFriendlyBackground.gameObject.activeSelf);

        // populate possible activity/site
        // rallyActivity will exist if OwnedByMyClan, and we display site if TargetingMyClan
        RealmKey siteKey = null;
        rallyActivity = null;
        defendingSite = null;
        if (combatActivity.OwnedByMeOrMyClan) {
            siteKey = RealmObject.GetObjectKey( (int)ActivityType.OFFENSIVE_REINFORCE, combatActivity.objectId );
            Singleton<RealmStore>.Instance.activities.TryGetValue( siteKey, out rallyActivity );
        }
        else {
            // The target id is tried first, then the march destination. When neither is present
            // the lookup falls back to site id 0.
            int siteId = combatActivity.targetId.HasValue ? combatActivity.targetId.Value : ( initiatorMarch.destinationSiteObjectId.HasValue ? initiatorMarch.destinationSiteObjectId.Value : 0 );
            siteKey = RealmObject.GetObjectKey( (int)SiteType.USER_CITY, siteId );
            Singleton<RealmStore>.Instance.sites.TryGetValue( siteKey, out defendingSite );
            if (defendingSite == null) {
                Debug.LogError( "TroopActivityDialogRallyItemController - defensive site is null. Should not happen - combatActivityKey: " + combatActivity.key + " siteKey: " + siteKey );

                LogActivities();
            }
        }

        // -- rally troop data --

        // Combat_instance does not know rally marches joining -> search through marches with target = self
        // If owned by player/clan, search for marches that are originated from this rally
        // If defended by player/clan, not able to view marches. Just display combat activity numbers
        March currentMarchForCapacity = null;
        // When the row is not ours or our clan's, the activity size is the whole count. When it is
        // ours, the count starts at 0 and the join marches below are added up instead.
        ulong joinedMarchesTroopSize = (!combatActivity.OwnedByMeOrMyClan && combatActivity.size.HasValue ? combatActivity.size.Value : 0); // need another var because size keeps changing
        ulong capacity = combatActivity.capacity.HasValue ? combatActivity.capacity.Value : 0;

        if (combatActivity.OwnedByMeOrMyClan) {
            RealmKey sourceSiteKey = initiatorMarch.SourceSiteKey;
            Dictionary<RealmKey, March> sourceSiteMarchesDict = null;
            if (Singleton<RealmStore>.Instance.marchesByDestination.TryGetValue( sourceSiteKey, out sourceSiteMarchesDict )) {
                foreach (March march in sourceSiteMarchesDict.Values) {
                    if (march.marchType == MarchType.USER_RALLY_JOIN && march.targetActivityId == combatActivity.objectId) {
                        // Join marches count once the rally activity is known, or else only those
                        // already marked inActivity.
                        if (rallyActivity != null || march.inActivity) {
                            joinedMarchesTroopSize += (march.size.HasValue ? march.size.Value : 0);

                            if (march.OwnedByMe) {
                                currentMarchForCapacity = march;
                            }
                        }
                    }
                }
            }

            // if march is rally initiator march, it's sourceSite(of other marches) is our city, not our rally.
            // so add it separately
            if (initiatorMarch.OwnedByMe) {
                if (currentMarchForCapacity != null) {
                    Debug.LogError("If you initiated a rally, you aren't supposed to be able to have a rally join march to the rally you initiated. Should not happen. combat instance id: " + combatActivity.objectId + " marchId: " + currentMarchForCapacity.objectId);
                }

                currentMarchForCapacity = initiatorMarch;
            }
        }

        // -- top data --

        if (initiatorMarch.OwnedByMeOrMyClan) {
            ulong currentTroopSize = (initiatorMarch.size.HasValue ? initiatorMarch.size.Value : 0);
            // Both sides add the initiator's size. For example, 300 joined plus 200 own over a
            // capacity of 1000 shows "500 / 1200 troops".
            rallyTroopSizeCapacity.text = string.Format(new LocalizedString("{0} / {1} troops"), KrakenUtility.FormatTroopCount(joinedMarchesTroopSize + currentTroopSize), KrakenUtility.FormatTroopCount(capacity + currentTroopSize));
        }
        else {
            rallyTroopSizeCapacity.text = string.Format(new LocalizedString("{0} troops"), KrakenUtility.FormatTroopCount(joinedMarchesTroopSize));
        }

        // -- middle data --

        OnInitiatorMarchUpdate(null, initiatorMarch);

        // -- bottom data --

        joinedStateContainer.SetActive(false);
        // The joined state shows only for clan-owned rallies. A joined march without a size shows 0.
        if (initiatorMarch.OwnedByMyClan) {
            joinedStateContainer.SetActive(true);

            bool isJoined = (currentMarchForCapacity != null);
            joinedImage.gameObject.SetActive(isJoined);
            notJoinedImage.gameObject.SetActive(!isJoined);

            myJoinedTroopSize.gameObject.SetActive(isJoined);
            if (isJoined) {
                myJoinedTroopSize.text = string.Format(new LocalizedString("+{0}"), KrakenUtility.FormatTroopCount(currentMarchForCapacity.size.HasValue ? currentMarchForCapacity.size.Value : 0));
            }
        }
    }

    // initiator march determines when is rally start, and how long to wait until it sets out to the target.
    // -> all state determining when to display attack string is this march
    void OnInitiatorMarchUpdate(March oldMarch, March newMarch) {
        // clean up observer
        if (newMarch == null && initiatorMarch != null) {
            // A null newMarch means the march is gone, so the key observation is dropped before
            // the field is cleared.
            Singleton<RealmStore>.Instance.marches.RemoveObservationOnKey(initiatorMarch.key, OnInitiatorMarchUpdate);
        }

        initiatorMarch = newMarch;

        // set up timer and state
        if (initiatorMarch != null) {
            // this is not an action. '* Attack' is shout out to let clan know. Also attack rally occurs AT the target, not target - attacker.
            rallyAction.text = initiatorMarch.shortAction;

            bool activateTimer;
            // The timer state is observed only when GetMarchTracker reports that it should be
            // activated.
            this.MarchTracker = Singleton<RealmStore>.Instance.GetMarchTracker(initiatorMarch, false, out activateTimer);
            timer.Setup(this.MarchTracker, null);
            if (activateTimer && this.MarchTracker != null) {
                this.MarchTracker.ObserveState(OnTimerStateUpdate);
            }

        } else {
            rallyAction.text = string.Empty;
            timer.Setup(null, null);
        }
    }

    void OnTimerStateUpdate (TimerState state) {
        if (state == TimerState.STATE_FINISHED) {
            // clean up timer event for moving on to next state
            this.MarchTracker = null;
            timer.Setup(null, null);

            // should not show *attack string
            rallyAction.text = new LocalizedString("Marching");

            // kind of hack -> just do everything again with new state
            OnInitiatorMarchUpdate(null, initiatorMarch);
        }
    }

    void OnEnable () {
        if (initiatorMarch != null) {
            // The store observation lives only while the cell is enabled, and it is paired with
            // the removal in OnDisable.
            Singleton<RealmStore>.Instance.marches.ObserveKey(initiatorMarch.key, OnInitiatorMarchUpdate);
            OnInitiatorMarchUpdate(null, initiatorMarch);
        }
    }

    void OnDisable () {
        if (initiatorMarch != null) {
            Singleton<RealmStore>.Instance.marches.RemoveObservationOnKey(initiatorMarch.key, OnInitiatorMarchUpdate);
        }

        // Clearing the tracker also detaches OnTimerStateUpdate, so a disabled cell gets no timer
        // events.
        this.MarchTracker = null;
        timer.Setup(null, null);
    }

    void LogActivities() {
        // This is diagnostic output of every activity key, used when the defending site lookup
        // fails.
        string keyOutput = "size = " + Singleton<RealmStore>.Instance.activities.Count + "   ";
        foreach (var pair in Singleton<RealmStore>.Instance.activities) {
            RealmKey realmKey = pair.Key;
            Activity activity = pair.Value;
            keyOutput += realmKey + "   ";
        }
        
        Debug.LogError( keyOutput );
    }

    // callback when pressing "view" on the clicker
    public void OnViewButtonClicked () {
        // ask rally participation to KrakenScreenController
        if (combatActivity.OwnedByMeOrMyClan) {
            // Own or clan-owned rallies pass the rally activity, and others pass the defending site.
            // Either one may be null if its lookup failed.
            KrakenScreenController.Instance.ShowDialog<TroopActivityRallyInfoDialogController> (combatActivity, rallyActivity, initiatorMarch);
        }
        else {
            KrakenScreenController.Instance.ShowDialog<TroopActivityRallyInfoDialogController> (combatActivity, defendingSite, initiatorMarch);
        }
    }

    // link to initiator user's profile
    public void OnTopAvatarClicked () {
        if (combatActivity.ownerUserId != null) {
            ProfileService.ProfileLink( combatActivity.ownerUserId.Value );
        }
    }

    // link to target city's profile
    public void OnBottomAvatarClicked () {
        // Only user cities have a profile, and targetId is then used as the profile id.
        if (combatActivity.siteSiteType == SiteType.USER_CITY) {
            if (combatActivity.targetId != null) {
                ProfileService.ProfileLink( combatActivity.targetId.Value );
            }
        }
    }
}
