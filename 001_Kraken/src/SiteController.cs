/*
 * Keeps one map site's scene object in step with its site model from RealmStore. Setup subscribes
 * to the site's key and passes each new model through UpdateModel, which moves the object, plays
 * teleport effects, loads the building sprite or wonder, refreshes the shield and damage state,
 * and manages PVE defenders. Background asset callbacks compare the level and type they captured
 * with displayedSiteLevel and displayedSiteType, so a load that finishes after a newer model
 * arrived is ignored. Delayed work (state expiry, teleport finish, PVE respawn) is scheduled with
 * Unity Invoke by method name and cancelled by the same names. Destroy unsubscribes, clears
 * characters and resets cached display values so the pooled object can serve another site.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JALMELIO;
using JALMELIO.Extension;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class SiteController : PoolableObject, IClickListener
{
    //--- Inspector fields, configurations
    public SpriteRenderer buildingSprite;       //	The sprite holder for the building
    public GameObject buildingPivot;            //	The pivot for the building. Used as the root for shields, visuals etc.
    public Transform UIPivot;                   //	The pivot for buildings UI
    public Transform stateContainer;            //  The state holder object.
    public GameObject damageState;              //  The damage state.
    public GameObject shieldState;              //  The shield state
    public GameObject teleportState;            //  The teleport state
    public ParticleSystem teleportParticleSystem; // The teleport particle
    public Transform characterContainer;        //	The container for characters in combat, defending or guarding.
    public Transform titanContainer;            //	The container for elite character in combat, defending or guarding.
    public Transform wonderContainer;            //	The container for wonders.

    //--- Public properties
    public RealmTitanController titan { get; private set; }     //	The elite character
    public RealmWonderController wonder { get; private set; }     //	The wonder object
    public Site site { get; private set; }                      //	The site model


    //--- Private fields
    private bool isSpawned = false;
    /// <summary>
    /// Set while a titan prefab load is pending, so OnActivityUpdate calling SpawnElite again does
    /// not start a second load.
    /// </summary>
    private bool isEliteLoading = false;

    //--- Defensive Characters
    public readonly List<RealmDragonController> defensiveDragons = new List<RealmDragonController>();	//	List of dragons defending the site
    public readonly List<RealmCharacterController> defensiveTroops = new List<RealmCharacterController>();  //	List of troops defending the site
    public readonly float[] SpawnAngles = RealmHelper.CalculateCharacterAngles(RealmHelper.CHARACTER_COUNT);

    /// <summary>
    /// Indexes the angles by the current troop count, wrapping with modulo. For example, if
    /// SpawnAngles held 4 angles and 2 troops were present, index 2 is used; with 6 troops, 6 % 4 =
    /// 2 again.
    /// </summary>
    public float NextCharacterAngle { get { return SpawnAngles[defensiveTroops.Count % SpawnAngles.Length]; } }

    //Cached values to determine if the site is already changed
    private int displayedSiteType = -1;
    private int displayedSiteLevel = -1;
    //This time lets us determine if the boss defender should wait for collider expiry and respawn
    public static readonly float DEFENDER_RESPAWN_THRESHOLD = 2.5f;
    //The building animator
    Animator buildingAnimator;

    //Teleport controls
    public static readonly double TELEPORT_MAX_DURATION = 10;
    /// <summary>
    /// True from either StartTeleport method until ClearTeleportState. While it is set, UpdateModel
    /// does not move the object and UpdateState does not send the idle trigger.
    /// </summary>
    bool isTeleporting = false;

    //The Audio holder. Should be on both actor and buildingPivot holder.
    AudioEmitter audioEmitter;

    AssetStore assetStore
    {
        get { return AssetStore.Instance; }
    }

    void Start()
    {
        // Can be null when the component is absent, which is why the teleport methods check it
        // before playing sounds.
        audioEmitter = GetComponent<AudioEmitter>();
    }

    //--- Methods
    void UpdateModel(Site site)
    {
        // A null previous model marks the first update since Setup or Destroy; in that case every
        // async update below runs.
        Site beforesite = this.site;
        this.site = site;

        //--- Current updates (No async operation)
        if (buildingAnimator == null)
        {
            // Cached lazily here because the teleport and state methods below use it.
            buildingAnimator = buildingPivot.GetComponent<Animator>();
        }

        // A different object now occupies this key, so defenders, the wonder, a pending state
        // timer and any running teleport belonging to the old object are removed.
        if (beforesite != null && (beforesite.objectType != site.objectType || beforesite.objectId != site.objectId))
        {
            CancelInvoke("UpdateState");
            ClearCharacters();
            ClearWonder();

            if (isTeleporting)
            {
                ClearTeleportState();
            }
        }

        // A city that changed tiles plays the disappear animation. The new position is applied
        // later in OnFinishTeleportDisappear, not here.
        if (beforesite != null && (beforesite.x != site.x || beforesite.y != site.y) && site.siteType == SiteType.USER_CITY)
        {
            StartTeleportDisappear();
        }
        else
        {
            // During a teleport, the teleport sequence applies the position itself when it
            // finishes.
            if (!isTeleporting)
            {
                UpdateLocation();
            }
        }

        if (!isSpawned && site.siteType == SiteType.USER_CITY && site.state != null && site.state == (int)SiteState.TELEPORT && site.stateExpiryTime != null)
        {
            var currentServerTimestamp = BaseUtility.DatetimeToTimestamp(Singleton<TimeSyncStore>.Instance.CurrentServerTime);
            // Abs counts an expiry up to 5 s on either side. For example, with expiry 1000 and now
            // 1003, delta is 3, so the appear animation plays; at now 1008, delta is 8 and the
            // building is simply shown in place.
            var deltaTime = Math.Abs(currentServerTimestamp - (int)site.stateExpiryTime);

            if (deltaTime < 5)
            {
                bool spawnJumpoutCasting = false;
                // Looks for a casting march that starts on this exact tile and has this size
                // value; if one is found, the appear animation is skipped.
                var marches = Singleton<RealmStore>.Instance.marchesBySource.GetValueOrDefault(site.key);

                if (marches != null)
                {
                    foreach (var march in marches.Values)
                    {
                        if (march != null && march.marchType == MarchType.USER_CASTING && march.size == 1901000001 && march.sourceX == site.x && march.sourceY == site.y)
                        {
                            spawnJumpoutCasting = true;
                            break;
                        }
                    }
                }

                if (!spawnJumpoutCasting)
                {
                    StartTeleportAppear();
                }
            }
        }

        // Set after the teleport check so that check runs only on the first update.
        isSpawned = true;

        //--- Async Updates
        if (beforesite == null || ((site.siteType == SiteType.USER_CITY || site.siteType == SiteType.RESOURCE_NODE) && (site.level != beforesite.level)))
        {
            UpdateBuilding();
        }

        // Reschedules the state timer and visuals when the state or its expiry changes.
        if (beforesite == null || site.state != beforesite.state || site.stateExpiryTime != beforesite.stateExpiryTime)
        {
            UpdateState();
        }

        // Calling OnActivityUpdate once right after registering shows the current defenders and
        // elite without waiting for the next activity change.
        Singleton<RealmStore>.Instance.activities.Observe(OnActivityUpdate);
        OnActivityUpdate();
    }

    private static string CreateSiteName(Site site)
    {
        // Builds text such as "Site <type> <objectId> <name>". The 32 is only the initial
        // capacity.
        StringBuilder stringBuilder = new StringBuilder(32);

        stringBuilder.Append("Site ");
        stringBuilder.Append(site.siteType.ToStringCached());
        stringBuilder.Append(" ");
        stringBuilder.Append(site.objectId);
        stringBuilder.Append(" ");
        stringBuilder.Append(site.name);

        return stringBuilder.ToString();
    }

    public void Setup(Site site)
    {
        // Subscribes before the first UpdateModel so later changes to this key arrive through
        // OnSiteUpdate.
        Singleton<RealmStore>.Instance.sites.ObserveKey(site.key, OnSiteUpdate);
        UpdateModel(site);
    }

    public void Deactivate(bool force)
    {
        // force skips the teleport and ownership checks and always destroys.
        if (force)
        {
            Destroy();
        }
        else
        {
            Site lastSite = Singleton<RealmStore>.Instance.lastSites.GetValueOrDefault(site.key);

            if (lastSite != null && lastSite.state != null && (int)lastSite.state == (int)SiteState.TELEPORT && lastSite.stateExpiryTime != null)
            {
                double remainingTeleportTime = Singleton<TimeSyncStore>.Instance.TimeRemained((int)lastSite.stateExpiryTime).TotalSeconds;

                // The site is treated as just teleported away if its expiry passed less than
                // TELEPORT_MAX_DURATION ago. For example, -4 plays the disappear animation and
                // then destroys; -12 or +3 falls through to the ownership check.
                if (remainingTeleportTime < 0 && remainingTeleportTime > -TELEPORT_MAX_DURATION)
                {
                    StartTeleportDisappear(true);
                }
                else if (site.ownerUserId != UserStore.Instance.gameUser.userId || site.ownerUserId == null)
                {
                    Destroy();
                }
            }
            else if (site.ownerUserId != UserStore.Instance.gameUser.userId || site.ownerUserId == null)
            {
                Destroy();
            }
        }
    }

    public void OnSiteUpdate(Site oldValue, Site newValue)
    {
        // While paused, changes are ignored entirely and the subscription stays in place.
        if (Singleton<RealmStore>.Instance.Paused)
        {
            return;
        }

        // A null new value means the site was removed from the store.
        if (newValue == null)
        {
            // The key is copied first because Destroy sets site to null.
            RealmKey key = site.key;

            Singleton<RealmStore>.Instance.sites.RemoveObservationOnKey(key, OnSiteUpdate);
            SingletonBehaviour<RealmController>.Instance.propLayoutController.SetTileOccupied(site.x, site.y, false);

            Site lastSite = Singleton<RealmStore>.Instance.lastSites.GetValueOrDefault(site.key);

            if (lastSite != null && lastSite.state != null && (int)lastSite.state == (int)SiteState.TELEPORT && lastSite.stateExpiryTime != null)
            {
                double remainingTeleportTime = Singleton<TimeSyncStore>.Instance.TimeRemained((int)lastSite.stateExpiryTime).TotalSeconds;

                if (remainingTeleportTime < 0 && remainingTeleportTime > -TELEPORT_MAX_DURATION)
                {
                    StartTeleportDisappear(true);
                }
                else
                {
                    Destroy();
                }
            }
            else
            {
                // Falls back to the current model when no previous model was stored.
                lastSite = lastSite ?? site;

                // Only WORLD_PVE sites survive removal, and only while a combat activity
                // controller is attached to their key.
                if (lastSite == null || lastSite.siteType != SiteType.WORLD_PVE)
                {
                    Destroy();
                }
                else
                {
                    bool existsCombatActivity = false;
                    Dictionary<RealmKey, ActivityController> activityControllers = SingletonBehaviour<RealmController>.Instance.activityControllersBySite.GetValueOrNull(key);

                    if (activityControllers != null)
                    {
                        foreach (var activityController in activityControllers.Values)
                        {
                            CombatActivityController combatActivity = activityController as CombatActivityController;

                            if (combatActivity == null)
                            {
                                continue;
                            }

                            existsCombatActivity = true;
                        }
                    }

                    bool resumedFromPause = !Singleton<RealmStore>.Instance.Paused && Singleton<RealmStore>.Instance.PausedValueChanged;

                    // The site is destroyed when no combat controller exists, or right after a
                    // pause ended.
                    if (!existsCombatActivity || resumedFromPause)
                    {
                        Destroy();
                    }
                }
            }
        }
        else
        {
            UpdateModel(newValue);
        }
    }

    public void OnActivityUpdate()
    {
        if (Singleton<RealmStore>.Instance.Paused)
        {
            return;
        }

        // Only PVE sites with a known level manage defenders here; UpdatePveCharacters relies on
        // that level being non-null.
        if (site != null && site.siteType == SiteType.WORLD_PVE && site.level != null)
        {
            // Each flag starts true. runOut clears when any combat activity has started.
            // activitiesCompleted clears when a combat controller is ending. finishedAllActivities
            // clears when any combat controller exists at all.
            var runOut = true;
            var activitiesCompleted = true;
            var finishedAllActivities = true;
            var activitiesBySite = Singleton<RealmStore>.Instance.activitiesBySite.GetValueOrNull(site.key);

            if (activitiesBySite != null)
            {
                foreach (var activity in activitiesBySite.Values)
                {
                    if (activity.activityType != ActivityType.COMBAT)
                    {
                        continue;
                    }

                    if (activity.IsStarted)
                    {
                        runOut = false;
                    }
                }
            }

            var activityControllers = SingletonBehaviour<RealmController>.Instance.activityControllersBySite.GetValueOrNull(site.key);

            if (activityControllers != null)
            {
                foreach (var activityController in activityControllers.Values)
                {
                    if (activityController.activity.activityType != ActivityType.COMBAT)
                    {
                        continue;
                    }

                    // An ending controller does not clear runOut; it only delays the respawn
                    // below.
                    if (activityController.IsActivityEnding)
                    {
                        activitiesCompleted = false;
                    }
                    else if (activityController.activity.IsStarted)
                    {
                        runOut = false;
                    }

                    finishedAllActivities = false;
                }
            }

            // Refills defenders only when slots are free and no combat is running.
            if (defensiveTroops.Count < RealmHelper.CHARACTER_COUNT && runOut)
            {
                if (activitiesCompleted)
                {
                    UpdatePveCharacters(true);
                }
                else
                {
                    // Goes through the parameterless overload because Invoke by name cannot pass
                    // arguments. Troops then walk in with Spawn instead of appearing in place.
                    Invoke("UpdatePveCharacters", CombatActivityController.COMBAT_COMPLETION_DELAY_WIN + 2f);
                }
            }

            // With no combat controllers left, the defender circles go back to neutral.
            if (finishedAllActivities)
            {
                OnUntargetedInCombat();
            }

            // Elite PVE sites show a titan; all other sites remove any titan.
            if (site.pve != null && site.pve.isElite)
            {
                SpawnElite();
            }
            else
            {
                ClearElite();
            }
        }
    }

    /// <summary>
    /// destroy chooses whether the object reappears at its new location or is removed once the
    /// particles finish.
    /// </summary>
    public void StartTeleportDisappear(bool destroy = false)
    {
        isTeleporting = true;

        teleportState.SetActive(true);

        teleportParticleSystem.gameObject.SetActive(true);
        teleportParticleSystem.Clear();
        teleportParticleSystem.Play();

        buildingAnimator.SetTrigger("TriggerDisappear");

        if (destroy)
        {
            // Cancelling before Invoke leaves at most one pending finish callback when this is
            // called repeatedly.
            CancelInvoke("OnFinishTeleportDisappearDestroy");
            Invoke("OnFinishTeleportDisappearDestroy", teleportParticleSystem.duration);
        }
        else
        {
            CancelInvoke("OnFinishTeleportDisappear");
            Invoke("OnFinishTeleportDisappear", teleportParticleSystem.duration);
        }
        
        if(audioEmitter != null)
        {
            // The "own" sound plays only when the owner matches the current user and is not null.
            if (site.ownerUserId == UserStore.Instance.gameUser.userId && site.ownerUserId != null)
                audioEmitter.PlayEvent("animation.realm.teleport.disappear.own");
            else
                audioEmitter.PlayEvent("animation.realm.teleport.disappear.other");
        }

    }

    void OnFinishTeleportDisappear()
    {
        // Destroy may have cleared site in the meantime; if so, nothing happens.
        if (site != null)
        {
            teleportParticleSystem.Clear();
            // Applies the model's new coordinates between the disappear and appear animations.
            UpdateLocation();
            StartTeleportAppear();
        }
    }

    /// <summary>
    /// Used when the site is removed during a teleport: the effects are reset, then the object is
    /// destroyed.
    /// </summary>
    void OnFinishTeleportDisappearDestroy()
    {
        ClearTeleportState();
        Destroy();
    }

    public void StartTeleportAppear()
    {
        isTeleporting = true;

        teleportState.SetActive(true);

        teleportParticleSystem.gameObject.SetActive(true);
        teleportParticleSystem.Clear();
        teleportParticleSystem.Play();

        buildingAnimator.SetTrigger("TriggerAppear");

        CancelInvoke("OnFinishTeleportAppear");
        // Ends the teleport after the same particle duration that the disappear phase uses.
        Invoke("OnFinishTeleportAppear", teleportParticleSystem.duration);

        if (audioEmitter != null)
        {
            if (site.ownerUserId == UserStore.Instance.gameUser.userId && site.ownerUserId != null)
                audioEmitter.PlayEvent("animation.realm.teleport.appear.own");
            else
                audioEmitter.PlayEvent("animation.realm.teleport.appear.other");
        }


        SingletonBehaviour<RealmController>.Instance.UpdateSiteCanvas(site);
    }

    void OnFinishTeleportAppear()
    {
        ClearTeleportState();
    }

    /// <summary>
    /// Ends either teleport phase. Cancelling all three finish callbacks keeps a stale one from
    /// restarting an animation or destroying the object later.
    /// </summary>
    void ClearTeleportState()
    {
        isTeleporting = false;

        teleportParticleSystem.gameObject.SetActive(false);
        teleportParticleSystem.Clear();
        teleportState.gameObject.SetActive(false);

        // Restores unit scale on the pivot before returning the animator to idle.
        buildingPivot.transform.localScale = Vector3.one;

        buildingAnimator.SetTrigger("TriggerIdle");

        CancelInvoke("OnFinishTeleportAppear");
        CancelInvoke("OnFinishTeleportDisappear");
        CancelInvoke("OnFinishTeleportDisappearDestroy");
    }

    void UpdateLocation()
    {
        // The +0.5 puts the object at the centre of the tile. For example, x = 3 gives 3.5 ×
        // TILE_SIZE.
        float globalX = RealmLayoutTileController.TILE_SIZE * (site.x + 0.5f);
        float globalY = RealmLayoutTileController.TILE_SIZE * (site.y + 0.5f);

        transform.localPosition = new Vector3(globalX, globalY, 0);
    }

    void UpdateBuilding()
    {
        // A null or 0 level shows the level 1 asset; level 5 stays 5.
        int level = site.level != null && site.level != 0 ? (int)site.level : 1;
        int type = (int)site.siteType;

        // Wonder sites instantiate a RealmWonderController prefab under wonderContainer instead of
        // setting the sprite.
        if (site.wonder != null)
        {
            // If the same level and type are already shown, only the tiles are refreshed.
            if (level == displayedSiteLevel && type == displayedSiteType && wonder != null)
            {
                SingletonBehaviour<RealmController>.Instance.layoutController.UpdateTiles(true);
            }
            else
            {
                displayedSiteLevel = level;
                displayedSiteType = type;

                // An empty asset name loads nothing, but the cache is already updated, so the same
                // level and type are not retried until one of them changes.
                string assetName = AssetStore.Instance.GetAssetName(AssetChannel.RealmBuilding, type, level);

                if (!string.IsNullOrEmpty(assetName))
                {
                    assetStore.GetAssetInBackground<RealmWonderController>(this, assetName, prefab =>
                    {
                        // Example: level 3 is requested, then level 4 arrives before the load
                        // finishes. The level 3 callback sees displayedSiteLevel 4 and does
                        // nothing.
                        if (level == displayedSiteLevel && type == displayedSiteType)
                        {
                            wonder = UnityEngine.Object.Instantiate(prefab);
                            wonder.transform.SetParent(wonderContainer, false);

                            SingletonBehaviour<RealmController>.Instance.layoutController.UpdateTiles(true);
                        }
                    });
                }
            }
        }
        else if (level == displayedSiteLevel && type == displayedSiteType && buildingSprite.sprite != null)
        {
        }
        else
        {
            displayedSiteLevel = level;
            displayedSiteType = type;

            string assetName = AssetStore.Instance.GetAssetName(AssetChannel.RealmBuilding, type, level);

            if (!string.IsNullOrEmpty(assetName))
            {
                AssetStore.Instance.GetAssetInBackground<Sprite>(this, assetName, sprite =>
                {
                    if (level == displayedSiteLevel && type == displayedSiteType)
                    {
                        buildingSprite.sprite = sprite;
                    }
                });
            }
        }
        // The sorting order is set on every call, including when nothing was reloaded.
        GetComponent<LayeredRendererGroup>().sortingOrder = RealmHelper.GetObjectBaseSortingOrder();
    }

    void UpdateState()
    {
        if (site == null)
        {
            return;
        }

        // A null state matches neither comparison, so both the shield and damage visuals are
        // hidden.
        var activeState = site.ActiveState;

        shieldState.SetActive(activeState == (int)SiteState.SHIELD);
        damageState.SetActive(activeState == (int)SiteState.DAMAGED);

        if (activeState != null && site.stateExpiryTime != null)
        {
            // Keeps a single pending UpdateState, rescheduled for the new expiry.
            CancelInvoke("UpdateState");

            DateTime endTime = BaseUtility.TimestampToDateTime((double)site.stateExpiryTime);
            float delay = (float)(endTime - Singleton<TimeSyncStore>.Instance.CurrentServerTime).TotalSeconds;

            // Rounding up makes the recheck run just after expiry. For example, 10.2 s ahead gives
            // an Invoke in 11 s.
            Invoke("UpdateState", Mathf.Ceil(delay));
        }

        // Idle is triggered only outside a teleport, so a teleport animation is not cut short.
        if (activeState == null && !isTeleporting)
        {
            buildingAnimator.SetTrigger("TriggerIdle");
        }


        //We hide the troops when they are taking damage or when the site has a shield
        if (site != null && site.siteType == SiteType.WORLD_PVE && defensiveTroops.Count > 0)
        {
            // Defenders are removed while the site is damaged or shielded; OnActivityUpdate
            // refills them later.
            if (activeState == (int)SiteState.DAMAGED || activeState == (int)SiteState.SHIELD)
            {
                ClearCharacters();
            }
        }
    }

    /// <summary>
    /// Parameterless entry point for the Invoke in OnActivityUpdate, which can only call methods
    /// without arguments.
    /// </summary>
    void UpdatePveCharacters()
    {
        UpdatePveCharacters(false);
    }

    void UpdatePveCharacters(bool immediate)
    {
        if (defensiveTroops.Count >= RealmHelper.CHARACTER_COUNT)
        {
            return;
        }

        TechTreeDictionary<int, WorldPve> pves = Singleton<TechTreeStore>.Instance.techTree.pves;
        // The PVE definition is looked up by the site level, so the level must be non-null here.
        WorldPve pve = pves.GetValueOrDefault((int)site.level);

        // Elite definitions get a titan from SpawnElite instead of troops.
        if (pve == null || pve.isElite)
        {
            return;
        }

        int level = 1;
        // All new defenders share one DisplayedTroop with level 1 stats and an amount taken from
        // site.size.
        DisplayedTroop displayedTroop = new DisplayedTroop()
        {
            troopId = pve.displayedTroopId,
            level = level,
            stats = Singleton<TechTreeStore>.Instance.techTree.troops[pve.displayedTroopId].stats[level],
            amount = (ulong)site.size
        };
        // Fills only the free slots. For example, with CHARACTER_COUNT 5 and 2 troops present, 3
        // are spawned.
        int characterCount = RealmHelper.CHARACTER_COUNT - defensiveTroops.Count;

        for (int i = 0; i < characterCount; i++)
        {
            // Read before Add, so each new troop takes the angle for its own index.
            float angle = NextCharacterAngle;
            RealmTroopController character = SingletonBehaviour<RealmController>.Instance.InstantiateRealmTroop();

            character.Setup(gameObject, RealmCharacterType.Troop, CombatSide.NONE, new object[] { displayedTroop });

            character.animator.SetSortingOrder(false, RealmCharacterAnimator.ParentType.SITE);

            defensiveTroops.Add(character);

            character.transform.SetParent(characterContainer, true);

            Vector2 position = RealmHelper.CalculateCharacterPosition(RealmLayoutTileController.TILE_UPPER_CENTER, RealmLayoutTileController.TILE_LOWER_CENTER, angle, RealmHelper.PVE_CHARACTER_DISTANCE_MULTIPLIER, true);

            // immediate places the troop at its final position. Otherwise it starts at the tile's
            // upper centre and Spawn moves it outward.
            if (immediate)
            {
                character.OnSpawned(position);
            }
            else
            {
                character.transform.localPosition = RealmLayoutTileController.TILE_UPPER_CENTER;
                character.Spawn(position);
            }
        }
    }

    void ClearCharacters()
    {
        // Cancels a delayed respawn so cleared defenders are not recreated from an earlier
        // schedule.
        CancelInvoke("UpdatePveCharacters");

        foreach (RealmCharacterController character in defensiveTroops)
        {
            character.Destroy();
        }

        defensiveTroops.Clear();

        foreach (RealmDragonController dragon in defensiveDragons)
        {
            dragon.Destroy();
        }

        defensiveDragons.Clear();

        // The titan is removed along with the troops and dragons.
        ClearElite();
    }

    void ClearElite()
    {
        if (titan != null)
        {
            UnityEngine.Object.Destroy(titan.gameObject);
            titan = null;
        }
    }
    void ClearWonder()
    {
        if (wonder != null)
        {
            UnityEngine.Object.Destroy(wonder.gameObject);
            wonder = null;
        }
    }
    void SpawnElite()
    {
        if (titan == null && !isEliteLoading && site.pve != null)
        {
            // The asset comes from the PVE's displayedAsset rather than from the site type and
            // level.
            string assetName = AssetStore.GetAssetName(AssetChannel.RealmTroop, site.pve.displayedAsset);

            // A load that finishes after ClearElite still instantiates the titan. The null check
            // and the loading flag keep a second load from starting while one is pending.
            isEliteLoading = true;
            assetStore.GetAssetAsync<RealmTitanController>(this, assetName, prefab =>
            {
                isEliteLoading = false;
                // The titan is parented under titanContainer, and SetToIndentity is called on its
                // transform.
                titan = UnityEngine.Object.Instantiate(prefab);
                titan.transform.SetParent(titanContainer);
                titan.transform.SetToIndentity();
            });
        }
    }

    /// <summary>
    /// Returns the base pooling result after resetting everything, so the instance can be set up
    /// again for another site.
    /// </summary>
    public override bool Destroy()
    {
        isSpawned = false;

        if (site != null)
        {
            RealmKey key = site.key;

            // Unsubscribes while site is still set, because the key comes from it.
            Singleton<RealmStore>.Instance.sites.RemoveObservationOnKey(key, OnSiteUpdate);

            SingletonBehaviour<RealmController>.Instance.RemoveSiteController(key);

            site = null;
        }

        Singleton<RealmStore>.Instance.activities.RemoveObservation(OnActivityUpdate);

        CancelInvoke("UpdateState");

        // Called with this, the same owner object passed to GetAssetInBackground and
        // GetAssetAsync.
        assetStore.ClearQueriedAssets(this);
        isEliteLoading = false;

        buildingSprite.sprite = null;

        // Hides every child of stateContainer, whichever state it shows.
        foreach (Transform state in stateContainer)
        {
            state.gameObject.SetActive(false);
        }

        ClearCharacters();
        ClearWonder();
        if (isTeleporting)
        {
            ClearTeleportState();
        }

        // Forces the building to reload on the next Setup.
        displayedSiteType = -1;
        displayedSiteLevel = -1;

        return base.Destroy();
    }

    /// <summary>
    /// Returns true only when a site is set. The realm menu opens after navigation and camera
    /// centering finish, through nested callbacks.
    /// </summary>
    public bool OnClick()
    {
        if (site != null)
        {
            SingletonBehaviour<NavigationController>.Instance.NavigateToRealm(null, () =>
            {
                SingletonBehaviour<NavigationController>.Instance.realmCameraController.CenterAt(site, RealmHelper.OBJECT_ONSCREEN_OFFSET, true, null, () =>
                {
                    KrakenScreenController.Instance.ShowRealmMenu(site, false);
                });
            });

            return true;
        }

        return false;
    }
    /// <summary>
    /// Gives all defenders the enemy circle colour. OnUntargetedInCombat reverts it and is also
    /// called from OnActivityUpdate when no combat controllers remain.
    /// </summary>
    public void OnTargetedInCombat()
    {
        foreach (RealmTroopController character in defensiveTroops)
        {
            character.SetCircleColor(RealmHelper.OwnerColorType.ENEMY);
        }

        foreach (RealmDragonController dragon in defensiveDragons)
        {
            dragon.SetCircleColor(RealmHelper.OwnerColorType.ENEMY);
        }
    }

    public void OnUntargetedInCombat()
    {
        foreach (RealmTroopController character in defensiveTroops)
        {
            character.SetCircleColor(RealmHelper.OwnerColorType.NONE);
        }

        foreach (RealmDragonController dragon in defensiveDragons)
        {
            dragon.SetCircleColor(RealmHelper.OwnerColorType.NONE);
        }
    }

    /// <summary>
    /// Hands every defender to the combat activity, troops first and then dragons, and empties both
    /// lists so a later ClearCharacters does not destroy the characters now owned by the combat.
    /// </summary>
    public List<RealmCharacterController> HandoffCharacters(CombatActivityController combatActivity)
    {
        List<RealmCharacterController> characters = new List<RealmCharacterController>();

        // The foreach casts each entry to RealmTroopController.
        foreach (RealmTroopController character in defensiveTroops)
        {
            character.HandoffTo(combatActivity.gameObject);
            characters.Add(character);
        }

        defensiveTroops.Clear();

        foreach (RealmDragonController dragon in defensiveDragons)
        {
            dragon.HandoffTo(combatActivity.gameObject);
            characters.Add(dragon);
        }

        defensiveDragons.Clear();

        return characters;
    }

    /// <summary>
    /// Takes a troop or dragon back when its list is below CHARACTER_COUNT. It returns false when
    /// the list is full or the character is neither type, leaving the caller to handle it.
    /// </summary>
    public bool TakeOverCharacter(RealmCharacterController character)
    {
        bool result = false;

        RealmTroopController troop = character as RealmTroopController;

        if (troop != null)
        {
            if (defensiveTroops.Count < RealmHelper.CHARACTER_COUNT)
            {
                troop.HandoffTo(gameObject);
                defensiveTroops.Add(troop);
                result = true;
            }
        }
        else
        {
            RealmDragonController dragon = character as RealmDragonController;

            if (dragon != null)
            {
                if (defensiveDragons.Count < RealmHelper.CHARACTER_COUNT)
                {
                    dragon.HandoffTo(gameObject);
                    defensiveDragons.Add(dragon);
                    result = true;
                }
            }
        }

        return result;
    }
}
