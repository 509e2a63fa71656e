/*
 * Base dialog for a scout, combat or gathering report that works out the map spot the report
 * concerns and offers to go to that spot or attack it. The spot comes from whichever report is
 * set, checked in the order scout, combat, gathering. SetUpSite looks up the site at that spot
 * and, if the realm store lacks it, requests world state; subclasses react through OnSiteUpdate.
 * An attack click that arrives before the site is loaded shows an activity indicator and is
 * replayed once loading succeeds. OnPop clears the report and all site state.
 */
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using System.Collections;
using UnityEngine;

public class CombatReportDialogController : KrakenDialogController
{
    [Header("AlertDialogPictures")]
    public Sprite EnemyFledDialogPicture;
    public Sprite EnemyShieldedDialogPicture;

    protected Site site;
	private Spot _spot;
	private bool siteLoading;
	private bool siteLoaded;
	private bool attackClicked;
	/**
	 * Properties and Variables
	 */

	public int userId
	{
		get
		{
			return UserStore.Instance.gameUser.userId;
		}
	}

    public int? groupId
    {
        get
        {
            return GroupStore.Instance.groupId;
        }
    }

	public Notice notice {
		get;
		protected set;
	}

	public new ScoutResult scout
	{
		get;
		protected set;
	}

	public new ResourceGathering gathering
	{
		get;
		protected set;
	}

	public new Combat combat
	{
		get;
		protected set;
	}

	public ProcessedCombatData processedCombatData
	{
		get;
		protected set;
	}

	/// <summary>
	/// A site counts as valid only while it still has the spot's type and object id, so a different
	/// object now standing at the same coordinates fails.
	/// </summary>
	protected bool siteValid 
	{
		get
		{
			Spot _spot = this.spot;
			return site != null && site.siteType == _spot.type && site.objectId == _spot.id;
		}
	}

    protected bool siteAttackable
    {
        get
        {
            return siteValid && !site.isShielded;
        }
    }

	/// <summary>
	/// Rebuilt on every read from the current report fields rather than cached.
	/// </summary>
	protected Spot spot
	{
		get 
		{
			if (scout != null) 
				_spot = new Spot(scout);
			else if (combat != null)
				_spot = new Spot(combat);
			else
				_spot = new Spot(gathering);

			return _spot;
		}
	}

	protected bool IsAttacker 
	{
		get
		{
			// processedCombatData is read only when combat is set; for scout and gathering reports
			// this is false.
			return combat != null && processedCombatData.userSide == CombatSide.ATTACKER;
		}
	}
	
	protected bool IsSuccess 
	{
		get
		{
			// Success means the user's side won: an attacker needs attackerSuccess true, a
			// defender needs it false. Example: a defender with attackerSuccess false gives false
			// == false, which is true.
			return combat != null && IsAttacker == combat.attackerSuccess;
		}
	}

	protected bool ShowEnemyStats
	{
		get
		{
			// Enemy stats show only if some of the user's troops survived, and never when the user
			// attacked and the result was PVP_SHIELD or PVP_TELEPORT.
			return combat != null 
					&& UserCollection.all.troopSurvivedCount > 0
					&& !(IsAttacker && (combat.result == CombatResult.PVP_SHIELD || combat.result == CombatResult.PVP_TELEPORT));
		}
	}

	protected CombatSideCollection UserCollection
	{
		get
		{
            if (combat != null)
                return IsAttacker ? processedCombatData.attacker : processedCombatData.defender;
            return null;
		}
	}
	
	protected CombatSideCollection EnemyCollection
	{
		get
        {
            if (combat != null)
                return IsAttacker ? processedCombatData.defender : processedCombatData.attacker;
            return null;
		}
	}

	/// <summary>
	/// The flags are reset first so a pending attack click or loading state from earlier use does
	/// not carry over.
	/// </summary>
	protected void SetUpSite()
	{
		siteLoading = false;
		siteLoaded = false;
		attackClicked = false;
		UpdateSite();
	}

	protected virtual void OnSiteUpdate()
	{
	}

	public override void OnPop()
	{
		// Records the notice as the last closed one before dropping it.
		if (notice != null) 
		{
			Singleton<NoticeStore>.Instance.SetLastClosedId(notice.id);
			notice = null;
		}

		scout = null;
		gathering = null;
		combat = null;
		processedCombatData = null;
		site = null;
		siteLoaded = false;
		siteLoading = false;
		attackClicked = false;

		base.OnPop ();
	}

	public virtual void OnShareButtonClicked()
	{
	}

    public void OnGotoButtonClicked()
    {
        SingletonBehaviour<CoroutineRunner>.Instance.StartCoroutine(GotoAndShowDialog, null);
    }

    public void OnAttackButtonClicked()
    {
        // The click is remembered in attackClicked, and UpdateSite's success callback calls this
        // method again, which then takes the loaded branch.
        if (!siteLoaded)
        {
            // site not loaded, cannot continue
            Logging.LogError("OnAttackButtonClicked: site not loaded yet");
            ActivityIndicatorController.StartActivityIndicator(gameObject, true);
            attackClicked = true;
            UpdateSite();
        }
        else
        {
            // A loaded site that no longer matches the spot is handled as if no site were there.
            if (siteValid)
            {
                OnAttackButtonClicked(site);
            }
            else
            {
                OnAttackButtonClicked(null);
            }

            attackClicked = false;
        }
    }

	private void UpdateSite()
	{
		// Stops a second world-state request from starting while one is still pending.
		if (siteLoading)
		{
			return;
		}

		Spot _spot = this.spot;
        // The realm store is tried first; only a miss there leads to a request by coordinates.
        site = RealmStore.Instance.GetSiteAt(_spot.x, _spot.y);

        if (site != null)
		{
			siteLoaded = true;
			OnSiteUpdate();
		}
		else
		{
			siteLoading = true;
            int segmentId = RealmStore.Instance.CurrentWorld.GetSegmentId(_spot.x, _spot.y, false);
			// On success the site is read again from the realm store and may still be null;
			// siteLoaded is set either way, so a replayed or later attack click takes the
			// null-site path.
			WorldManager.GetWorldStateByCoordinates(_spot.x, _spot.y, false, data => 
			{
                site = RealmStore.Instance.GetSiteAt(_spot.x, _spot.y);
				OnSiteUpdate();
				siteLoading = false;

				siteLoaded = true;
				if (attackClicked)
				{
					OnAttackButtonClicked();
				}
			}, KrakenUtility.GetDefaultFailureCallback(null, (data, message) => 
			{
                // On failure the pending click is dropped and siteLoaded stays false, so the next
                // attack click starts a new request.
                Logging.LogError("Error when polling world state: " + message);
				siteLoading = false;
				attackClicked = false;
			}), false);
		}
	}

    private IEnumerator GotoAndShowDialog()
    {
        // Spot, site and siteLoaded are captured up front so that later changes to the fields,
        // such as OnPop clearing them, do not affect this coroutine across its yields.
        Spot _spot = spot;
        Site site = this.site;
        bool siteLoaded = this.siteLoaded;

        NavigationController nav = NavigationController.Instance;
        Coroutine navigationCoroutine = nav.NavigateToRealm();

        // Go to battlefield view
        if (navigationCoroutine != null || nav.inRealmView)
        {
            // If navigation was in progress wait till finished
            if (navigationCoroutine != null) yield return navigationCoroutine;

            // Yield now to ensure object has been placed in object pool and reset its
            // click state from previous interactions or we may run into problems opening
            // the dialogs
            yield return new WaitForEndOfFrame();

            // Center camera
            nav.realmCameraController.CenterAt(_spot.x, _spot.y, RealmHelper.OBJECT_ONSCREEN_OFFSET);

            // Hide all screens
            KrakenScreenController.Instance.HideAll();

            // Without a loaded site, the camera is centred and screens hidden, but no realm menu
            // opens.
            if (!siteLoaded) yield break;

            // Find and emulate 'click' on the realm object
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            RealmController realmController = RealmController.Instance;
            KrakenScreenController krakenScreenController = KrakenScreenController.Instance;

            if (site != null)
            {
                krakenScreenController.ShowRealmMenu(site);
            }
            else
            {
                // With no site object, the menu opens for the layout tile at the spot, if one
                // exists there.
                RealmLayoutTileController controller = realmController.layoutController.GetTileController(_spot.x, _spot.y);
                if (controller != null)
                    krakenScreenController.ShowRealmMenu(controller);
            }
        }
    }

    private void OnAttackButtonClicked(Site site)
    {
        SiteType? siteType = null;
        if (site != null)
            siteType = site.siteType;

        if (UnfoldingService.ShowMissingMarchUnfoldingModal(MarchType.USER_OFFENSIVE_STATIC, siteType))
            return;

        if (site == null)
        {
            KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("The Enemy Has Fled!"), new LocalizedString("Bah! The enemy ran away.\nHunt those cowards down! Or don't... doesn't matter to me. I'm hungry."), EnemyFledDialogPicture);
        }
        else if (site.isShielded)
        {
            KrakenScreenController.Instance.ShowAlertModal(new LocalizedString("The Enemy Is Shielded!"), new LocalizedString("You cannot attack a shielded target. You’ll have to try again later."), EnemyShieldedDialogPicture);
        }
        else
        {
            // The march setup dialog opens only when both the hero check and the pre-march check
            // pass.
            if (KrakenUtility.CheckMarchHero() && KrakenUtility.PreMarchCheck())
            {
                KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, site, MarchType.USER_OFFENSIVE_STATIC);
			}
		}
	}
}
