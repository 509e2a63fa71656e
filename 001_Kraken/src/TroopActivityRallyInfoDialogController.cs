/*
 * Shows a rally or reinforcement info dialog for one combat activity, listing the marches that
 * take part and offering join, cancel, defend and speed-up actions. Setup receives the combat
 * activity, then either a rally Activity or a defended Site, then the initiator March. OnShow
 * picks one of three observation cases on RealmStore, and OnHide removes the same observations
 * using the shown* snapshots. Every activity, site, march and timer callback ends in
 * OnMarchesToReinforceActivitySiteUpdate, which rebuilds the march list, totals, button visibility
 * and rowOffset, then calls UpdateData to reload the TableView. Table rows are the target (0), the
 * header (1), an optional defend button (2), and then one row per march.
 */
using JALMELIO.Observation;
using JALMELIO.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using Tacticsoft;

/// <summary>
/// Serves as its own table data source and expansion delegate. marches, marchItemControllers,
/// SpeedupMarch and OnBack are not declared here, so they come from the base controller.
/// </summary>
public class TroopActivityRallyInfoDialogController : TableViewMarchItemControllerParentBaseController, ITableViewDataSource, ITableViewExpansionStateDelegate {

	[Header("Header")]
	public TMPro.TextMeshProUGUI headerTitle;

	// components
	[Header("Components")]
	public Image avatar;
    public TMPro.TextMeshProUGUI initiatorName;
    public TMPro.TextMeshProUGUI totalTroopDetail;
    public TMPro.TextMeshProUGUI myTroopDetail;
    public TMPro.TextMeshProUGUI rallyAction;
	public TMPTimerDriver timer;
    public GameObject timerContainer;
    public ButtonStyleController joinButton;
    public ButtonStyleController cancelButton;
    public ButtonStyleController speedupButton;
	public TableView tableView;

    // views
	[Header("Views")]
	public GameObject marchesView;

	// prefabs
	[Header("Prefabs")]
    public TableViewMarchItemController marchItemPrefab;
	public TroopActivityDialogMarchTargetItemController targetItemPrefab;
	public TroopActivityDialogMarchViewTableHeaderController tableHeaderPrefab;
    public TroopActivityDialogMarchViewDefendButtonItemController defendButtonPrefab;

    // content data
    private Activity originalCombatActivity;
    /// <summary>
    /// Latest store copy of the combat activity, null once the store lookup fails. When null, the
    /// timer is hidden, cancel stays hidden, defend is unactionable and its alert reads "Rally
    /// already finished!".
    /// </summary>
    private Activity combatActivity;
    /// <summary>
    /// Filled from args[1] with "as", like defendingSite below, so at most one of the two is
    /// non-null. Refreshed from the store on each update and may become null then.
    /// </summary>
    private Activity rallyActivity;
    /// <summary>
    /// Non-null selects the defensive observation path and enables the defend row (when not mine
    /// and not joined).
    /// </summary>
    private Site defendingSite;
    /// <summary>
    /// Snapshots taken in OnShow, so OnHide removes exactly the observations it added even if a
    /// later refresh nulled rallyActivity or defendingSite.
    /// </summary>
    private Activity shownRallyActivity;
    private Site shownDefendingSite;
    /// <summary>
    /// Set once per Setup from combat ownership by me or my clan; it decides offensive or defensive
    /// handling everywhere below.
    /// </summary>
    private bool isOffensive;
    /// <summary>
    /// Rows before the first march: the target row and the header row.
    /// </summary>
    private const int DEFAULT_ROW_OFFSET = 2;
    /// <summary>
    /// Becomes 3 when the defend row is shown. For example, 4 marches with the defend button give 7
    /// rows, and row 5 maps to marches[2].
    /// </summary>
    private int rowOffset = DEFAULT_ROW_OFFSET;
    /// <summary>
    /// Expanded state keyed by table row index, not by march; cleared in Setup and OnPop.
    /// </summary>
    private readonly HashSet<int> ExpandedRows = new HashSet<int>();
    /// <summary>
    /// Whether row 2 is the defend button row; recomputed on every march rebuild.
    /// </summary>
    private bool isDefendButtonActive = false;
    /// <summary>
    /// Whether tapping defend opens the setup dialog; when false, the button runs
    /// OnDefendNotActionable instead.
    /// </summary>
    private bool isDefendButtonActionable = false;
    /// <summary>
    /// The user's own non-returning march aimed at this activity. When set, it hides join and
    /// defend and shows the "My Troops" line.
    /// </summary>
    private March myJoinedMarch;
    private March initiatorMarch;
	/// <summary>
	/// Timer source driving the countdown for the initiator march.
	/// </summary>
	private AbstractTimerTracker marchTracker;
	/// <summary>
	/// Assigning a different tracker (or null) detaches OnTimerStateUpdate from the old one.
	/// Reassigning the same tracker keeps its observer, and the setter never attaches one itself.
	/// </summary>
	private AbstractTimerTracker MarchTracker {
		get {
			return marchTracker;
		}
		set {
			if (marchTracker != null && marchTracker != value) {
				marchTracker.RemoveStateObservation(OnTimerStateUpdate);
			}
			marchTracker = value;
		}
	}

	/// <summary>
	/// Resets labels to "Loading..." and hides all three buttons before any data arrives. args[0]
	/// must be an Activity and args[2] a March, because direct casts throw otherwise; args[1] may
	/// be an Activity or a Site, and whichever type does not match is left null.
	/// </summary>
	public override void Setup(params System.Object[] args) {
		initiatorName.text = new LocalizedString("Loading...");
		totalTroopDetail.text = new LocalizedString("Loading...");
		myTroopDetail.text = new LocalizedString("Loading...");
        rallyAction.text = new LocalizedString("Loading...");
		joinButton.gameObject.SetActive(false);
		cancelButton.gameObject.SetActive(false);
		speedupButton.gameObject.SetActive(false);

		if (args.Length < 3) {
			Logging.LogError("{0}: 3 parameters expected [(Activity) combatActivity, (Activity) reinforceActivity, (March) initiatorMarch], got {1}", Logging.GetLogPrefix(this), args.Length);
		} else {
			combatActivity = (Activity)args[0];
            rallyActivity = args[1] as Activity;
            defendingSite = args[1] as Site;
            initiatorMarch = (March)args[2];
            // Assigned before the null check so the observation key matches what was passed in.
            originalCombatActivity = combatActivity;
            if (combatActivity == null) {
				Debug.LogError("TroopActivityRallyInfoDialogController - Setup is called with null combat activity. " + combatActivity);
				return;
			}
		}
        // Requires a non-null combatActivity; the null case above returns early.
        isOffensive = combatActivity.OwnedByMeOrMyClan;
        // Cleared so a reused dialog starts with every march row collapsed.
        tableView.dataSource = this;
		ExpandedRows.Clear();
    }

    /// <summary>
    /// Observes the combat activity, then exactly one of three cases in priority order: rally
    /// activity, defending site, or offensive with neither. The initiator march is observed on its
    /// own, and the closing calls force a full refresh.
    /// </summary>
    public override void OnShow()
    {
        // Registered unconditionally; OnHide removes it unconditionally.
        Singleton<RealmStore>.Instance.activities.ObserveKey(originalCombatActivity.key, OnActivityUpdate);
        shownRallyActivity = rallyActivity;
        shownDefendingSite = defendingSite;

        // NOTE: if user is opening reinforcement activity for offensive combat from outposts, user will NEVER be able to just send defend troop from this windows.
        // Only join is possible since combatAcitivy can obviously be seen ONLY IF user sent some attack troops to the monsters already.
        // for offensive combat opening up from BoHs, it is possible to see unstarted combat and still defending sites are possible
        // since user still have yet to send attack troops. in such, rallyActivity can and will be null.

        if (rallyActivity != null)
        {
            // Rally activity changes funnel into the same refresh as combat changes.
            Singleton<RealmStore>.Instance.activities.ObserveKey(rallyActivity.key, OnActivityUpdate);
            // The rally's site is the destination whose incoming marches are listed.
            RealmKey key = RealmObject.GetObjectKey(rallyActivity.siteObjectType, rallyActivity.siteObjectId);
            Singleton<RealmStore>.Instance.marchesByDestination.ObserveKey(key, OnMarchesToReinforceActivitySiteUpdate);
            // call it initially when it's offensive, otherwise it will go through site update for defensive
            OnMarchesToReinforceActivitySiteUpdate(null, null);
        }
        else if (defendingSite != null)
        {
            // Defensive case: marches arriving at the defended site are the reinforcements. No
            // immediate march call is needed, because the OnSiteUpdate call at the end rebuilds.
            RealmKey siteKey = defendingSite.key;
            Singleton<RealmStore>.Instance.sites.ObserveKey(siteKey, OnSiteUpdate);
            Singleton<RealmStore>.Instance.marchesByDestination.ObserveKey(siteKey, OnMarchesToReinforceActivitySiteUpdate);
        }
        else if (isOffensive) // both rallyActivity and defendingSite are null and the site being attacked is a boh (since it's offensive) 
        {
            // Destination key built from type 100 and the combat owner's user id;
            // ownerUserId.Value throws if the id is null.
            RealmKey userCityKey = RealmObject.GetObjectKey(100, originalCombatActivity.ownerUserId.Value);
            Singleton<RealmStore>.Instance.marchesByDestination.ObserveKey(userCityKey, OnMarchesToReinforceActivitySiteUpdate);
            OnMarchesToReinforceActivitySiteUpdate(null, null);
        }
        else
        {
            Debug.LogError("Defensive reinforce activity for combat: " + originalCombatActivity.objectId + " does not exist. Should not happen");
        }

        // orginal combat rally activity initiator march observe
        if (initiatorMarch != null)
        {
            // Lets the initiator line and timer follow the march; the direct call below fills them
            // immediately.
            Singleton<RealmStore>.Instance.marches.ObserveKey(initiatorMarch.key, OnInitiatorMarchUpdate);
            // call update
            OnInitiatorMarchUpdate(null, initiatorMarch);
        }

        // Both calls run OnReinforcementUpdate, so the store copies are refreshed and the list
        // rebuilt before the first frame, even with no store event.
        OnActivityUpdate(null, null);
        OnSiteUpdate(null, null);
	}

	/// <summary>
	/// Mirrors OnShow's observation cases, using the snapshots so the keys match those registered
	/// even after refreshes.
	/// </summary>
	public override void OnHide() {
		base.OnHide();
        Singleton<RealmStore>.Instance.activities.RemoveObservationOnKey(originalCombatActivity.key, OnActivityUpdate);

        if (shownRallyActivity != null)
        {
            Singleton<RealmStore>.Instance.activities.RemoveObservationOnKey(shownRallyActivity.key, OnActivityUpdate);
            RealmKey key = RealmObject.GetObjectKey(shownRallyActivity.siteObjectType, shownRallyActivity.siteObjectId);
            Singleton<RealmStore>.Instance.marchesByDestination.RemoveObservationOnKey(key, OnMarchesToReinforceActivitySiteUpdate);
        }
        else if (shownDefendingSite != null)
        {
            RealmKey siteKey = shownDefendingSite.key;
            Singleton<RealmStore>.Instance.sites.RemoveObservationOnKey(siteKey, OnSiteUpdate);
            Singleton<RealmStore>.Instance.marchesByDestination.RemoveObservationOnKey(siteKey, OnMarchesToReinforceActivitySiteUpdate);
        }
        else if (isOffensive) // both rallyActivity and defendingSite are null and the site being attacked is a boh (since it's offensive) 
        {
            RealmKey userCityKey = RealmObject.GetObjectKey(100, originalCombatActivity.ownerUserId.Value);
            Singleton<RealmStore>.Instance.marchesByDestination.RemoveObservationOnKey(userCityKey, OnMarchesToReinforceActivitySiteUpdate);
        }

        // If the initiator march already vanished, OnInitiatorMarchUpdate removed this observation
        // and nulled the field, so it is skipped here.
        if (initiatorMarch != null)
        {
            Singleton<RealmStore>.Instance.marches.RemoveObservationOnKey(initiatorMarch.key, OnInitiatorMarchUpdate);
        }

        // clear MarchTracker
        MarchTracker = null;
        // Clears the countdown display; the line above detached the timer observer through the
        // MarchTracker setter.
        timer.Setup(null, null);
        // Drops cached cells so the next show does not read heights from stale controllers.
        marchItemControllers.Clear();
    }

    /// <summary>
    /// Expanded rows are also reset when the dialog is popped, not only on the next Setup.
    /// </summary>
    public override void OnPop() {
		ExpandedRows.Clear();
        base.OnPop();
    }

    private class MarchItemMetaData
    {
        public bool isOpen = false;
        public int row = -1;
    }

    /// <summary>
    /// Store callback for the initiator march, also called directly with (null, current) to redraw.
    /// A null newMarch means the march is gone, so the observation is removed before the field is
    /// cleared.
    /// </summary>
    private void OnInitiatorMarchUpdate(March oldMarch, March newMarch)
    {
        // A destroyed Unity object compares equal to null. The throw-and-catch only captures a
        // stack trace for the report, and the method returns without touching UI.
        if (this == null)
        {
            try
            {
                throw new Exception(string.Empty);
            }
            catch (Exception e)
            {
                KrakenApplication.Instance.feedbackManager.SendDebugInfo("devAlpha - TroopActivityRallyInfoDialog - OnInitiatorMarchUpdate - why is this being called? - stacktrace: " + e.StackTrace.ToString(), null, null, true);
            }
            return;
        }
        if (newMarch == null && initiatorMarch != null)
        {
            Singleton<RealmStore>.Instance.marches.RemoveObservationOnKey(initiatorMarch.key, OnInitiatorMarchUpdate);
        }
        initiatorMarch = newMarch;
        ColorAssetContainer colorContainer = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;
        // for defensive activity, the whole march view disappears by command from OnMarchesToReinforceActivitySiteUpdate, so no worries.
        if (initiatorMarch != null)
        {
            // Speed-up is offered only for a speedable march that is not returning.
            speedupButton.gameObject.SetActive(initiatorMarch.speedable && (!initiatorMarch.returning));
            initiatorName.text = initiatorMarch.ownerUsername;
            if (!initiatorMarch.OwnedByMyClan)
            {
                // Non-clan initiators get the name formatted with the clan and other-player text
                // colours.
                initiatorName.text = KrakenUtility.FormatUsernameWithColor(initiatorMarch.ownerUsername, initiatorMarch.ownerGroupId, initiatorMarch.ownerGroupName, initiatorName.color, colorContainer.textClan, colorContainer.textOther);
            }
            rallyAction.text = initiatorMarch.shortAction;
            bool isNeworkTracker = false;
            // The out flag is true only for a newly created tracker. Only then is
            // OnTimerStateUpdate attached, so an existing tracker is not observed twice.
            MarchTracker = Singleton<RealmStore>.Instance.GetMarchTracker(initiatorMarch, false, out isNeworkTracker);
            timer.Setup(MarchTracker);
            if (isNeworkTracker && MarchTracker != null)
            {
                MarchTracker.ObserveState(OnTimerStateUpdate);
            }
        }
        else
        {
            speedupButton.gameObject.SetActive(false);
            rallyAction.text = string.Empty;
            timer.Setup(null, null);
        }
    }

    /// <summary>
    /// Central rebuild, run from every store callback and from OnShow. It redraws the initiator
    /// line, finds the target key and activity id, finds the user's joined march, fills marches
    /// with totals, sets button and row state, then reloads the table.
    /// </summary>
    private void OnMarchesToReinforceActivitySiteUpdate(Dictionary<RealmKey, March> oldMarches, Dictionary<RealmKey, March> newMarches) {
        if (this == null)
        {
            try
            {
                throw new Exception(string.Empty);
            }
            catch (Exception e)
            {
                KrakenApplication.Instance.feedbackManager.SendDebugInfo("devAlpha - TroopActivityRallyInfoDialog - OnMarchesToReinforceActivitySiteUpdate - why is this being called? - stacktrace: " + e.StackTrace.ToString(), null, null, true);
            }
            return;
        }

        // Refreshes the initiator line and timer first, using the current field value.
        OnInitiatorMarchUpdate(null, initiatorMarch);

        // The list is rebuilt from scratch on each call, so row indices may shift between reloads.
        marches.Clear();
        Dictionary<RealmKey, March> marchesForTarget = null;
        int activityId = 0;
        RealmKey targetKey = null;
        // Same three-case priority as OnShow, so the lookup key matches the observed key.
        if (rallyActivity != null)
        {
            // offensive
            targetKey = RealmObject.GetObjectKey(rallyActivity.siteObjectType, rallyActivity.siteObjectId);
            activityId = rallyActivity.objectId;
        }
        else if (defendingSite != null)
        {
            // defensive
            targetKey = defendingSite.key;
            activityId = defendingSite.objectId;
        }
        else if (isOffensive)
        {
            // BoH offensive start
            targetKey = RealmObject.GetObjectKey(100, originalCombatActivity.ownerUserId.Value);
            activityId = originalCombatActivity.objectId;
        }
        else
        {
            Debug.LogError("Defensive reinforce activity for combat: " + originalCombatActivity.objectId + " does not exist. Should not happen");
        }

        // The result stays null when no marches head to the target, and both list branches check
        // for that.
        Singleton<RealmStore>.Instance.marchesByDestination.TryGetValue(targetKey, out marchesForTarget);

        // Reset before recomputation, so a user march that disappeared no longer counts.
        isDefendButtonActionable = false;
        myJoinedMarch = null;
        // figure out my marches
        foreach(March march in Singleton<RealmStore>.Instance.userMarches.Values)
        {
            // Only non-returning user marches aimed at the chosen activity id qualify.
            if (march.targetActivityId != null && march.targetActivityId == activityId && !march.returning)
            {
                // With a rally or site, any qualifying march counts. Without either, only an
                // arrived rally-join march or an offensive-static march counts. The first match
                // wins and the loop stops.
                if (rallyActivity != null || defendingSite != null || (isOffensive && march.marchType == MarchType.USER_RALLY_JOIN && march.atDestination) || march.marchType == MarchType.USER_OFFENSIVE_STATIC)
                {
                    myJoinedMarch = march;
                    break;
                }
            }
        }

        // Offensive totals sum the listed joiners plus the initiator. For example, capacity 1000
        // with joiners of 300 and 200 and an initiator of 400 shows "900 / 1400".
        if (isOffensive)
        {
            // for attacking a BoH, rallyActivity is null and should show all outgoing marches for clan BoH site.
            // create a marches array
            ulong totalTroops = 0;
            if (marchesForTarget != null)
            {
                foreach (March march in marchesForTarget.Values)
                {
                    // only want current user rally join march type
                    if (march.marchType == MarchType.USER_RALLY_JOIN && !march.returning)
                    {
                        // TK-66251 only show user marches waiting at destination for the rally start o.O
                        if (rallyActivity != null || march.atDestination)
                        {
                            // Joiners heading to the same site for another activity are excluded.
                            if (march.targetActivityId != null && march.targetActivityId == activityId)
                            {
                                totalTroops += (march.size.HasValue ? march.size.Value : 0);
                                // NOTE: since attacking a BoH will use the same UI, we will NOT consider am I a target for the enemy march or not.
                                marches.Add(march);
                            }
                        }
                    }
                }
            }
			// The initiator's size is added to both the total and the capacity, so capacity.Value
			// is the room left for joiners; it throws if capacity is null.
			ulong totalCapacity = originalCombatActivity.capacity.Value;
            if (initiatorMarch != null)
            {
                // Appended after the joiners, so the initiator is always the last march row.
                marches.Add(initiatorMarch);
                ulong marchSize = (initiatorMarch.size.HasValue ? initiatorMarch.size.Value : 0);
                totalTroops += marchSize;
                totalCapacity += marchSize;
            }
            totalTroopDetail.text = string.Format(new LocalizedString("Total Troops: {0} / {1}"), KrakenUtility.FormatTroopCount(totalTroops), KrakenUtility.FormatTroopCount(totalCapacity));

            // The "My Troops" line shows only when the user has a joined march; a missing size
            // counts as 0.
            myTroopDetail.gameObject.SetActive(myJoinedMarch != null);
            if (myJoinedMarch != null)
            {
                myTroopDetail.text = string.Format(new LocalizedString("My Troops: {0}"), KrakenUtility.FormatTroopCount((myJoinedMarch.size.HasValue ? myJoinedMarch.size.Value : 0)));
            }
        }
        else
        {
            // create reinforcement marches array
            ulong totalTroops = 0;
            if (marchesForTarget != null)
            {
                foreach (March march in marchesForTarget.Values)
                {
                    // only want current user defensive type
                    if (march.marchType == MarchType.USER_DEFENSIVE && !march.returning)
                    {
                        marches.Add(march);
                        totalTroops += (march.size.HasValue ? march.size.Value : 0);
                    }
                }
            }
            // update total troops and show total troops and hide my joined troop banner
            myTroopDetail.gameObject.SetActive(false);
            // The total shown is the combat activity's size, not the reinforcement sum computed
            // above.
            totalTroopDetail.text = string.Format(new LocalizedString("Total Troops: {0}"), KrakenUtility.FormatTroopCount(originalCombatActivity.size.Value));

            // only want to update isDefendButtonActionable value once at the Showing value for defend troops.
            ulong capacity = (defendingSite != null) ? defendingSite.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_CAP) : 0;
            isDefendButtonActionable = totalTroops < capacity && combatActivity != null;

        }

        // defender cannot be me
        isDefendButtonActive = defendingSite != null && !isOffensive && !defendingSite.OwnedByMe && myJoinedMarch == null;

        // setup offset
        rowOffset = DEFAULT_ROW_OFFSET;
        // The defend row inserts one row, pushing the march rows down by one.
        if (isDefendButtonActive)
        {
            rowOffset++;
        }

        // Join requires a joinable rally that is offensive, not mine, and not already joined.
        joinButton.gameObject.SetActive(rallyActivity != null && rallyActivity.AllowJoin && isOffensive && !rallyActivity.OwnedByMe && myJoinedMarch == null);
        // Cancel appears only for my own combat that has not started yet.
        cancelButton.gameObject.SetActive(combatActivity != null && combatActivity.OwnedByMe && !combatActivity.IsStarted);

        // Syncs the cached cell controllers with the rebuilt list before reloading.
        UpdateMarchItemControllerDict();

        UpdateData();
    }

    /// <summary>
    /// Both arguments are ignored; the current state is re-read from the store.
    /// </summary>
    private void OnActivityUpdate(Activity oldActivity, Activity newActivity) {
        if (this == null)
        {
            try
            {
                throw new Exception(string.Empty);
            }
            catch (Exception e)
            {
                KrakenApplication.Instance.feedbackManager.SendDebugInfo("devAlpha - TroopActivityRallyInfoDialog - OnActivityUpdate - why is this being called? - stacktrace: " + e.StackTrace.ToString(), null, null, true);
            }
            return;
        }
        OnReinforcementUpdate();
    }

    /// <summary>
    /// Same handling as activity changes; the site copy is re-read in OnReinforcementUpdate.
    /// </summary>
    private void OnSiteUpdate(Site oldSite, Site newSite) {
        if (this == null)
        {
            try
            {
                throw new Exception(string.Empty);
            }
            catch (Exception e)
            {
                KrakenApplication.Instance.feedbackManager.SendDebugInfo("devAlpha - TroopActivityRallyInfoDialog - OnSiteUpdate - why is this being called? - stacktrace: " + e.StackTrace.ToString(), null, null, true);
            }
            return;
        }
        OnReinforcementUpdate();
    }

    /// <summary>
    /// Re-reads the combat activity, rally activity and site from the store, toggles the timer
    /// container, then runs the full march rebuild.
    /// </summary>
    private void OnReinforcementUpdate() {
        if (originalCombatActivity != null) {
            // When the lookup leaves combatActivity null, originalCombatActivity keeps the last
            // good copy for keys and capacity.
            Singleton<RealmStore>.Instance.activities.TryGetValue(originalCombatActivity.key, out combatActivity);
			if (combatActivity != null) {
                originalCombatActivity = combatActivity;
                timerContainer.SetActive(true);
			} else {
				timer.Setup(null, null);
                timerContainer.SetActive(false);
            }
            if (rallyActivity != null) {
                // Replaced by the store copy, or left null when the lookup fails, which switches
                // later calls to the next observation case.
                Singleton<RealmStore>.Instance.activities.TryGetValue(rallyActivity.key, out rallyActivity);
            }

            if (defendingSite != null)
            {
                Singleton<RealmStore>.Instance.sites.TryGetValue(defendingSite.key, out defendingSite);
            }

            // Repeats the destroyed-object check before the rebuild touches UI components.
            if (this == null)
            {
                try
                {
                    throw new Exception(string.Empty);
                }
                catch (Exception e)
                {
                    KrakenApplication.Instance.feedbackManager.SendDebugInfo("devAlpha - TroopActivityRallyInfoDialog - OnReinforcementUpdate - why is this being called? - stacktrace: " + e.StackTrace.ToString(), null, null, true);
                }
                return;
            }

            OnMarchesToReinforceActivitySiteUpdate(null, null);
        } else {
			Debug.LogError("devAlpha - TroopActivityRallyInfoDialog - OnActivityUpdate - originalCombatActivity is null - CAN NOT HAPPEN!!!!!!!!!!!!!!!!WhY!!!");
        }
    }

	/// <summary>
	/// Only STATE_FINISHED matters. The tracker is detached, the timer cleared and "Marching"
	/// shown, then the initiator update may attach a fresh tracker.
	/// </summary>
	private void OnTimerStateUpdate(TimerState state) {
		if (state == TimerState.STATE_FINISHED) {
            MarchTracker = null;
            timer.Setup(null, null);
            rallyAction.text = new LocalizedString("Marching");

            if (this == null)
            {
                try
                {
                    throw new Exception(string.Empty);
                }
                catch (Exception e)
                {
                    KrakenApplication.Instance.feedbackManager.SendDebugInfo("devAlpha - TroopActivityRallyInfoDialog - OnTimerStateUpdate - why is this being called? - state: " + state.ToString() + " stacktrace: " + e.StackTrace.ToString(), null, null, true);
                }
                return;
            }

            OnInitiatorMarchUpdate(null, initiatorMarch);
		}
	}

	/// <summary>
	/// Implement TableView methods
	/// </summary>
	public int GetNumberOfRowsForTableView(TableView tableView) {
		// For example, 3 marches plus rowOffset 3 gives 6 rows.
		return marches.Count + rowOffset;
	}

	/// <summary>
	/// Fixed rows take their prefab RectTransform heights. March rows use the preferred height,
	/// plus the detail container's height when the row is expanded and a controller is cached for
	/// that march.
	/// </summary>
	public float GetHeightForRowInTableView(TableView tableView, int row) {
		float height = 0.0f;
		if (row == 0) {
			height = (targetItemPrefab.transform as RectTransform).rect.height;
		} else if (row == 1) {
			height = (tableHeaderPrefab.transform as RectTransform).rect.height;
        } else if (isDefendButtonActive && row == 2) {
           height = (defendButtonPrefab.transform as RectTransform).rect.height;
        } else {
            height = marchItemPrefab.layoutElement.preferredHeight;
            if (IsExpanded(row)) {
                // Mathf.Max keeps the index at 0 or above for rows below rowOffset.
                March march = marches[Mathf.Max((row - rowOffset), 0)];
                TableViewMarchItemController controller = null;
                if (marchItemControllers.TryGetValue(march.objectId, out controller)) {
                    height += (controller.detailedContentContainer.transform as RectTransform).rect.height;
                }
            }
		}
		return height;
	}

	/// <summary>
	/// Each row type reuses a cell by its prefab's reuse identifier, or instantiates the prefab and
	/// copies its name. Row 0 is set up for offensive or defensive, and row 1 gets a localized
	/// header.
	/// </summary>
	public TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
		TableViewCell cell = null;
		if (row == 0) {
			cell = tableView.GetReusableCell(targetItemPrefab.reuseIdentifier) as TroopActivityDialogMarchTargetItemController;
			if (cell == null) {
				cell = Instantiate(targetItemPrefab);
				cell.name = targetItemPrefab.name;
			}
            if (isOffensive) {
                (cell as TroopActivityDialogMarchTargetItemController).SetupOffensive(originalCombatActivity, this);
            } else {
                (cell as TroopActivityDialogMarchTargetItemController).SetupDefensive(defendingSite, this);
            }
		} else if (row == 1) {
			cell = tableView.GetReusableCell(tableHeaderPrefab.reuseIdentifier) as TroopActivityDialogMarchViewTableHeaderController;
			if (cell == null) {
				cell = Instantiate(tableHeaderPrefab);
                cell.name = tableHeaderPrefab.name;
            }
			string text = new LocalizedString("Participants");
			if (!isOffensive) {
                text = new LocalizedString("Currently Defending");
            }
			(cell as TroopActivityDialogMarchViewTableHeaderController).Setup(text);
        } else if (isDefendButtonActive && row == 2) {
            cell = tableView.GetReusableCell(defendButtonPrefab.reuseIdentifier) as TroopActivityDialogMarchViewDefendButtonItemController;
			if (cell == null) {
				cell = Instantiate(defendButtonPrefab);
                cell.name = defendButtonPrefab.name;
            }

            ButtonStyleController button = (cell as TroopActivityDialogMarchViewDefendButtonItemController).defendButton;
            // The unactionable action runs when the button is tapped while Actionable is false,
            // showing the capacity or finished alert.
            button.Actionable = isDefendButtonActionable;
            button.SetUnactionableAction(OnDefendNotActionable);
            (cell as TroopActivityDialogMarchViewDefendButtonItemController).Setup(this);
        } else {
			cell = tableView.GetReusableCell(marchItemPrefab.reuseIdentifier) as TableViewMarchItemController;
			if (cell == null) {
				cell = Instantiate(marchItemPrefab) as TableViewMarchItemController;
                cell.name = marchItemPrefab.name;
            }
			// Maps the row to marches[row - rowOffset]. The cell is cached by march objectId so
			// height queries can read its detail container.
			March march = marches[Mathf.Max((row - rowOffset), 0)];
            if (marchItemControllers.ContainsKey(march.objectId))
            {
                // The latest cell drawn for a march replaces the earlier entry.
                marchItemControllers[march.objectId] = cell as TableViewMarchItemController;
            }
            else
            {
                marchItemControllers.Add(march.objectId, cell as TableViewMarchItemController);
            }
			(cell as TableViewMarchItemController).Setup(march, this, row, IsExpanded(row));
		}
		return cell;
	}

	/// <summary>
	/// Reloads the table only when no cached cell is animating. Otherwise it retries by name after
	/// 0.5 s, and CancelInvoke keeps at most one retry pending.
	/// </summary>
	private void UpdateData() {
		CancelInvoke("UpdateData");
		if (tableView == null) {
			return;
		}
		var updateRequired = false;
        // look if any of animation going on
		foreach (var controller in marchItemControllers.Values) {

			// see if it's currently animating
			if (controller.IsAnimating())
            {
				updateRequired = true;
                break;
			}
        }
		if (updateRequired) {
			Invoke("UpdateData", 0.5f);
		} else {
			tableView.ReloadData();
		}
	}

	/// <summary>
	/// Implement ITableViewExpansionStateDelegate methods
	/// </summary>

	public TableView GetTableView() {
		return tableView;
	}

	public bool IsExpanded(int row) {
		return ExpandedRows.Contains(row);
	}

	/// <summary>
	/// The HashSet ignores duplicate adds and removals of absent rows.
	/// </summary>
	public void SetExpanded(int row, bool expanded) {
		if (expanded) {
			ExpandedRows.Add(row);
		} else {
			ExpandedRows.Remove(row);
		}
    }

    /// <summary>
    /// The rally setup dialog opens only if PreMarchCheck passes. A target of site type USER_CITY
    /// first goes through the shield confirmation.
    /// </summary>
    public void OnJoinClicked() {
        var confirmEntryOfRally = new System.Action(() => {
            if (KrakenUtility.PreMarchCheck()) {
                KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.ACTIVITY, rallyActivity, MarchType.USER_RALLY_JOIN);
            }
        });

        if (originalCombatActivity.siteSiteType == SiteType.USER_CITY) {
            KrakenUtility.ConfirmIfShielded(new LocalizedString("Rally"), confirmEntryOfRally);
        } else {
            confirmEntryOfRally();
        }
	}

	/// <summary>
	/// Recalls the user's first offensive-static march aimed at this combat. On success it stops
	/// the activity indicator and closes the dialog; failures use the default handler.
	/// </summary>
	public void OnCancelClicked() {
        March marchToCancel = null;
        foreach (March march in Singleton<RealmStore>.Instance.userMarches.Values) {
            if (march.marchType == MarchType.USER_OFFENSIVE_STATIC && march.targetActivityId != null && march.targetActivityId == originalCombatActivity.objectId) {
                marchToCancel = march;
                break;
            }
        }
        if (marchToCancel != null) {
            WorldService.RecallUserMarchCall(gameObject, marchToCancel, data => {
                ActivityIndicatorController.StopActivityIndicator(gameObject);
                OnBack();
            }, KrakenUtility.GetDefaultFailureCallback(gameObject)
            );
        } else {
            Debug.LogError("Cancel button shouldn't have been shown to you!");
       }
	}

    /// <summary>
    /// Always asks for shield confirmation. defendingSite is read when the confirmed action runs,
    /// so a site that vanished meanwhile opens nothing.
    /// </summary>
    public void OnDefendClicked() {
        var openSetupDefenseDialog = new System.Action(() => {
            if (defendingSite != null && KrakenUtility.PreMarchCheck()) {
                KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, defendingSite, MarchType.USER_DEFENSIVE);
            }
        });

        KrakenUtility.ConfirmIfShielded(new LocalizedString("Defend"), openSetupDefenseDialog);
    }

    /// <summary>
    /// Speeds up the initiator march through the inherited SpeedupMarch.
    /// </summary>
    public void OnSpeedupClicked()
    {
        if (initiatorMarch != null)
        {
            SpeedupMarch(initiatorMarch);
        }
        else
        {
            Debug.LogError("devAlpha - TroopActivityRallyInfoDialogController - OnSpeedupClicked - initiatorMarch for combat: " + combatActivity.objectId + " is null. shouldn't happen");
        }
    }

    /// <summary>
    /// Picks the alert text using the same combatActivity check that made the defend button
    /// unactionable.
    /// </summary>
    private void OnDefendNotActionable() {
        string noticeText = new LocalizedString("Capacity Exceeded!");
        string bodyText = new LocalizedString("The clan member cannot receive any more reinforcements!");

        if (combatActivity == null) {
            noticeText = new LocalizedString("Rally already finished!");
            bodyText = new LocalizedString("You cannot defend this user for this rally anymore.");
        }

        KrakenScreenController.Instance.ShowAlertModal(noticeText, bodyText, null, null, null);
    } 
}
