/*
 * Drives a two-tab city defence dialog: the overview tab lets the player pick defending dragons
 * and shows a defence power bar, and the reinforcements tab lists defensive marches headed to the
 * player's sites in a table view. Setup picks the starting tab, OnShow registers store observers
 * and fills that tab, and OnHide removes them again. Troop, ally and selection changes feed a
 * debounced server request for total attack, whose result drives the power bar. March changes
 * rebuild the shared march list, re-tally reinforcing troops and reload the table, which this
 * class also serves as data source.
 */
using System.Collections.Generic;
using System.Collections;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Newtonsoft.Json.Linq;

public class CityDefenceDialogController : DragonDioramaDialogController, ITableViewExpansionStateDelegate, Tacticsoft.ITableViewDataSource
{
    public enum Tab : int
    {
        OverviewTab,
        ReinforcementsTab
    }

    /// <summary>
    /// The reinforcements table starts with two fixed rows, a capacity summary and a divider, so
    /// march N sits at table row N + 2.
    /// </summary>
    private const int ROW_OFFSET = 2;

    #region data

    /// <summary>
    /// Sites whose marchesByDestination key currently has OnMarchesToMeUpdate registered; it is
    /// diffed against the store to add or drop observers.
    /// </summary>
    private Dictionary<RealmKey, Site> userSites = new Dictionary<RealmKey, Site>();
    /// <summary>
    /// Holds march indices (table row minus ROW_OFFSET), not table rows, for the reinforcement
    /// entries currently shown expanded.
    /// </summary>
    private readonly HashSet<int> expandedRows = new HashSet<int>();
    /// <summary>
    /// Count of every troop type in the tech tree that the user owns in any state, used for the
    /// power bar's ceiling.
    /// </summary>
    private Dictionary<int, ulong> allOwnTroops = new Dictionary<int, ulong>();
    /// <summary>
    /// Troop counts keyed by user id, then by troop id, sent to the total attack request;
    /// reinforcing users are filled from arrived marches and the local user from city troops.
    /// </summary>
    private Dictionary<int, Dictionary<int, ulong>> troopsByUserId = new Dictionary<int, Dictionary<int, ulong>>();
    #endregion

	#region Assets
    private UIAssetContainer uiAsset
    {
        get
        {
            return AssetContainerController.Instance.uiAsset;
        }
    }
	#endregion

    #region Tabs
    [Header("Tabs")]
    public TableViewTabController overviewTab;
    public TableViewTabController reinforcementsTab;
    #endregion

    #region Prefabs
    [Header("Prefabs")]
    public TableViewMarchItemController marchItemPrefab;
    public TableViewOneLineInfoItemController troopSizeItemPrefab;
    public Tacticsoft.TableViewCell dividerPrefab;
    #endregion

    #region Power Bar
    [Header("Power Bar")]
    public TMPro.TMP_Text powerText;
    public TMPro.TMP_Text allyBonusText;
    public ProgressBarStyleController progress;
    public ProgressBarTargetController progressTarget;
    public Sprite defenceIconSprite;

    [Header("Dragon Tab")]
    public TMPro.TMP_Text dragonCountText;

    private TableViewTabController currentTab;
    private CombatStats combatStatsPacket;

    private bool isOverviewTabInitialized;
    private ulong reinforcingTroopsAmount;
    private Site userCitySite;
    private RealmKey userSiteKey
    {
        get
        {
            // Site key built from the local user's id, used to watch the city site for
            // reinforcement capacity changes.
            return RealmObject.GetObjectKey(RealmType.SITE, UserStore.Instance.gameUser.userId);
        }
    }

    private StringTutorialTrigger _tabTrigger;
    protected TutorialTrigger tabTrigger
    {
        get
        {
            // Created once and then reused, so a later edit to strParameter changes the trigger
            // that was already registered with the tutorial.
            if (_tabTrigger == null)
            {
                _tabTrigger = new StringTutorialTrigger();
                _tabTrigger.triggerType = TutorialTrigger.TriggerType.UI_TRIGGER;
                _tabTrigger.strParameter = string.Format("{0}-DefaultTab", GetType().Name);
            }
            return _tabTrigger;
        }
    }
    #endregion

    #region Controller Overrides
    /// <summary>
    /// Expects either no args or a single Tab value in args[0]; any other count keeps the overview
    /// tab as the default.
    /// </summary>
    public override void Setup(params object[] args)
    {
        //Default tab
        isOverviewTabInitialized = false;
        currentTab = overviewTab;

        //Tab on load
        if (args.Length == 1)
        {
            switch ((Tab)args[0])
            {
                case Tab.OverviewTab:
                    currentTab = overviewTab;
                    break;
                case Tab.ReinforcementsTab:
                    currentTab = reinforcementsTab;
                    break;
                default:
                    currentTab = overviewTab;
                    break;
            }
        }

        // Sets both toggles so exactly one matches currentTab, as ShowOverview and
        // ShowReinforcements act only on the toggle that is on.
        overviewTab.isOn = (currentTab == overviewTab);
        reinforcementsTab.isOn = (currentTab == reinforcementsTab);
        if (currentTab.tableView != null)
        {
            currentTab.tableView.dataSource = this;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // The dragon grid reads its data from this controller, so the hook is made once at Awake
        // rather than on every show.
        dragonGridView.SetDataSource(this);
    }

    public override void OnShow()
    {
        base.OnShow();
        // Observers must be live before the first fill so that updates arriving during the fill
        // are not missed.
        RegisterObservers();
        UpdateCurrentTabContents();
    }

    public override void OnHide()
    {
        base.OnHide();
        UnregisterObservers();
        // Drops the shared march list and row controllers so a later show rebuilds them from the
        // store.
        marches.Clear();
        marchItemControllers.Clear();
        
        // Stops a pending debounced attack request from firing after the dialog is hidden.
        CancelInvoke("UpdateTotalAttackPowerHelper");
    }

    public override void OnPop()
    {
        // Hero assignments are only sent to the server when the dialog closes while on the
        // overview tab; switching away from it sends them via ShowReinforcements.
        if (currentTab == overviewTab)
        {
            SaveAssignedHeroes();
        }

        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.RemoveTrigger(tabTrigger, true);
        }

        base.OnPop();
    }
    #endregion

    #region City Defense
    private void RegisterObservers()
    {
        AttributeStore.Instance.attributes.ObserveKey(AttributeKey.CITY_HERO_SLOTS_ADDITION, OnCityHeroSlotUpdate);
        RealmStore.Instance.userCities.ObserveKey(UserStore.Instance.gameUser.userId, OnUserCityUpdate);
        TroopStore.Instance.cityTroops.Observe(OnCityTroopsUpdate);
        TroopStore.Instance.cityInjuredTroops.Observe(OnOwnTroopsUpdate);
        TroopStore.Instance.marchTroops.Observe(OnOwnTroopsUpdate);
        TroopStore.Instance.marchInjuredTroops.Observe(OnOwnTroopsUpdate);
        TroopStore.Instance.marchPveTroops.Observe(OnOwnTroopsUpdate);
        TroopStore.Instance.troopHealings.Observe(OnOwnTroopsUpdate);
        AllyStore.Instance.allyStatsInfo.Observe(OnAllyUpdate);

        RealmStore.Instance.userSites.ObserveKey(userSiteKey, OnDefensiveReinforcementUpdate);

        RealmStore.Instance.userSites.Observe(OnUserSitesUpdate);
        ObserveMarchesToMe();

        // Seeds userCitySite and reloads the table at once, since the keyed observer only fires on
        // later changes.
        RealmStore.Instance.userSites.TryGetValue(userSiteKey, out userCitySite);
        OnDefensiveReinforcementUpdate(null, userCitySite);
    }

    private void UnregisterObservers()
    {
        AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.CITY_HERO_SLOTS_ADDITION, OnCityHeroSlotUpdate);
        RealmStore.Instance.userCities.RemoveObservationOnKey(UserStore.Instance.gameUser.userId, OnUserCityUpdate);
        TroopStore.Instance.cityTroops.RemoveObservation(OnCityTroopsUpdate);
        TroopStore.Instance.cityInjuredTroops.RemoveObservation(OnOwnTroopsUpdate);
        TroopStore.Instance.marchTroops.RemoveObservation(OnOwnTroopsUpdate);
        TroopStore.Instance.marchInjuredTroops.RemoveObservation(OnOwnTroopsUpdate);
        TroopStore.Instance.marchPveTroops.RemoveObservation(OnOwnTroopsUpdate);
        TroopStore.Instance.troopHealings.RemoveObservation(OnOwnTroopsUpdate);
        AllyStore.Instance.allyStatsInfo.RemoveObservation(OnAllyUpdate);
        RealmStore.Instance.userSites.RemoveObservationOnKey(userSiteKey, OnDefensiveReinforcementUpdate);
        RealmStore.Instance.userSites.RemoveObservation(OnUserSitesUpdate);
        StopObservingMarchesToMe();
    }

    /// <summary>
    /// Keeps the city site current so the capacity row reads the latest reinforcement cap.
    /// </summary>
    private void OnDefensiveReinforcementUpdate(Site oldSite, Site newSite)
    {
        userCitySite = newSite;
        UpdateData();
    }

    public void OnCityHeroSlotUpdate(object oldValue, object newValue)
    {
        OnDragonSelectionUpdate();
    }

    public void OnUserCityUpdate(object oldValue, object newValue)
    {
        OnAllyUpdate();
        OnHerosUpdated();
    }

    public void OnCityTroopsUpdate()
    {
        UpdateTotalAttackPower();
        OnOwnTroopsUpdate();
    }

    /// <summary>
    /// Rebuilds allOwnTroops from scratch on every troop change, so troop types that drop to zero
    /// are still listed with their new count.
    /// </summary>
    public void OnOwnTroopsUpdate()
    {
        allOwnTroops.Clear();
        foreach (int troopType in Singleton<TechTreeStore>.Instance.techTree.troops.Keys)
        {
            allOwnTroops[troopType] = Singleton<TroopStore>.Instance.GetTroopCountForType(troopType);
        }
        UpdateMarchStats();
    }

    public void OnAllyUpdate()
    {
        if (currentTab == overviewTab)
        {
            // The ally bonus depends on the city's biome; with no city site GetBiome yields 0.
            float allyBonus = AllyStore.Instance.Stats.GetAttackMultiplier(GetBiome());
            allyBonusText.text = string.Format(new LocalizedString("Ally Bonus: +{0}"), AttributeDisplayRule.DisplayPercent.ApplyRule(allyBonus));
            UpdateTotalAttackPower();
        }
    }

    #endregion

    #region Core functionality

    /// <summary>
    /// On the overview tab the selection is first seeded from heroes already defending, unless an
    /// active tutorial hook asks to clear earlier choices. isOverviewTabInitialized is set only
    /// after the handlers run, so on a fresh show their UpdateTotalAttackPower calls return early.
    /// The first request then comes from OnMarchesToMeUpdate at the end, after reinforcing troops
    /// are gathered.
    /// </summary>
    protected void UpdateCurrentTabContents()
    {
        if (currentTab == overviewTab)
        {
            foreach(UserHero userHero in HeroStore.Instance.userHeroes.Values)
            {
                if(userHero.active && userHero.defending)
                {
                    if(TutorialController.RunningInstance == null || (TutorialController.Instance.ActiveHookCount(TutorialHook.HookType.CLEAR_PREVIOUS_SELECTION) <= 0))
                    {
                        AddDragon(userHero);
                    }
                }
            }
            OnCityHeroSlotUpdate(0, 0);
            OnUserCityUpdate(null, RealmStore.Instance.userCities[UserStore.Instance.gameUser.userId]);
            OnOwnTroopsUpdate();
            OnAllyUpdate();
            isOverviewTabInitialized = true;
        }
        else
        {
            isOverviewTabInitialized = false;
        }

        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.RemoveTrigger(tabTrigger, false);
            // Renames the trigger to "<ClassName>-OverviewTab" or "<ClassName>-ReinforcementTab"
            // after removing the old one, so tutorials can react to the tab shown.
            _tabTrigger.strParameter = string.Format("{0}-{1}Tab", GetType().Name, (currentTab == overviewTab ? "Overview" : "Reinforcement"));
            TutorialController.Instance.AddTrigger(tabTrigger);
        }

        //Marches
        expandedRows.Clear();
        // Clears expansion state and rebuilds the march list for the tab now shown.
        OnMarchesToMeUpdate(null, null);

    }

    /// <summary>Updates the stats on the current page</summary>
    private void UpdateMarchStats()
    {
        // Three attack values are computed from the same context and biome. City troops with no
        // hero give the target marker, city troops with the home selected heroes give the
        // selection's base, and all owned troops with every user hero give the ceiling. Any server
        // total above the selection's base, such as reinforcements, is added to the ceiling.
        // Example: total 1500, base with heroes 1200, all-troop attack 2000 gives diff 300 and a
        // bar maximum of 2300.
        if (currentTab == overviewTab)
        {

            List<int> assignedHeroTypes = GetActiveHeroes();
            List<int> userHeroTypes = new List<int>();
            foreach (UserHero hero in userHeroes)
            {
                userHeroTypes.Add(hero.heroType);
            }

            Dictionary<int, ulong> cityTroops = new Dictionary<int, ulong>(TroopStore.Instance.cityTroops.Count);
            foreach (KeyValuePair<int, ulong> kvp in TroopStore.Instance.cityTroops)
            {
                cityTroops[kvp.Key] = kvp.Value;
            }

            float baseAttackWithNoHero = CombatMath.CalculateAttack(cityTroops, new List<int>(), GetContext(), GetBiome());
            float baseAttackWithTargetedHero = CombatMath.CalculateAttack(cityTroops, assignedHeroTypes, GetContext(), GetBiome());
            float maxTroopAttack = CombatMath.CalculateAttack(allOwnTroops, userHeroTypes, GetContext(), GetBiome());
            // Stays 0 until the first server response arrives.
            ulong totalAttack = combatStatsPacket != null ? combatStatsPacket.totalAttack : 0;
            float diff = Mathf.Max(totalAttack - baseAttackWithTargetedHero, 0);
            float maximumPower = maxTroopAttack + diff;

            // Clamped to at least 1 so the bar never gets a zero maximum.
            progress.Setup(Mathf.Max(maximumPower, 1));
            progress.SetProgress(totalAttack);
            progressTarget.SetTarget((long)baseAttackWithNoHero, (long)Mathf.Max(maximumPower, 1));
            powerText.text = KrakenUtility.FormatDecimal(totalAttack, KrakenUtility.NameOfNumber.NONE, false);
        }
    }

    /// <summary>
    /// Updates the total attack power
    /// </summary>
    private void UpdateTotalAttackPower()
    {
        // Ignored until the overview tab finishes its first fill.
        if (!isOverviewTabInitialized)
        {
            return;
        }
        // Debounce: each call restarts a 0.1 second timer, so a burst of store updates sends only
        // one server request.
        CancelInvoke("UpdateTotalAttackPowerHelper");
        Invoke("UpdateTotalAttackPowerHelper", 0.1f);
    }

    /// <summary>
    /// Helper for Update Total Attack Power
    /// </summary>
    private void UpdateTotalAttackPowerHelper()
    {
        // Only the local user's home heroes are listed; reinforcing users add troops only.
        Dictionary<int, List<int>> allHeroes = new Dictionary<int, List<int>>();
        allHeroes.Add(UserStore.Instance.gameUser.userId, GetActiveHeroes());

        if(troopsByUserId.ContainsKey(UserStore.Instance.gameUser.userId))
        {
            // Overwrites or adds the local user's entry with city troops, leaving the reinforcing
            // users' entries from UpdateReinforcingTroops in place.
            troopsByUserId[UserStore.Instance.gameUser.userId] = TroopStore.Instance.cityTroops.BackingDictionary();
        }
        else
        {
            troopsByUserId.Add(UserStore.Instance.gameUser.userId, TroopStore.Instance.cityTroops.BackingDictionary());
        }
        

        ActivityIndicatorController.StartActivityIndicator(gameObject);
        // The response replaces combatStatsPacket and redraws the power bar; a null packet leaves
        // the previous figures shown.
        CombatManager.GetTotalAttack(troopsByUserId, allHeroes, 100, 2, GetBiome(), (combatStatsPacket) =>
        {
            ActivityIndicatorController.StopActivityIndicator(gameObject);
            if (combatStatsPacket != null)
            {
                this.combatStatsPacket = combatStatsPacket;
                UpdateMarchStats();
            }
        }, KrakenUtility.GetDefaultFailureCallback(gameObject));
    }

    private List<int> GetActiveHeroes()
    {
        List<int> activeHeroes = new List<int>();
        // A selected hero counts only while it is at home, so a dragon that has left the city no
        // longer adds to defence.
        foreach (int heroType in selectedHeros.Keys)
        {
            // Indexes userHeroes directly, so every selected hero type must have an entry there.
            if (HeroStore.Instance.userHeroes[heroType].IsHome())
            {
                activeHeroes.Add(heroType);
            }
        }
        return activeHeroes;
    }

    /// <summary>Updates the reinforcing troops for the home defense tab</summary>
    private void UpdateReinforcingTroops()
    {
        // Overview: rebuilds troopsByUserId from troop components of marches that have arrived and
        // have a known owner, summing repeated troop ids per owner, then requests a new total.
        if (currentTab == overviewTab)
        {
            troopsByUserId.Clear();
            foreach (March march in marches)
            {
                if (march.atDestination && march.components != null && march.ownerUserId.HasValue)
                {
                    if (!troopsByUserId.ContainsKey(march.ownerUserId.Value))
                    {
                        troopsByUserId.Add(march.ownerUserId.Value, new Dictionary<int, ulong>());
                    }
                    foreach (RealmComponent item in march.components)
                    {
                        if (item.componentType == RealmComponentType.TROOP)
                        {
                            TroopItem troopItem = item.AsTroopItem();
                            if (troopsByUserId[march.ownerUserId.Value].ContainsKey(troopItem.troopId))
                            {
                                troopsByUserId[march.ownerUserId.Value][troopItem.troopId] += troopItem.amount;
                            }
                            else
                            {
                                troopsByUserId[march.ownerUserId.Value].Add(troopItem.troopId, troopItem.amount);
                            }
                        }
                    }
                }
            }
            UpdateTotalAttackPower();
        }
        else if (currentTab == reinforcementsTab)
        {
            // Reinforcements: sums the sizes of arrived marches for the capacity row; a march with
            // no size counts as 0.
            reinforcingTroopsAmount = 0;
            foreach (March march in marches)
            {
                if (march.atDestination)
                {
                    reinforcingTroopsAmount += march.size.HasValue ? march.size.Value : 0;
                }
            }
        }
        
    }
    #endregion

    #region Controller attributes

    public void SaveAssignedHeroes()
    {
        //Determine if heroes actually changed before making call
        bool actuallyChanged = false;
        // Stops at the first active hero whose defending flag differs from the current selection;
        // if none differ, no request is sent.
        foreach (UserHero hero in HeroStore.Instance.userHeroes.Values)
        {
            actuallyChanged = (hero.active && hero.defending != selectedHeros.ContainsKey(hero.heroType));
            if(actuallyChanged)
            {
                break;
            }
        }

        if (actuallyChanged)
        {
            ActivityIndicatorController.StartActivityIndicator(gameObject);

            // Sends the full selected set, not just the changes.
            List<int> heroes = new List<int>(selectedHeros.Keys);
            CityManager.AssignDefence(heroes, (JObject response) =>
            {
                // Unity's overloaded bool check: skips touching the indicator if the dialog object
                // was destroyed while the request was pending.
                if (this)
                {
                    ActivityIndicatorController.StopActivityIndicator(gameObject);
                }
                //Notification
                KrakenScreenController.Instance.toastOverlay.EnqueueToast(ToastType.CityDefenceAssigned, null);
            }, KrakenUtility.GetDefaultFailureCallback(gameObject));
        }
    }
    #endregion

    #region Controller UI
    public void ShowOverview()
    {
        // Toggle handler; acts only when the overview toggle is on and the tab is actually
        // changing.
        if (overviewTab.isOn && currentTab != overviewTab)
        {
            UpdateCurrentTab(overviewTab);
        }
    }

    public void ShowReinforcements()
    {
        // Saves the selection before leaving the overview tab, since OnPop saves only when the
        // overview tab is the current one.
        if (currentTab == overviewTab)
        {
            SaveAssignedHeroes();
        }
        if (reinforcementsTab.isOn && currentTab != reinforcementsTab)
        {
            // Expansion indices refer to the old march list, so they are cleared before switching.
            expandedRows.Clear();
            UpdateCurrentTab(reinforcementsTab);
        }
    }
    #endregion

    #region DragonDioramaDialogController Overrides
    protected override int GetBiome()
    {
        Site site = RealmStore.Instance.UserCitySite;
        if (site != null)
        {
            return WorldService.GetBiomeId(site.x, site.y);
        }
        // Fallback when the user has no city site; every biome-based calculation here then uses 0.
        return 0;
    }

    protected override AttributeContext GetContext(AttributeType attributeType = AttributeType.NONE)
    {
        // Stats are always computed as a PvP defender, whatever attribute type is passed.
        return AttributeContext.PVP_DEFENDER;
    }

    protected override IList<AttributeType> GetAttributeTypes()
    {
        return new List<AttributeType> { AttributeType.ATTACK_MULTIPLIER };
    }

    protected override Sprite GetMultiplierSprite(AttributeType attributeType)
    {
        return defenceIconSprite;
    }

    protected override bool CanShowUserHero(UserHero userHero)
    {
        return userHero.active;
    }

    //DragonGridView is only in the OVERVIEW tab
    protected override bool CanUpdateDragonGridView()
    {
        return (currentTab == overviewTab);
    }

    protected override bool CanSelectDragon(UserHero userHero)
    {
        // Selection is allowed while the selected count is below the city hero slot attribute, so
        // at 2 of 3 slots one more dragon can be picked.
        return selectedHeros.Count < AttributeStore.Instance.GetValueForAttributeKey(AttributeKey.CITY_HERO_SLOTS_ADDITION);
    }

    protected override void OnDragonSelectionUpdate()
    {
        // The slot value is cast to int for display, so any fraction is dropped.
        int maxSlots = (int)AttributeStore.Instance.GetValueForAttributeKey(AttributeKey.CITY_HERO_SLOTS_ADDITION);

        dragonCountText.text = string.Format(new LocalizedString("{0}/{1}"), selectedHeros.Count, maxSlots);
                
        // Selection changes alter defence power, so a new total is requested.
        UpdateTotalAttackPower();
    }
    #endregion

    #region Shows the marches TO the User's Sites

    /// <summary>Update Site when it's changed</summary>
    public void OnUserSitesUpdate()
    {
        // Observers are kept in sync in two passes: first drop every tracked site that left the
        // store, then add any store site not yet tracked. The removals are collected first because
        // userSites cannot be changed while it is being enumerated.
        OnHerosUpdated();
        OnMarchesToMeUpdate(null, null);

        //Attempt to find out if UserSites has one thats not being observed
        List<RealmKey> sitesRemoved = new List<RealmKey>();
        foreach (KeyValuePair<RealmKey, Site> kvp in userSites)
        {
            RealmKey realmKey = kvp.Key;
            if (!RealmStore.Instance.userSites.ContainsKey(realmKey))
            {
                RealmStore.Instance.marchesByDestination.RemoveObservationOnKey(realmKey, OnMarchesToMeUpdate);
                sitesRemoved.Add(realmKey);
            }
        }

        foreach(RealmKey realmKey in sitesRemoved)
        {
            userSites.Remove(realmKey);
        }

        foreach (KeyValuePair<RealmKey, Site> kvp in RealmStore.Instance.userSites)
        {
            RealmKey realmKey = kvp.Key;
            if(!userSites.ContainsKey(realmKey))
            {
                RealmStore.Instance.marchesByDestination.ObserveKey(realmKey, OnMarchesToMeUpdate);
                userSites.Add(realmKey, kvp.Value);
            }
        }
    }

    private void ObserveMarchesToMe()
    {
        // Copies the store's sites so later store changes can be diffed against this snapshot in
        // OnUserSitesUpdate.
        userSites = new Dictionary<RealmKey, Site>(RealmStore.Instance.userSites.BackingDictionary());
        foreach (Site site in userSites.Values)
        {
            RealmStore.Instance.marchesByDestination.ObserveKey(site.key, OnMarchesToMeUpdate);
        }
    }

    private void StopObservingMarchesToMe()
    {
        foreach (Site site in userSites.Values)
        {
            RealmStore.Instance.marchesByDestination.RemoveObservationOnKey(site.key, OnMarchesToMeUpdate);
        }
        // Cleared so a later ObserveMarchesToMe starts from an empty set.
        userSites.Clear();
    }

    /// <summary>Update March when it's changed</summary>
    public void OnMarchesToMeUpdate(Dictionary<RealmKey, March> oldMarches, Dictionary<RealmKey, March> newMarches)
    {
        marches.Clear();
        foreach (KeyValuePair<RealmKey, Site> kvp in RealmStore.Instance.userSites)
        {
            RealmKey realmKey = kvp.Key;
            marches.AddRange(RealmStore.Instance.GetMarchesToSite(realmKey, new HashSet<MarchType>() { MarchType.USER_DEFENSIVE }));
        }

        UpdateMarchItemControllerDict();
        UpdateReinforcingTroops();
        UpdateData();

    }

    public void ViewTarget(int x, int y)
    {
        NavigationController.Instance.ViewTargetInRealm(x, y);
    }
    #endregion

    #region Table view overrides

    //Updates table and keeps expanded rows
    private void UpdateData()
    {
        // Drops any pending retry so only one reload is ever queued.
        CancelInvoke("UpdateData");
        if (currentTab.tableView == null)
        {
            return;
        }
        // A reload while a row animates its expansion would cut off the animation, so the reload
        // is retried every 0.5 seconds until no row is animating.
        bool isAnyRowAnimating = false;
        foreach (TableViewMarchItemController controller in marchItemControllers.Values)
        {
            if (controller.IsAnimating())
            {
                isAnyRowAnimating = true;
                break;
            }
        }
        if (isAnyRowAnimating)
        {
            //Bounce the reload data to a little later when any row is animating;
            Invoke("UpdateData", 0.5f);
        }
        else
        {
            currentTab.tableView.ReloadData();
        }
    }

    //Call this when selecting a new tab
    private void UpdateCurrentTab(TableViewTabController tab)
    {
        //Clean the tableview
        if (currentTab.tableView != null)
        {
            // The old tab's cells are cleaned before currentTab changes, since afterwards the old
            // table view can no longer be reached.
            currentTab.tableView.Clean();
        }

        //Update the tab
        currentTab = tab;
        if (currentTab.tableView != null)
        {
            currentTab.tableView.dataSource = this;
        }

        //Update the current tab
        UpdateCurrentTabContents();
    }

    /// <summary>
    /// Rows exist only on the reinforcements tab. With marches there are marches + 2 rows (3
    /// marches give 5 rows); with none there is just the capacity row and no divider.
    /// </summary>
    public int GetNumberOfRowsForTableView(Tacticsoft.TableView tableView)
    {
        if (currentTab == reinforcementsTab)
        {
            return marches.Count + (marches.Count > 0 ? ROW_OFFSET : 1);
        }
        return 0;
    }

    public float GetHeightForRowInTableView(Tacticsoft.TableView tableView, int row)
    {
        float height = 0;
        if (currentTab == reinforcementsTab)
        {
            if (row == 0)
            {
                height = troopSizeItemPrefab.layoutElement.preferredHeight;
            }
            else if (row == 1)
            {
                height = (dividerPrefab.transform as RectTransform).rect.height;
            }
            else
            {
                // Row height is the collapsed item height, plus the detail container's height when
                // that march index is expanded and its controller is already registered.
                height = marchItemPrefab.layoutElement.preferredHeight;

                //Check for is expanded
                int marchIndex = row - ROW_OFFSET;
                if (IsExpanded(marchIndex))
                {
                    March march = marches[marchIndex];
                    TableViewMarchItemController controller = null;
                    if (marchItemControllers.TryGetValue(march.objectId, out controller))
                    {
                        height += (controller.detailedContentContainer.transform as RectTransform).rect.height;
                    }
                }
            }
        }
        return height;
    }

    public Tacticsoft.TableViewCell GetCellForRowInTableView(Tacticsoft.TableView tableView, int row)
    {
        Tacticsoft.TableViewCell cell = null;
        if (currentTab == reinforcementsTab)
        {
            if (row == 0)
            {
                cell = tableView.GetReusableCell(troopSizeItemPrefab.reuseIdentifier) as TableViewOneLineInfoItemController;
                if (cell == null)
                {
                    cell = GameObject.Instantiate(troopSizeItemPrefab);
                    cell.name = troopSizeItemPrefab.name;
                }
                // Capacity stays 0 when the city site is unknown.
                ulong maxCapacity = 0;
                if (userCitySite != null)
                {
                    maxCapacity = userCitySite.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_CAP);
                }
                (cell as TableViewOneLineInfoItemController).Setup(new LocalizedString("Max Capacity:"), reinforcingTroopsAmount, maxCapacity);
            }
            else if (row == 1)
            {
                cell = tableView.GetReusableCell(dividerPrefab.reuseIdentifier);
                if (cell == null)
                {
                    cell = GameObject.Instantiate(dividerPrefab);
                    cell.name = dividerPrefab.name;
                }
            }
            else
            {
                cell = tableView.GetReusableCell(marchItemPrefab.reuseIdentifier) as TableViewMarchItemController;
                if (cell == null)
                {
                    cell = GameObject.Instantiate(marchItemPrefab);
                    cell.name = marchItemPrefab.name;
                }

                int marchIndex = row - ROW_OFFSET;
                // The controller is stored under the march's object id, replacing any earlier
                // cell, so height and animation checks find the cell that is now on screen.
                March march = marches[marchIndex];
                //Add controller
                if(marchItemControllers.ContainsKey(march.objectId))
                {
                    marchItemControllers[march.objectId] = cell as TableViewMarchItemController;
                }
                else
                {
                    marchItemControllers.Add(march.objectId, cell as TableViewMarchItemController);
                }
                
                (cell as TableViewMarchItemController).Setup(march, this, marchIndex, IsExpanded(marchIndex));
            }
        }
        return cell;
    }

    public Tacticsoft.TableView GetTableView()
    {
        return currentTab.tableView;
    }

    /// <summary>
    /// Takes a march index, not a table row, matching how GetHeightForRowInTableView and
    /// GetCellForRowInTableView call it.
    /// </summary>
    public bool IsExpanded(int row)
    {
        return expandedRows.Contains(row);
    }

    public void SetExpanded(int row, bool expanded)
    {
        // A set, so expanding twice or collapsing an index that is not expanded changes nothing.
        if (expanded)
        {
            expandedRows.Add(row);
        }
        else
        {
            expandedRows.Remove(row);
        }
    }
    #endregion
}
