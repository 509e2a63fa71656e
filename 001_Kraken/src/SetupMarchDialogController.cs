/*
 * Lets the player choose troops and dragons for a march to a world site, a land PvE target or an
 * activity, and then sends that march. Setup must run before OnShow: it reads the mode and target
 * from its arguments and decides which parts of the power bar, icons and footer are shown. OnShow
 * registers store and tutorial observers, works out the march cap, rebuilds the troop list and may
 * auto-fill. Later changes from stores, tabs, auto fill or cell edits update selectedTroops and
 * selectedTroopsCount together and then call UpdateSelectedTroops, which refreshes the buttons,
 * the stats, the bar and the 3D troop slots. OnHide unregisters everything and clears the site and
 * the activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;

/// <summary>
/// Also serves as the TableView data source for the troop list. The rows come from troops, and each
/// cell's count comes from selectedTroops.
/// </summary>
public class SetupMarchDialogController : DragonDioramaDialogController, ITableViewDataSource
{
	/// <summary>
	/// Read from args[0] in Setup. SITE uses a Site, LAND uses a UserLandPve and ACTIVITY uses an
	/// Activity, and each mode picks its own bar layout and send path.
	/// </summary>
	public enum Mode
	{
		SITE,
		LAND,
		ACTIVITY
	}

	/// <summary>
	/// The tab being shown. SetState uses it to pick which container is visible and which list gets
	/// reloaded.
	/// </summary>
	enum State
	{
		TROOP_SELECT,
		HERO_SELECT
	}

	/// <summary>
	/// Scratch map that AutoFill clears and refills with a single troop each time, to get the stats
	/// of one unit. It carries no data from one call to the next.
	/// </summary>
	private static Dictionary<int, ulong> sampleTroops = new Dictionary<int, ulong>();

	[Header("Power Bar")]
	public TMP_Text powerText;
	public GameObject extraInfoIconContainer;
	public TMP_Text extraInfoText;
	public ProgressBarStyleController progress;
	public RectTransform progressStripe;
	public Image progressFillOverlay;
	public RectTransform targetPOIContainer;
	public Image lootIcon;
	public GameObject troopIconContainer;
	public Image targetPOI;
	public Image targetIcon;

	[Header("Troops In Scene")]
	public UITroopItemController[] troopSlots;
	public ShaderSwapMap troopShaderSwapMap;

	[Header("Info In Scene")]
	public GameObject inScenePowerContainer;
	public TMP_Text powerContainerPowerText;

	[Header("Troop Tab")]
	public Toggle troopTab;
	public GameObject troopTabRoundedRight;
	public Image troopTabArrow;
	public GameObject troopBadge;
	public StatLayoutController troopTabLayout;
	public GameObject troopContainer;
	public TMP_Text troopCountText;
	public StatLayoutController resourceLayout;
	public StatLayoutController carryLayout;
	public TableView troopTableView;
	public SetupMarchDialogTroopItemController troopPrefab;
	public GameObject loadContainer;

	[Header("Dragon Tab")]
	public Toggle dragonTab;
	public Image dragonTabArrow;
	public GameObject dragonBadge;
	public StatLayoutController dragonTabLayout;
	public GameObject dragonContainer;
	public Sprite gatherIconSprite;
	public Sprite attackIconSprite;

	[Header("Footer")]
	public GameObject marchTimeContainer;
	public TMP_Text marchTimeText;
	public StatLayoutController energyLayout;
	public ButtonStyleController attackButton;
	public ButtonStyleController gatherButton;
	public ButtonStyleController defendButton;
	public ButtonStyleController rallyJoinButton;

	[Space]
	public ToggleController autoFillToggle;

	private Mode mode = Mode.SITE;
	private State state = State.TROOP_SELECT;
	/// <summary>
	/// Troop types shown as rows, in the order set by OnCityTroopsUpdate. Update3DTroopAssets also
	/// hands out scene slots in this order.
	/// </summary>
	private readonly List<Troop> troops = new List<Troop>();
	/// <summary>
	/// Maps a troop id to the count chosen for the march. Every writer also updates
	/// selectedTroopsCount so that it stays the sum of these values. UpdateSelectedTroop and
	/// AutoFill drop an entry when its count reaches zero.
	/// </summary>
	private readonly Dictionary<int, ulong> selectedTroops = new Dictionary<int, ulong>();
	/// <summary>
	/// Set only when Setup gets exactly four arguments. It is passed on to the offensive march
	/// request.
	/// </summary>
	private int? rallyDuration;
	private Activity activity;
	/// <summary>
	/// Attack of the PvE target, set in SetupProgress. UpdateMarchStats compares the march attack
	/// against it to color the bar and to decide whether attacking is allowed.
	/// </summary>
	private long pveAttack;
	private Site site;
	private MarchType marchType;
	private UserLandPve userLandPve;
	/// <summary>
	/// Largest troop count for this march, recomputed by OnMarchCapUpdate from attributes and then
	/// limited by the free space at the site or activity.
	/// </summary>
	private ulong marchCap;
	/// <summary>
	/// Carry of the current selection, written by UpdateMarchStats and WillAttackSucceed.
	/// UpdateGatheringTime reads it as the amount that will be gathered.
	/// </summary>
	private ulong carry;
	/// <summary>
	/// Total troop count from the store. Update3DTroopAssets uses min(troopCount, marchCap) as the
	/// whole when it shares out the scene slots.
	/// </summary>
	private ulong troopCount;
	private ulong selectedTroopsCount;
	private bool _shouldAutoFill;
	/// <summary>
	/// True only while the user wants auto fill and no tutorial hook blocks it. The setter stores
	/// just the user's wish, so when the tutorial block lifts, the earlier choice takes effect
	/// again.
	/// </summary>
	private bool shouldAutoFill
	{
		get { return _shouldAutoFill && !tutorialAutoFillBlocked; }
		set { _shouldAutoFill = value; }
	}
	private bool tutorialAutoFillBlocked;
	private bool tutorialDragonFillBlocked;

	/// <summary>
	/// Needs both a resource-node site and a gathering march type. An attack march sent at a
	/// resource node does not count as gathering.
	/// </summary>
	private bool IsGathering
	{
		get { return site != null && site.siteType == SiteType.RESOURCE_NODE && marchType == MarchType.USER_GATHERING; }
	}

	/// <summary>
	/// True for a world PvE site and for any land target. The &amp;&amp; is evaluated before the
	/// ||, as the parentheses group it.
	/// </summary>
	private bool IsPve
	{
		get { return (site != null && site.siteType == SiteType.WORLD_PVE || userLandPve != null); }
	}

	private bool IsDefending
	{
		get { return site != null && marchType == MarchType.USER_DEFENSIVE; }
	}

	private UIAssetContainer uiAsset
	{
		get { return SingletonBehaviour<AssetContainerController>.Instance.uiAsset; }
	}

	private AllyStatsInfo allyStats
	{
		get { return AllyStore.Instance.Stats; }
	}

	private StringTutorialTrigger _tabTrigger;
	/// <summary>
	/// Built on first use with the troop tab's name. SetState later rewrites strParameter to the
	/// tab it switches to, and reads the backing field only after this getter has created it.
	/// </summary>
	protected TutorialTrigger tabTrigger
	{
		get 
		{
			if (_tabTrigger == null)
			{
				_tabTrigger = new StringTutorialTrigger();
				_tabTrigger.triggerType = TutorialTrigger.TriggerType.UI_TRIGGER;
				_tabTrigger.strParameter = string.Format("{0}-{1}Tab",
					GetType().Name, State.TROOP_SELECT.ToString());
			}
			return _tabTrigger;
		}
	}

	private TutorialTrigger _marchReadyTrigger;
	/// <summary>
	/// UpdateMarchStats adds this trigger while the attack button is actionable and removes it
	/// otherwise. OnHide removes it as well.
	/// </summary>
	protected TutorialTrigger marchReadyTrigger
	{
		get
		{
			if (_marchReadyTrigger == null)
			{
				_marchReadyTrigger = new TutorialTrigger();
				_marchReadyTrigger.triggerType = TutorialTrigger.TriggerType.MARCH_READY_TRIGGER;
			}
			return _marchReadyTrigger;
		}
	}

	private IntTutorialTrigger _troopTrigger;
	/// <summary>
	/// Added together with the hero trigger when the march becomes actionable. It is removed only
	/// while auto fill is active, both in UpdateMarchStats and in OnHide.
	/// </summary>
	protected TutorialTrigger troopTrigger
	{
		get
		{
			if (_troopTrigger == null)
			{
				_troopTrigger = new IntTutorialTrigger();
				_troopTrigger.triggerType = TutorialTrigger.TriggerType.TROOP_SELECTION_MAX_TRIGGER;
				_troopTrigger.intParameter = 1;
			}
			return _troopTrigger;
		}
	}

	private IntTutorialTrigger _heroTrigger;
	/// <summary>
	/// Created once with a fixed int parameter. It is added and removed in the same places as
	/// troopTrigger.
	/// </summary>
	protected IntTutorialTrigger heroTrigger
	{
		get
		{
			if (_heroTrigger == null)
			{
				_heroTrigger = new IntTutorialTrigger();
				_heroTrigger.triggerType = TutorialTrigger.TriggerType.HERO_SELECTION_TRIGGER;
				_heroTrigger.intParameter = 3101;
			}
			return _heroTrigger;
		}
	}

	/// <summary>
	/// Expected arguments are [Mode, Site, MarchType, rally duration?] for SITE, [Mode,
	/// UserLandPve] for LAND and [Mode, Activity, MarchType] for ACTIVITY. The visibility flags are
	/// applied together after the mode branches, and the dragon tab, troop count and bar are set up
	/// last.
	/// </summary>
	public override void Setup(params object[] args)
	{
		// Hides the optional pieces first, so an early return below leaves the bar without icons
		// left over from a previous use of the dialog.
		lootIcon.gameObject.SetActive(false);
		troopIconContainer.SetActive(false);
		extraInfoIconContainer.gameObject.SetActive(false);
		inScenePowerContainer.gameObject.SetActive(false);
		loadContainer.gameObject.SetActive(true);
		marchTimeContainer.gameObject.SetActive(false);

		if (args.Length < 1)
		{
			Logging.LogError("{0}: must specify mode", Logging.GetLogPrefix(this));
			return;
		}
		// args[0] must be a boxed Mode, because unboxing any other type throws.
		mode = (Mode)args[0];

		if (mode == Mode.SITE)
		{
			if ((args.Length < 3 || args.Length > 5) && args[1] != null)
			{
				Logging.LogError("{0}: 3 to 5 parameters expected [Mode mode, Site site, MarchType marchType, Activity activity = null, int? rallyDuration = null], got {1}", Logging.GetLogPrefix(this), args.Length);
				return;
			}
		}
		else if (mode == Mode.LAND)
		{
			if (args.Length != 2)
			{
				Logging.LogError("{0}: 2 parameters expected [Mode mode, Land land], got {1}", Logging.GetLogPrefix(this), args.Length);
				return;
			}
		}

		// Determine what prefabs need to be shown
		bool showGatheringInfoView = false;
		// Each flag keeps its default unless a mode branch below changes it. All of them are
		// applied in one block once the branches finish.
		bool showEnergyBarAndPrice = false;
		bool showTargetPOI = false;
		bool showTargetIcon = false;
		bool showLoot = false;
		bool showTroopIconContainer = false;
		bool showPowerContainer = false;
		bool showExtraInfoIconContainer = false;
		bool showExtraInfoText = true;
		bool showLoadContainer = true;
		bool showMarchTimeContainer = false;

		// These handlers run when a button is tapped while its Actionable is false. They are
		// registered again on every Setup.
		attackButton.SetUnactionableAction(OnAttackNotActionable);
		gatherButton.SetUnactionableAction(OnGatherNotActionable);
		defendButton.SetUnactionableAction(OnDefendNotActionable);
		rallyJoinButton.SetUnactionableAction(OnRallyJoinNotActionable);

		if (mode == Mode.SITE)
		{
			site = (Site)args[1];
			marchType = (MarchType)args[2];
			// Only an argument count of exactly four supplies a rally duration. Three or five
			// arguments leave it null.
			rallyDuration = (args.Length == 4) ? (int?)args[3] : null;

			if (IsGathering)
			{
				// A gathering site without resource node data cannot be shown. The code logs which
				// lookup failed, prompts a restart with a dialog id built from the site, and
				// returns before the flags are applied.
				if (site.resourceNode == null)
				{
					if (site.level != null)
					{
						Logging.LogError("{0}: Reward Node with id {1} not found in tech tree.", Logging.GetLogPrefix(this), site.level.Value);
					}
					else
					{
						Logging.LogError("{0}: site {1}, {2} does not have level set.", Logging.GetLogPrefix(this), site.objectType, site.objectId);
					}
					var restartDialogId = string.Format("reward_node_missing_{0}_{1}", site.objectType, site.objectId);
					KrakenUtility.PromptToRestartGame(restartDialogId, new LocalizedString("Could not find information about this reward node. Please restart the game!"));
					return;
				}
				showGatheringInfoView = true;
				showLoot = true;
				showPowerContainer = true;
				showExtraInfoIconContainer = true;

				showLoadContainer = false;
				showTargetPOI = true;
				
				// The return value tells whether a reward POI sprite exists. The small target icon
				// is shown and loaded only when it does not; the callbacks set the sprites once
				// they arrive.
				var hasResourceRewardTargetPoi = AssetStore.Instance.GetRewardPOIAssetAsync(this, site.resourceNode.RewardType, site.resourceNode.rewardId,
					(sprite) => { targetPOI.sprite = sprite; }, true);
				showTargetIcon = !hasResourceRewardTargetPoi;

				if (!hasResourceRewardTargetPoi)
				{
					AssetStore.Instance.GetRewardAssetAsync(this, site.resourceNode.RewardType, site.resourceNode.rewardId,
						(sprite) => targetIcon.sprite = sprite, RewardAsset.VariantType.NONE, SizeVarientSprite.Size.NONE, true);
				}
			}
			else if (site.siteType == SiteType.WORLD_PVE)
			{
				showEnergyBarAndPrice = true;
				showTargetPOI = true;
				targetIcon.enabled = false;

				AssetStore.Instance.GetTroopPOIAssetAsync(this, site.pve.displayedTroopId, 1, (sprite) => { targetPOI.sprite = sprite; }, true);

				// Energy cost after attribute modifiers for this PvE level. The cast to int drops
				// any fraction before the value is formatted.
				int energyRequired = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(
					site.pve.EnergyEfficiencyAttributeType, site.pve.energyCost,
					AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, 
					AttributeTarget.PER_PVE_LEVEL, site.pve.level);
				energyLayout.statText = KrakenUtility.FormatDecimal(energyRequired, true, full: true);
			}
			else if (IsDefending)
			{
				// A reinforcement march shows the troop icons and the in-scene power container
				// instead of the extra info text and load stats.
				showExtraInfoText = false;

				showTroopIconContainer = true;
				showTargetPOI = true;
				showPowerContainer = true;
				showLoadContainer = false;

				targetIcon.enabled = false;

				AssetStore.Instance.GetTentPOIAssetAsync(this, (sprite) => { targetPOI.sprite = sprite; }, true);
			}
			// Every site case shows the march time, including sites that are neither gathering,
			// PvE nor defending.
			showMarchTimeContainer = true;
		}
		else if (mode == Mode.LAND)
		{
			// marchType is not set in this mode. OnMarchCapUpdate and GetContext recognise the
			// land case through userLandPve instead.
			userLandPve = (UserLandPve)args[1];

			showEnergyBarAndPrice = true;
			showTargetPOI = true;

			// Uses the raw energy cost from the land data, with no attribute query like the one in
			// the world PvE case.
			int energyRequired = userLandPve.LandPve.energyCost;
			energyLayout.statText = KrakenUtility.FormatDecimal(energyRequired, true, full: true);

			targetIcon.enabled = false;

			AssetStore.Instance.GetTroopPOIAssetAsync(this, userLandPve.LandPve.displayedTroopId, 1, (sprite) => { targetPOI.sprite = sprite; }, true);
		}
		else if (mode == Mode.ACTIVITY)
		{
			// The activity case shows the same troop-count layout as defending, with a tent POI as
			// the target.
			activity = (Activity)args[1];
			marchType = (MarchType)args[2];

			showExtraInfoText = false;

			showTroopIconContainer = true;
			showTargetPOI = true;
			showPowerContainer = true;
			showLoadContainer = false;
			showMarchTimeContainer = true;

			targetIcon.enabled = false;

			AssetStore.Instance.GetTentPOIAssetAsync(this, (sprite) => { targetPOI.sprite = sprite; }, true);
		}
		resourceLayout.gameObject.SetActive(showGatheringInfoView);
		energyLayout.gameObject.SetActive(showEnergyBarAndPrice);
		targetPOI.gameObject.SetActive(showTargetPOI);
		targetIcon.gameObject.SetActive(showTargetIcon);
		lootIcon.gameObject.SetActive(showLoot);
		troopIconContainer.SetActive(showTroopIconContainer);
		inScenePowerContainer.SetActive(showPowerContainer);
		extraInfoIconContainer.SetActive(showExtraInfoIconContainer);
		extraInfoText.gameObject.SetActive(showExtraInfoText);
		loadContainer.SetActive(showLoadContainer);
		marchTimeContainer.SetActive(showMarchTimeContainer);

		// The dragon tab is hidden for rally joins and reinforcements, which cannot carry dragons,
		// and when the user owns no dragons. When it is hidden, the troop tab gets a rounded right
		// edge because it becomes the last tab.
		bool showDragonTab = marchType != MarchType.USER_RALLY_JOIN && marchType != MarchType.USER_DEFENSIVE && Singleton<HeroStore>.Instance.ownedHeroTypes.Count > 0;
		dragonTab.gameObject.SetActive(showDragonTab);
		troopTabRoundedRight.SetActive(!showDragonTab);

		troopCount = Singleton<TroopStore>.Instance.GetTroopCount();

		// SetupProgress and UpdateMarchTime read the mode, site and activity stored above, so they
		// must run after them.
		SetupProgress();
		UpdateMarchTime();
	}

	/// <summary>
	/// Connects the dragon grid and the troop table to this dialog once per instance, and gives
	/// each 3D troop slot the shader swap map. Setup can run many times after this.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		dragonGridView.SetDataSource(this);

		troopTableView.dataSource = this;

		for (int i = 0; i < troopSlots.Length; i++)
		{
			var controller = troopSlots[i];
			controller.Setup(troopShaderSwapMap);
		}
	}

	/// <summary>
	/// Order matters here. Observers are registered first, which also applies the current tutorial
	/// hooks. Then the cap is computed, the troop list is rebuilt keeping earlier selections, and
	/// the saved auto fill preference is applied. Ally stats and the gathering time come last.
	/// </summary>
	public override void OnShow()
	{
		base.OnShow();
		RegisterObservers();

		OnMarchCapUpdate();
		OnCityTroopsUpdate();
		autoFillToggle.isOn = PreferenceStore.Instance.marchAutoFillToggle;
		shouldAutoFill = PreferenceStore.Instance.marchAutoFillToggle;
		if (shouldAutoFill)
			AutoFill();

		LoadAllyStats();
		UpdateGatheringTime();
	}

	public override void OnHide()
	{
		base.OnHide();

		// The troop and hero triggers are removed only under auto fill, which mirrors
		// UpdateMarchStats.
		if (TutorialController.RunningInstance != null)
		{
			SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(tabTrigger);
			if (shouldAutoFill)
			{
				SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(troopTrigger);
				SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(heroTrigger);
			}
			SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(marchReadyTrigger);
		}

		// UnregisterObservers needs the site and activity keys, so it must run before they are
		// cleared.
		UnregisterObservers();
		site = null;
		activity = null;
	}

	/// <summary>
	/// Each push of the dialog starts on the troop tab, and SetState is run through OnTabClicked.
	/// </summary>
	public override void OnPush()
	{
		base.OnPush();

		troopTab.isOn = true;
		dragonTab.isOn = false;
		OnTabClicked(true);
	}

	public override void OnPop()
	{
		base.OnPop();
	}

	/// <summary>
	/// The three cap attribute keys all route to OnMarchCapUpdate. The activity and site observers
	/// are added only in the case whose Setup stored them. Each tutorial hook handler is also
	/// called at once with the current hook set, so the blocked flags are correct before the first
	/// auto fill.
	/// </summary>
	private void RegisterObservers()
	{
		Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.MARCH_TROOP_CAP_ADDITION, OnMarchCapUpdate);
		Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.ATTACKER_REINFORCEMENT_MARCH_CAP_ADDITION, OnMarchCapUpdate);
		Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.DEFENDER_REINFORCEMENT_MARCH_CAP_ADDITION, OnMarchCapUpdate);
		if (mode == Mode.ACTIVITY && activity != null)
		{
			Singleton<RealmStore>.Instance.activities.ObserveKey(activity.key, OnActivityUpdate);
		}
		if (IsDefending && site != null)
		{
			Singleton<RealmStore>.Instance.sites.ObserveKey(site.key, OnSiteUpdate);
		}
		Singleton<TroopStore>.Instance.cityTroops.Observe(OnCityTroopsUpdate);
		AllyStore.Instance.allyStatsInfo.Observe(OnAllyStatsUpdate);
		
		if (TutorialController.RunningInstance != null)
		{
			SingletonBehaviour<TutorialController>.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.PREVENT_AUTO_FILL, OnTutorialAutoFillUpdate);
			OnTutorialAutoFillUpdate(null, SingletonBehaviour<TutorialController>.Instance.activeHooksByType.GetValueOrNull(TutorialHook.HookType.PREVENT_AUTO_FILL));
			SingletonBehaviour<TutorialController>.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.PREVENT_DRAGON_FILL, OnTutorialDragonFillUpdate);
			OnTutorialDragonFillUpdate(null, SingletonBehaviour<TutorialController>.Instance.activeHooksByType.GetValueOrNull(TutorialHook.HookType.PREVENT_DRAGON_FILL));
		}
	}

	/// <summary>
	/// Removes the activity and site observers whenever those fields are non-null, whatever the
	/// mode.
	/// </summary>
	private void UnregisterObservers()
	{
		Singleton<TroopStore>.Instance.cityTroops.RemoveObservation(OnCityTroopsUpdate);
		Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.MARCH_TROOP_CAP_ADDITION, OnMarchCapUpdate);
		Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.ATTACKER_REINFORCEMENT_MARCH_CAP_ADDITION, OnMarchCapUpdate);
		Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.DEFENDER_REINFORCEMENT_MARCH_CAP_ADDITION, OnMarchCapUpdate);
		if (activity != null)
		{
			Singleton<RealmStore>.Instance.activities.RemoveObservationOnKey(activity.key, OnActivityUpdate);
		}
		if (site != null)
		{
			Singleton<RealmStore>.Instance.sites.RemoveObservationOnKey(site.key, OnSiteUpdate);
		}
		AllyStore.Instance.allyStatsInfo.RemoveObservation(OnAllyStatsUpdate);
		SingletonBehaviour<TutorialController>.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.PREVENT_AUTO_FILL, OnTutorialAutoFillUpdate);
		SingletonBehaviour<TutorialController>.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.PREVENT_DRAGON_FILL, OnTutorialDragonFillUpdate);
	}

	/// <summary>
	/// Adapter that lets the attribute observers, which pass old and new values, reuse the
	/// parameterless update.
	/// </summary>
	private void OnMarchCapUpdate(object oldValue, object newValue)
	{
		OnMarchCapUpdate();
	}

	/// <summary>
	/// Offensive, gathering and land marches use a cap that depends on the selected dragons. Rally
	/// joins and defence use reinforcement caps. Any other march type keeps the previous marchCap
	/// before the activity limit is applied. Example: a defence cap of 5000 with a site allowing
	/// 20000 and already holding 18000 gives min(5000, 2000) = 2000.
	/// </summary>
	private void OnMarchCapUpdate()
	{
		if (marchType == MarchType.USER_OFFENSIVE_STATIC || marchType == MarchType.USER_GATHERING || userLandPve != null)
		{
			marchCap = (ulong)Singleton<AttributeStore>.Instance.Query(
				AttributeType.MARCH_TROOP_CAP, 0.0f, AttributeContext.NONE, AttributeTarget.GENERAL,
				AttributeModifier.ALL, new List<int>(selectedHeros.Keys), null, true, true);
		}
		else if (marchType == MarchType.USER_RALLY_JOIN)
		{
			marchCap = (ulong)Singleton<AttributeStore>.Instance.Query(
				AttributeType.ATTACKER_REINFORCEMENT_MARCH_CAP, 0.0f, AttributeContext.NONE, AttributeTarget.GENERAL,
				AttributeModifier.ALL, null, null, true, true);
		}
		else if (marchType == MarchType.USER_DEFENSIVE)
		{
			marchCap = (ulong)Singleton<AttributeStore>.Instance.Query(
				AttributeType.DEFENDER_REINFORCEMENT_MARCH_CAP, 0.0f, AttributeContext.NONE, AttributeTarget.GENERAL,
				AttributeModifier.ALL, null, null, true, true);
			if (site != null)
			{
				var reinforcementCap = site.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_CAP);
				var reinforcementSize = site.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_SIZE);
				// Mathf.Min works in float, and the result is cast back to ulong.
				marchCap = (ulong)Mathf.Min(marchCap, reinforcementCap - reinforcementSize);
			}
		}

		if (mode == Mode.ACTIVITY)
		{
			if (activity != null)
			{
				// Limits the cap to the activity's free space. Example: capacity 10000 and size
				// 9500 limit the cap to 500. When there is no activity the cap is zero.
				marchCap = (ulong)Mathf.Min(marchCap, (activity.capacity ?? 0) - (activity.size ?? 0));
			}
			else
			{
				marchCap = 0;
			}
		}

		// Runs before the cells and the counters are refreshed, so they show the refilled
		// selection against the new cap.
		if (shouldAutoFill)
			AutoFill();

		UpdateTroopCaps();
		UpdateSelectedTroops();
	}

	/// <summary>
	/// Rebuilds the troop list and keeps earlier selections, clamped to what the city now holds.
	/// For marches that are neither PvE nor gathering, the bar's maximum is the power of all city
	/// troops, so that is recomputed first.
	/// </summary>
	private void OnCityTroopsUpdate()
	{
		if (!IsPve && !IsGathering)
		{
			SetupProgress();
		}

		var attribute = AttributeType.ATTACK;
		var context = GetContext(attribute);
		var biome = GetBiome();

		// A copy is taken before clearing, so old choices can be restored. Example: 300 of a type
		// were chosen and the city now holds 120, so 120 stays selected.
		var onceSelectedTroops = new Dictionary<int, ulong>(selectedTroops);
		selectedTroops.Clear();
		selectedTroopsCount = 0;

		troops.Clear();
		var troopsComparisonBuffer = new List<Troop>();
		troopsComparisonBuffer.AddRange(Singleton<TechTreeStore>.Instance.techTree.troops.Values);
		troopsComparisonBuffer.Sort((troop1, troop2) => CompareTroop(troop1, troop2, attribute, context, biome, false));
		foreach (var troop in troopsComparisonBuffer)
		{
			// Unlocked types are listed even when none are owned. Locked types are listed only
			// while some are owned.
			if (TroopStore.IsTroopUnlocked(troop.id) || Singleton<TroopStore>.Instance.GetTroopCountForType(troop.id) != 0)
			{
				troops.Add(troop);
				
				if (onceSelectedTroops.ContainsKey(troop.id))
				{
					var troopCount = (ulong)Mathf.Min(Singleton<TroopStore>.Instance.GetCityTroopCount(troop.id), onceSelectedTroops[troop.id]);
					selectedTroops[troop.id] = troopCount;
					selectedTroopsCount += troopCount;
				}
			}
		}

		if (shouldAutoFill)
			AutoFill();

		// The table is reloaded only while the troop tab is shown. SetState reloads it when the
		// user switches back.
		if (state == State.TROOP_SELECT)
			troopTableView.ReloadData();

		UpdateSelectedTroops();
	}

	/// <summary>
	/// Shows the ally attack bonus for this biome, after the ALLY_STATS_GAINED attribute is
	/// applied, as a percentage in the extra info text. When no stats are loaded it shows zero.
	/// Auto fill runs again because the bonus changes how much attack each troop gives.
	/// </summary>
	private void OnAllyStatsUpdate()
	{
		float attackBonusPercentage = 0.0f;

		if (allyStats != null)
		{
			var biome = GetBiome();
			attackBonusPercentage = Singleton<AttributeStore>.Instance.QuerySingleIndexed(
				AttributeType.ALLY_STATS_GAINED, allyStats.GetAttackMultiplier(biome),
				AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL,
				AttributeTarget.PER_BIOME, biome);
		}

		extraInfoText.text = string.Format(new LocalizedString("Ally Bonus: +{0}"),
			AttributeDisplayRule.DisplayPercent.ApplyRule(attackBonusPercentage));

		if (shouldAutoFill)
			AutoFill();
		UpdateMarchStats();
	}

	/// <summary>
	/// A null update keeps the last known site, so later reads and UnregisterObservers still have a
	/// site.
	/// </summary>
	private void OnSiteUpdate(Site oldSite, Site newSite)
	{
		if (newSite != null)
		{
			site = newSite;
		}
		SetupProgress();
		OnMarchCapUpdate();
	}

	/// <summary>
	/// Like OnSiteUpdate, a null update keeps the current activity. The bar and the cap are then
	/// recomputed against its new size.
	/// </summary>
	private void OnActivityUpdate(Activity oldActivity, Activity newActivity)
	{
		if (newActivity != null)
		{
			activity = newActivity;
		}
		SetupProgress();
		OnMarchCapUpdate();
	}

	/// <summary>
	/// Acts only when the blocked state changes. When a block starts while auto fill is in effect,
	/// the dragons and troops are cleared; shouldAutoFill is checked before the flag is set, so it
	/// still shows the unblocked state. Once the flag is stored, shouldAutoFill stays false while
	/// blocked, so the fill at the end runs only when the block lifts.
	/// </summary>
	private void OnTutorialAutoFillUpdate(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newSet)
	{
		bool willTutorialBlockAutoFill = (newSet != null && newSet.Count > 0);
		if (tutorialAutoFillBlocked != willTutorialBlockAutoFill)
		{
			if (willTutorialBlockAutoFill && shouldAutoFill)
			{
				for (int i = 0; i < userHeroes.Count; i++)
				{
					if (selectedHeros.ContainsKey(userHeroes[i].heroType))
						RemoveDragon(userHeroes[i]);
				}
				selectedTroops.Clear();
				selectedTroopsCount = 0;
				if (state == State.TROOP_SELECT)
					troopTableView.ReloadData();

				UpdateSelectedTroops();
			}
			tutorialAutoFillBlocked = willTutorialBlockAutoFill;
			if (shouldAutoFill)
				AutoFill();
		}
	}

	/// <summary>
	/// Starting a dragon block removes only the chosen dragons and keeps the troops. Lifting the
	/// block fills again if auto fill is wanted.
	/// </summary>
	private void OnTutorialDragonFillUpdate(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newSet)
	{
		bool willTutorialBlockDragonFill = (newSet != null && newSet.Count > 0);
		if (tutorialDragonFillBlocked != willTutorialBlockDragonFill)
		{
			if (willTutorialBlockDragonFill && shouldAutoFill)
			{
				for (int i = 0; i < userHeroes.Count; i++)
				{
					if (selectedHeros.ContainsKey(userHeroes[i].heroType))
						RemoveDragon(userHeroes[i]);
				}
				UpdateSelectedTroops();
			}
			tutorialDragonFillBlocked = willTutorialBlockDragonFill;
			if (!willTutorialBlockDragonFill && shouldAutoFill)
				AutoFill();
		}
	}

	/// <summary>
	/// Picks dragons and then troops greedily until the target power is reached or the cap runs
	/// out. PvE targets PvE attack times maxAttackRatio for a world site, or the land attack.
	/// Gathering targets the node size, using carry as power. Any other march targets
	/// ulong.MaxValue, so it fills the cap with the best troops.
	/// </summary>
	private void AutoFill()
	{
		// Removes every chosen dragon first, then adds dragons in userHeroes order until
		// CanSelectDragon, which only counts slots, refuses one.
		for (int i = 0; i < userHeroes.Count; i++)
		{
			if (selectedHeros.ContainsKey(userHeroes[i].heroType))
				RemoveDragon(userHeroes[i]);
		}
		if (marchType != MarchType.USER_DEFENSIVE && marchType != MarchType.USER_RALLY_JOIN && !tutorialDragonFillBlocked)
		{
			for (int i = 0; i < userHeroes.Count && CanSelectDragon(userHeroes[i]); i++)
				AddDragon(userHeroes[i]);
		}

		var heroIds = new List<int>(selectedHeros.Keys);
		var attribute = IsGathering ? AttributeType.GATHERING_RATE : AttributeType.ATTACK;
		var biome = GetBiome();
		var context = GetContext(attribute);

		ulong powerRequired = ulong.MaxValue;
		ulong currentPower = 0;
		if (IsPve)
		{
			if (site != null && site.siteType == SiteType.WORLD_PVE && site.pve != null)
				powerRequired = (ulong)(site.pve.attack * site.pve.maxAttackRatio);
			else
				powerRequired = (ulong)userLandPve.LandPve.attack;
		}
		else if (IsGathering)
		{
			powerRequired = site.size ?? 0;
		}

		selectedTroops.Clear();
		selectedTroopsCount = 0;

		var sampleTroopsComparisonBuffer = new List<Troop>();
		sampleTroopsComparisonBuffer.AddRange(Singleton<TechTreeStore>.Instance.techTree.troops.Values);
		// For gathering, troops are sorted by tier first; otherwise they are sorted by descending
		// per-unit attack. Only unlocked types are used here, unlike the displayed list.
		sampleTroopsComparisonBuffer.Sort((troop1, troop2) => CompareTroop(troop1, troop2, attribute, context, biome, IsGathering));
		foreach (var troop in sampleTroopsComparisonBuffer)
		{
			bool troopIsUnlocked = TroopStore.IsTroopUnlocked(troop.id);

			if (troopIsUnlocked)
			{
				var alreadyOwnedTroops = Singleton<TroopStore>.Instance.GetCityTroopCount(troop.id);

				// The number available is the smaller of the owned count and the cap still unused.
				var troopsLeft = alreadyOwnedTroops < (marchCap - selectedTroopsCount) ? alreadyOwnedTroops : (marchCap - selectedTroopsCount);

				sampleTroops.Clear();
				sampleTroops[troop.id] = 1;
				float attack;
				long carry;
				// Stats for a single unit with the chosen dragons. The code treats this per-unit
				// value as scaling linearly with the count.
				CombatMath.CalculateMarchStats(sampleTroops, heroIds, context, biome, site, out attack, out carry);
				double sampleTroopPower = IsGathering ? carry : attack;

				// Takes the ceiling of the remaining need divided by per-unit power. Example: need
				// 1000 at 30 per unit gives 33, and 33 × 30 = 990 < 1000, so 34. If only 20 are
				// available, 20 are taken and the power becomes 600. A next type at 25 per unit
				// needs 400 / 25 = 16, and the loop stops at 1000.
				ulong troopsRequired = (ulong)((powerRequired - currentPower) / sampleTroopPower);
				if (troopsRequired * sampleTroopPower < (powerRequired - currentPower))
				{
					troopsRequired += 1;
				}
				var troopsToSelect = troopsLeft < troopsRequired ? troopsLeft : troopsRequired;

				currentPower += (ulong)(troopsToSelect * sampleTroopPower);
				if (troopsToSelect > 0)
				{
					selectedTroops[troop.id] = troopsToSelect;
					selectedTroopsCount += troopsToSelect;
				}
				else
				{
					selectedTroops.Remove(troop.id);
				}

				if (currentPower >= powerRequired)
				{
					break;
				}
			}
		}
		// The table is refreshed only when it is visible, then the counters, stats and slots are
		// updated.
		if (state == State.TROOP_SELECT)
			troopTableView.ReloadData();

		UpdateSelectedTroops();
	}

	/// <summary>
	/// Skipped for gathering and activity marches. When the store marks the stats as stale, they
	/// are fetched with a spinner and applied in the success callback. Otherwise the cached stats
	/// are applied at once.
	/// </summary>
	private void LoadAllyStats()
	{
		if (!IsGathering && mode != Mode.ACTIVITY)
		{
			if (AllyStore.Instance.statsNeedsUpdate)
			{
				ActivityIndicatorController.StartActivityIndicator(gameObject);
				AllyManager.GetAllyStatsInfo(
					response =>
					{
						ActivityIndicatorController.StopActivityIndicator(gameObject);
						OnAllyStatsUpdate();
					},
					KrakenUtility.GetDefaultFailureCallback(gameObject),
					ignoreErrorCache: true
				);
			}
			else
			{
				OnAllyStatsUpdate();
			}
		}
	}

	/// <summary>
	/// Time is ceil(min(node size, carry) / rate) seconds. Example: size 5000, carry 3000 and rate
	/// 2.5 per second give 1200 seconds. With no rate, for example when nothing is selected, the
	/// default time string stays.
	/// </summary>
	private void UpdateGatheringTime()
	{
		if (IsGathering && site.resourceNode != null)
		{
			float rate;
			CombatMath.CalculateGatherRate(selectedTroops, new List<int>(selectedHeros.Keys), GetContext(AttributeType.GATHERING_RATE), GetBiome(), site, out rate);

			extraInfoText.text = KrakenUtility.DEFAULT_TIME_STRING;
			if (rate > 0)
			{
				var quantity = (long)Mathf.Min(site.size ?? 0, carry);
				var seconds = (long)Mathf.Ceil(quantity / rate);
				extraInfoText.text = string.Format(new LocalizedString("Gathering time: {0}"),
					KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(seconds)));
			}
		}
	}

	/// <summary>
	/// The fill starts after the sprite's left and right borders, converted by ×100 /
	/// pixelsPerUnit. Example: borders of 10 + 10 at 100 pixels per unit start the fill at 20, so a
	/// 520-wide bar has a fill length of 500. Each case below sets the bar maximum and may move the
	/// target marker and the stripe.
	/// </summary>
	private void SetupProgress()
	{
		float fillBarStart = (progress.progressBar.sprite.border.x + progress.progressBar.sprite.border.z) * 100.0f / progress.progressBar.sprite.pixelsPerUnit;
		float fillBarLength = (progress.transform as RectTransform).rect.size.x - fillBarStart;

		if (IsPve)
		{
			float maxAttack;
			if (site != null && site.siteType == SiteType.WORLD_PVE && site.pve != null)
			{
				pveAttack = site.pve.attack;
				maxAttack = site.pve.attack * site.pve.maxAttackRatio;
			}
			else
			{
				pveAttack = userLandPve.LandPve.attack;
				maxAttack = userLandPve.LandPve.attack;
			}

			// The bar maximum is attack × maxAttackRatio. Example: attack 8000 and ratio 1.25 give
			// 10000, and the marker sits at 20 + 0.8 × 500 = 420. A land target uses its attack as
			// the maximum, so the marker sits at the end.
			progress.Setup(maxAttack);

			var displayedAttackPoint = fillBarStart + Mathf.Clamp(pveAttack / maxAttack, 0.0f, 1.0f) * fillBarLength;
			targetPOIContainer.anchoredPosition = new Vector2(displayedAttackPoint, targetPOIContainer.anchoredPosition.y);
			progressStripe.offsetMin = new Vector2(displayedAttackPoint, progressStripe.offsetMin.y);
		}
		else if (IsGathering)
		{
			// For gathering, the marker is at the end of the bar and the maximum is the node size,
			// so a full bar means the whole node can be carried.
			var displayedCarryValuePoint = fillBarStart + fillBarLength;
			targetPOIContainer.anchoredPosition = new Vector2(displayedCarryValuePoint, targetPOIContainer.anchoredPosition.y);
			progressStripe.offsetMin = new Vector2(displayedCarryValuePoint, progressStripe.offsetMin.y);
			progress.Setup(site.size ?? 0.0f);
		}
		else if (IsDefending)
		{
			if (site != null)
			{
				var reinforcementCap = site.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_CAP);
				var reinforcementSize = site.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_SIZE);
				// The maximum is the free reinforcement space, clamped so that an over-full site
				// shows zero rather than a negative value.
				progress.Setup(Math.Max(reinforcementCap - reinforcementSize, 0));
			}
			else
			{
				progress.Setup(0);
			}
		}
		else if (mode == Mode.ACTIVITY)
		{
			var displayedCarryValuePoint = fillBarStart + fillBarLength;
			targetPOIContainer.anchoredPosition = new Vector2(displayedCarryValuePoint, targetPOIContainer.anchoredPosition.y);
			progressStripe.offsetMin = new Vector2(displayedCarryValuePoint, progressStripe.offsetMin.y);
			if (activity != null)
			{
				progress.Setup(activity.AvailableSize);
			}
			else
			{
				progress.Setup(0);
			}
		}
		else
		{
			// With no target value, the maximum is the power of every city troop with every user
			// hero, and the stripe is reset to the bar's start.
			var heroIds = new List<int>();
			foreach (var userHero in userHeroes)
				heroIds.Add(userHero.heroType);

			var maxAttack = default(float);
			var carry = default(long);

			var cityTroops = new Dictionary<int, ulong>(Singleton<TroopStore>.Instance.cityTroops.Count);
			foreach (var kvp in Singleton<TroopStore>.Instance.cityTroops)
			{
				cityTroops[kvp.Key] = kvp.Value;
			}
			CombatMath.CalculateMarchStats(cityTroops, heroIds, GetContext(), GetBiome(), site, out maxAttack, out carry);
			progress.Setup(maxAttack);
			progressStripe.offsetMin = new Vector2(0.0f, progressStripe.offsetMin.y);
		}
	}

	/// <summary>
	/// Speed comes from the current selection. Only site and activity marches have coordinates, so
	/// in land mode the text is left unchanged, and its container is hidden there anyway.
	/// </summary>
	private void UpdateMarchTime()
	{
		float speed = CombatMath.CalculateMarchSpeed(selectedTroops, new List<int>(selectedHeros.Keys), GetContext());
		if (mode == Mode.SITE && site != null)
		{
			marchTimeText.text = KrakenUtility.GetMarchTimeToSite(site.x, site.y, speed);
		}
		else if (mode == Mode.ACTIVITY && activity != null)
		{
			marchTimeText.text = KrakenUtility.GetMarchTimeToSite(activity.x, activity.y, speed);
		}
	}

	/// <summary>
	/// Swaps the tutorial tab trigger to the new tab's name, then switches the containers, arrows
	/// and text colors. Exactly one of the four send buttons is shown: gather, defend, rally join,
	/// or attack for everything else.
	/// </summary>
	private void SetState(State newState)
	{
		if (TutorialController.RunningInstance != null)
		{
			SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(tabTrigger, false);
			_tabTrigger.strParameter = string.Format("{0}-{1}Tab",
				GetType().Name, newState.ToString().ToCamelCase());
			SingletonBehaviour<TutorialController>.Instance.AddTrigger(tabTrigger);
		}

		state = newState;

		bool showTroopContainer = state == State.TROOP_SELECT;
		dragonContainer.SetActive(!showTroopContainer);
		troopContainer.SetActive(showTroopContainer);
		dragonTabArrow.gameObject.SetActive(!showTroopContainer);
		troopTabArrow.gameObject.SetActive(showTroopContainer);
		dragonTabLayout.SetTextColor(!showTroopContainer ? Color.white : Color.grey);
		troopTabLayout.SetTextColor(showTroopContainer ? Color.white : Color.grey);

		gatherButton.gameObject.SetActive(IsGathering);
		defendButton.gameObject.SetActive(!IsGathering && marchType == MarchType.USER_DEFENSIVE);
		rallyJoinButton.gameObject.SetActive(!IsGathering && marchType == MarchType.USER_RALLY_JOIN);
		attackButton.gameObject.SetActive(!IsGathering && marchType != MarchType.USER_DEFENSIVE && marchType != MarchType.USER_RALLY_JOIN);

		// Only the list that is now visible is refreshed.
		if (!showTroopContainer)
			dragonGridView.OnDataSetChanged();
		else
			troopTableView.ReloadData();
	}

	/// <summary>
	/// Recomputes attack and carry for the selection and stores carry. Gathering shows carry capped
	/// at the node size, reinforcement and activity show count against free space, and other
	/// marches show attack. Afterwards the bar is colored, the load stats and march time are
	/// updated, and the attack button and tutorial triggers are set.
	/// </summary>
	private void UpdateMarchStats()
	{
		float attack;
		long carry;
		CombatMath.CalculateMarchStats(selectedTroops, new List<int>(selectedHeros.Keys), GetContext(), GetBiome(), site, out attack, out carry);
		this.carry = (ulong)carry;

		if (IsGathering)
		{
			powerText.text = KrakenUtility.FormatDecimal((ulong)Mathf.Min(this.carry, site.size ?? 0));
			progress.SetProgress(this.carry);
			powerContainerPowerText.text = KrakenUtility.FormatDecimal((long)attack, false, false);
			UpdateGatheringTime();
		}
		else if (IsDefending)
		{
			if (site == null)
			{
				powerText.text = KrakenUtility.FormatDecimal((long)selectedTroopsCount, false, false);
			}
			else
			{
				var reinforcementCap = site.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_CAP);
				var reinforcementSize = site.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_SIZE);
				var reinforcementSpace = Math.Max(reinforcementCap - reinforcementSize, 0);
				powerText.text = string.Format(new LocalizedString("{0}/{1}"),
					KrakenUtility.FormatDecimal((long) selectedTroopsCount, false, false),
					KrakenUtility.FormatDecimal(reinforcementSpace));
			}
			progress.SetProgress(selectedTroopsCount);
			powerContainerPowerText.text = KrakenUtility.FormatDecimal((long)attack, false, false);
		}
		else if (mode == Mode.ACTIVITY)
		{
			powerText.text = string.Format(new LocalizedString("{0}/{1}"),
				KrakenUtility.FormatDecimal((long)selectedTroopsCount, false, false),
				KrakenUtility.FormatDecimal((long)(activity != null ? activity.AvailableSize : 0)));
			progress.SetProgress(selectedTroopsCount);
			powerContainerPowerText.text = KrakenUtility.FormatDecimal((long)attack, false, false);
		}
		else
		{
			powerText.text = KrakenUtility.FormatDecimal((long)attack, false, false);
			progress.SetProgress(attack);
		}

		// For PvE the bar is green once attack reaches the target. Below the target it is red, and
		// the overlay alpha is clamp(3r − 1) for r = attack / pveAttack. For example, r = 0.5
		// gives 0.5, r = 0.6 gives 0.8, and r ≤ 1/3 leaves the overlay clear.
		if (IsPve)
		{
			if (attack >= pveAttack)
			{
				progress.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_GREEN, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_DARK);
				progressFillOverlay.gameObject.SetActive(false);
			}
			else
			{
				progress.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_RED, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_DARK);
				progressFillOverlay.color = new Color(1, 1, 1, Mathf.Clamp(attack / pveAttack * 3.0f - 1.0f, 0, 1));
				progressFillOverlay.gameObject.SetActive(true);
			}
			
		}
		else
		{
			progress.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_BLUE, ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_DARK);
			progressFillOverlay.gameObject.SetActive(false);
		}

		if (IsGathering && site.resourceNode != null)
		{
			assetStore.GetRewardIconAssetAsync(this, site.resourceNode.RewardType, site.resourceNode.rewardId, SizeVarientSprite.Size.SMALL,
				sprite => resourceLayout.icon.sprite = sprite);

			var size = site.size ?? 0;
			carryLayout.statText = string.Format(new LocalizedString("{0} /"),
				KrakenUtility.FormatDecimal((long)Mathf.Min(this.carry, size)));
			resourceLayout.statText = KrakenUtility.FormatDecimal(size);
		}
		else
		{
			carryLayout.statText = KrakenUtility.FormatDecimal(this.carry);
			resourceLayout.statText = KrakenUtility.FormatDecimal(0);
		}

		UpdateMarchTime();

		var hasTroops = selectedTroopsCount != 0;
		// Attack needs troops, dragons unless the user owns none, and for PvE enough attack. The
		// other buttons are set in UpdateActionButtons.
		var hasHeroes = selectedHeros.Count > 0 || Singleton<HeroStore>.Instance.ownedHeroTypes.Count == 0;
		var hasEnoughAttack = !IsPve || attack >= pveAttack;
		attackButton.Actionable = hasTroops && hasHeroes && hasEnoughAttack;

		if (attackButton.Actionable)
		{
			SingletonBehaviour<TutorialController>.Instance.AddTrigger(troopTrigger);
			SingletonBehaviour<TutorialController>.Instance.AddTrigger(heroTrigger);
			SingletonBehaviour<TutorialController>.Instance.AddTrigger(marchReadyTrigger);
		}
		else
		{
			// Troop and hero triggers are removed only under auto fill. When auto fill is off,
			// they are left as they were.
			if (shouldAutoFill)
			{
				SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(troopTrigger);
				SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(heroTrigger);
			}
			SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(marchReadyTrigger);
		}
	}

	/// <summary>
	/// Compares against the target's base attack, not the bar maximum scaled by maxAttackRatio. It
	/// returns false when there is no PvE target, and it also refreshes carry as a side effect.
	/// </summary>
	private bool WillAttackSucceed()
	{
		float attack;
		long carry;
		CombatMath.CalculateMarchStats(
			selectedTroops, new List<int>(selectedHeros.Keys), GetContext(), GetBiome(), site, out attack, out carry);
		this.carry = (ulong)carry;

		long? attackRequired = null;
		if (site != null && site.siteType == SiteType.WORLD_PVE && site.pve != null)
		{
			attackRequired = site.pve.attack;
		}
		else if (userLandPve != null)
		{
			attackRequired = userLandPve.LandPve.attack;
		}
		return attackRequired != null && attack >= attackRequired.Value;
	}

	/// <summary>
	/// Badges mark the tabs that have nothing selected. Gathering needs both troops and dragons,
	/// while defence and rally join need troops and no dragons.
	/// </summary>
	private void UpdateActionButtons()
	{
		var hasTroops = selectedTroopsCount != 0;
		var hasHeroes = selectedHeros.Count > 0;
		troopBadge.SetActive(!hasTroops);
		dragonBadge.SetActive(!hasHeroes);

		gatherButton.Actionable = hasTroops && hasHeroes;
		defendButton.Actionable = hasTroops && !hasHeroes;
		rallyJoinButton.Actionable = hasTroops && !hasHeroes;
	}

	/// <summary>
	/// Returns the localized name of what is missing, to be placed into "No {0}!" alerts, or null
	/// when both troops and dragons are present.
	/// </summary>
	private string GetMissingMarchComponent()
	{
		if (selectedTroopsCount <= 0 && selectedHeros.Count <= 0)
			return new LocalizedString("dragons and troops");
		if (selectedTroopsCount <= 0)
			return new LocalizedString("troops");
		if (selectedHeros.Count <= 0)
			return new LocalizedString("dragons");
		return null;
	}

	/// <summary>
	/// Sorts descending by the single-unit attribute value, and breaks ties by the higher sortRank.
	/// With sortByTierFirst and different tiers, the lower tier comes first, for example tier 1
	/// before tier 3.
	/// </summary>
	private static int CompareTroop(Troop a, Troop b, AttributeType attribute, AttributeContext context, int biome, bool sortByTierFirst)
	{
		if (a.tier != b.tier && sortByTierFirst)
		{
			return a.tier.CompareTo(b.tier);
		}
		else
		{
			var aAttribute = TroopService.GetTroopAttributeSingle(a, attribute, 1f, context, null, biome);
			var bAttribute = TroopService.GetTroopAttributeSingle(b, attribute, 1f, context, null, biome);
			if (aAttribute == bAttribute)
			{
				return -(a.sortRank.CompareTo(b.sortRank));
			}
			return -(aAttribute.CompareTo(bAttribute));
		}
	}

	/// <summary>
	/// True when the unfolding service showed its modal for this march type, site type or activity
	/// type. Callers stop sending in that case.
	/// </summary>
	private bool ShowMissingMarchUnfoldingModal()
	{
		return UnfoldingService.ShowMissingMarchUnfoldingModal(marchType, site != null ? (SiteType?)site.siteType : null, activity != null ? (ActivityType?)activity.activityType : null);
	}

	/// <summary>
	/// Reacts only to a toggle turning on, so the other tab turning off does not call SetState.
	/// </summary>
	public void OnTabClicked(bool active)
	{
		if (active)
		{
			if (troopTab.isOn)
				SetState(State.TROOP_SELECT);
			else if (dragonTab.isOn)
				SetState(State.HERO_SELECT);
		}
	}

	/// <summary>
	/// Saves the preference. Turning it on sets the flag and fills at once. Turning it off while
	/// auto fill is in effect clears the dragons and troops it chose.
	/// </summary>
	public void OnAutoToggle(bool toggleValue)
	{
		PreferenceStore.Instance.marchAutoFillToggle = toggleValue;
		if (toggleValue)
		{
			shouldAutoFill = true;
			AutoFill();
		}
		else if (shouldAutoFill)
		{
			for (int i = 0; i < userHeroes.Count; i++)
			{
				if (selectedHeros.ContainsKey(userHeroes[i].heroType))
					RemoveDragon(userHeroes[i]);
			}
			selectedTroops.Clear();
			selectedTroopsCount = 0;
			if (state == State.TROOP_SELECT)
				troopTableView.ReloadData();

			UpdateSelectedTroops();
		}
	}

	/// <summary>
	/// Returns early without dragons, when the user owns some, or without troops, or when the
	/// unfolding modal shows. Only offensive site marches and land attacks are sent. The spinner is
	/// started before each request and stopped by the success handler or the default failure
	/// callback.
	/// </summary>
	public void OnAttackPressed()
	{
		if (Singleton<HeroStore>.Instance.ownedHeroTypes.Count > 0 && selectedHeros.Count <= 0)
			return;
		if (selectedTroopsCount <= 0)
			return;
		
		if (ShowMissingMarchUnfoldingModal())
			return;
		
		if (selectedTroopsCount > marchCap)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Over March Cap!"),
				new LocalizedString("You are trying to send too many troops"));
		}

		if (mode == Mode.SITE)
		{
			ActivityIndicatorController.StartActivityIndicator(gameObject);
			
			var heroIds = new List<int>(selectedHeros.Keys);
			if (marchType == MarchType.USER_OFFENSIVE_STATIC)
			{
				WorldManager.SendUserOffensiveMarch(
					site.objectType, site.objectId, site.x, site.y, heroIds, selectedTroops, 0, rallyDuration,
					OnSendMarchSuccess, KrakenUtility.GetDefaultFailureCallback(gameObject, ignoreCache: false));
			}
		}
		else if (mode == Mode.LAND)
		{
			ActivityIndicatorController.StartActivityIndicator(gameObject);
			var heroIds = new List<int>(selectedHeros.Keys);
			CityManager.AttackLandPve(userLandPve.landId, heroIds, selectedTroops, OnAttackLandPveSuccess, KrakenUtility.GetDefaultFailureCallback(gameObject), true);
		}
	}

	/// <summary>
	/// Reinforcements refuse any chosen dragon with an alert. A defensive march is sent only for a
	/// site in site mode.
	/// </summary>
	public void OnDefendPressed()
	{
		if (selectedTroopsCount <= 0)
			return;

		if (ShowMissingMarchUnfoldingModal())
			return;

		if (selectedHeros.Count > 0)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Dragon Chosen!"),
				new LocalizedString("You cannot send dragons as reinforcements"));
			return;
		}

		if (selectedTroopsCount > marchCap)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Over Reinforcement March Cap!"),
				new LocalizedString("You are trying to send too many troops"));
		}
		
		if (mode == Mode.SITE && site != null)
		{
			ActivityIndicatorController.StartActivityIndicator(gameObject);
			if (marchType == MarchType.USER_DEFENSIVE)
			{
				WorldManager.SendUserDefensiveMarch(site.objectType, site.objectId, site.x, site.y,
					selectedTroops, OnSendMarchSuccess, KrakenUtility.GetDefaultFailureCallback(gameObject, ignoreCache: false));
			}
		}
	}

	/// <summary>
	/// Sends only for an offensive reinforce activity with a rally-join march type. It targets the
	/// activity's site and passes the activity's object id.
	/// </summary>
	public void OnRallyJoinPressed()
	{
		if (selectedTroopsCount <= 0)
			return;

		if (ShowMissingMarchUnfoldingModal())
			return;

		if (selectedHeros.Count > 0)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Dragon Chosen!"),
				new LocalizedString("You cannot send dragons as reinforcements"));
			return;
		}

		if (selectedTroopsCount > marchCap)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Over Reinforcement March Cap!"),
				new LocalizedString("You are trying to send too many troops"));
		}

		if (mode == Mode.ACTIVITY)
		{
			ActivityIndicatorController.StartActivityIndicator(gameObject);
			if (activity != null && activity.activityType == ActivityType.OFFENSIVE_REINFORCE && 
			    marchType == MarchType.USER_RALLY_JOIN)
			{
				WorldManager.SendUserRallyJoinMarch(activity.siteObjectType, activity.siteObjectId,
					activity.x, activity.y, selectedTroops, activity.objectId, OnSendMarchSuccess,
					KrakenUtility.GetDefaultFailureCallback(gameObject, ignoreCache: false));
			}
		}
	}

	/// <summary>
	/// Stops the spinner only if the caller still exists. An error whose message mentions "energy"
	/// offers a link to add energy, and any other error shows a generic alert with the error icon.
	/// </summary>
	private RemoteFailureCallback<JObject> GetMarchFailureCallback(GameObject caller)
	{
		return (data, message) => 
		{
			if (caller != null)
				ActivityIndicatorController.StopActivityIndicator(caller);
			var errorString = KrakenUtility.LogFailure(data, message);

			if (message.Contains("energy"))
			{
				KrakenScreenController.Instance.ShowConfirmationModal(message,
					new LocalizedString("Would you like to add energy?"),
					continueCallback: () => InventoryService.PveEnergyLink());
			}
			else
			{
				KrakenScreenController.Instance.ShowAlertModal(
					new LocalizedString("Whoops!"), errorString,
					uiAsset.misc.errorIcon, null, new LocalizedString("OK"));
			}
		};
	}

	/// <summary>
	/// Needs both dragons and troops. The activity id is passed only when the dialog's activity is
	/// a combat or resource-gathering activity; otherwise it is null.
	/// </summary>
	public void OnGatherPressed()
	{
		if (selectedHeros.Count <= 0 || selectedTroopsCount <= 0)
			return;

		if (ShowMissingMarchUnfoldingModal())
			return;

		if (selectedTroopsCount > marchCap)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Over March Cap!"),
				new LocalizedString("You are trying to send too many troops"));
		}

		ActivityIndicatorController.StartActivityIndicator(gameObject);
		var heroIds = new List<int>(selectedHeros.Keys);
		if (marchType == MarchType.USER_GATHERING)
		{
			int? activityId = null;
			if (activity != null)
			{
				if (activity.activityType == ActivityType.COMBAT || 
					activity.activityType == ActivityType.RESOURCE_GATHERING)
				{
					activityId = activity.objectId;
				}
			}

			WorldManager.SendUserGatheringMarch(site.objectType, site.objectId, site.x, site.y, heroIds,
				selectedTroops, activityId, OnSendMarchSuccess, KrakenUtility.GetDefaultFailureCallback(gameObject, ignoreCache: false));
		}
	}

	/// <summary>
	/// Names the missing troops or dragons first. If both are present and the attack would fail, it
	/// suggests, in this order, adding troops when below both the cap and the owned total, adding
	/// dragons when slots are free, training when owned troops are below the cap, and otherwise
	/// research. When none of these applies, no alert is shown.
	/// </summary>
	private void OnAttackNotActionable()
	{
		var missingMarch = GetMissingMarchComponent();
		if (missingMarch != null)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				string.Format(new LocalizedString("No {0}!"), missingMarch),
				string.Format(new LocalizedString("An attacking march must contain {0} to send into battle!"), missingMarch));
		}
		else if (!WillAttackSucceed())
		{
			// Total city troops over the listed types only. Example: cap 1000, owned 800 and 800
			// selected with full dragon slots leads to the training prompt.
			var troopCount = (ulong)0;
			foreach (var troop in troops)
			{
				troopCount += Singleton<TroopStore>.Instance.cityTroops.GetValueOrDefault(troop.id);
			}
			if (selectedTroopsCount < marchCap && selectedTroopsCount < troopCount)
			{
				KrakenScreenController.Instance.ShowAlertModal(
					new LocalizedString("Not Enough Power!"),
					new LocalizedString("Your march isn't strong enough to defeat this!\n\nTry adding more troops to the march to outmatch them."),
					continueText: new LocalizedString("Got it"));
			}
			else if (selectedHeros.Count < Singleton<AttributeStore>.Instance.GetValueForAttributeKey(AttributeKey.MARCH_HERO_SLOTS_ADDITION))
			{
				KrakenScreenController.Instance.ShowAlertModal(
					new LocalizedString("Not Enough Power!"),
					new LocalizedString("Your march isn't strong enough to defeat this!\n\nTry adding more dragons to the march to outmatch them."),
					continueText: new LocalizedString("Got it"));
			}
			else if (troopCount < marchCap)
			{
				KrakenScreenController.Instance.ShowConfirmationModal(
					new LocalizedString("Not Enough Power!"),
					new LocalizedString("Your march isn't strong enough to defeat this!\n\nTrain more troops to fill your march!"),
					continueText: new LocalizedString("Train"),
					continueCallback: () => TroopService.TrainingPitLink());
			}
			else
			{
				KrakenScreenController.Instance.ShowConfirmationModal(
					new LocalizedString("Not Enough Power!"),
					new LocalizedString("Your march isn't strong enough to defeat this!\n\nResearch dragon march cap, unlock better troops, upgrade your dragon, or buy allies for more power."),
					continueText: new LocalizedString("Research"),
					continueCallback: () => ResearchService.ResearchLink());
			}
		}
	}

	/// <summary>
	/// Only the case of missing troops or dragons raises an alert for gathering.
	/// </summary>
	private void OnGatherNotActionable()
	{
		var missingMarch = GetMissingMarchComponent();
		if (missingMarch != null)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				string.Format(new LocalizedString("No {0}!"), missingMarch),
				string.Format(new LocalizedString("A gathering march must contain {0} to gather resources!"), missingMarch));
		}
	}

	private void OnDefendNotActionable()
	{
		KrakenScreenController.Instance.ShowAlertModal(
			new LocalizedString("No troops!"),
			new LocalizedString("A defending march must contain troops to reinforce with!"));
	}

	private void OnRallyJoinNotActionable()
	{
		KrakenScreenController.Instance.ShowAlertModal(
			new LocalizedString("No troops!"),
			new LocalizedString("A rally join march must contain troops to reinforce with!"));
	}

	/// <summary>
	/// Stops the spinner. Rally joins and reinforcements just close the dialog when in the city
	/// view; otherwise they also close the realm menu, go to the realm and follow the march. Other
	/// marches close everything and follow. A packet with no march simply closes everything.
	/// </summary>
	private void OnSendMarchSuccess(UserMarchPacket marchPacket)
	{
		ActivityIndicatorController.StopActivityIndicator(gameObject);
		var march = marchPacket.RequestMarch;
		if (march != null)
		{
			if (march.marchType == MarchType.USER_RALLY_JOIN || march.marchType == MarchType.USER_DEFENSIVE)
			{
				if (SingletonBehaviour<NavigationController>.Instance.inCityView)
				{
					KrakenScreenController.Instance.HideDialog();
				}
				else
				{
					KrakenScreenController.Instance.HideDialog();
					KrakenScreenController.Instance.HideRealmMenu();
					SingletonBehaviour<NavigationController>.Instance.NavigateToRealm(null, () => 
					{
						WorldService.FollowUserMarchConditionally(march);
					});
				}
			}
			else
			{
				KrakenScreenController.Instance.HideAll();
				SingletonBehaviour<NavigationController>.Instance.NavigateToRealm(null, () => 
				{
					WorldService.FollowUserMarchConditionally(march);
				});
			}
		}
		else
		{
			KrakenScreenController.Instance.HideAll();
		}
	}

	/// <summary>
	/// A land attack just stops the spinner and closes all screens, with no navigation.
	/// </summary>
	private void OnAttackLandPveSuccess(JObject response)
	{
		ActivityIndicatorController.StopActivityIndicator(gameObject);
		KrakenScreenController.Instance.HideAll();
	}

	/// <summary>
	/// Checks the land target first, then the site, then the activity, and returns 0 when none is
	/// set.
	/// </summary>
	protected override int GetBiome()
	{
		if (userLandPve != null)
		{
			return userLandPve.LandPve.biomeId;
		}
		else if (site != null)
		{
			return WorldService.GetBiomeId(site.x, site.y);
		}
		else if (activity != null)
		{
			return WorldService.GetBiomeId(activity.x, activity.y);
		}

		return 0;
	}

	/// <summary>
	/// The gathering rate context comes from the node's reward type, or NONE without a node. Other
	/// attributes use the PvE attacker, PvP defender or PvP attacker context depending on the case.
	/// </summary>
	protected override AttributeContext GetContext(AttributeType attributeType = AttributeType.NONE)
	{
		if (attributeType == AttributeType.GATHERING_RATE)
		{
			AttributeContext context = AttributeContext.NONE;

			if (site != null && site.resourceNode != null)
			{
				context = site.resourceNode.RewardType.GetAttributeContext(site.resourceNode.rewardId);
			}
			return context;
		}

		if (IsPve)
			return AttributeContext.PVE_ATTACKER;

		if (IsDefending)
			return AttributeContext.PVP_DEFENDER;

		return AttributeContext.PVP_ATTACKER;
	}

	/// <summary>
	/// Gathering lists the gathering rate first. An attack on a resource node lists the attack
	/// multiplier first and still includes the gathering rate, and every other case lists only
	/// attack.
	/// </summary>
	protected override IList<AttributeType> GetAttributeTypes()
	{
		var attributeTypes = new List<AttributeType>();

		if (IsGathering)
		{
			attributeTypes.Add(AttributeType.GATHERING_RATE);
			attributeTypes.Add(AttributeType.ATTACK_MULTIPLIER);
		}
		else if (site != null && site.resourceNode != null)
		{
			attributeTypes.Add(AttributeType.ATTACK_MULTIPLIER);
			attributeTypes.Add(AttributeType.GATHERING_RATE);
		}
		else
		{
			attributeTypes.Add(AttributeType.ATTACK_MULTIPLIER);
		}

		return attributeTypes;
	}

	/// <summary>
	/// Gathering rate uses the data percentage base, and every other attribute uses zero.
	/// </summary>
	protected override float GetMultiplierBase(AttributeType attributeType)
	{
		if (attributeType == AttributeType.GATHERING_RATE)
		{
			return AttributeUtility.DATA_PERCENTAGE_BASE;
		}
		return 0f;
	}

	protected override Sprite GetMultiplierSprite(AttributeType attributeType)
	{
		if (attributeType == AttributeType.GATHERING_RATE)
		{
			return gatherIconSprite;
		}
		return attackIconSprite;
	}

	/// <summary>
	/// Only dragons that are at home are offered for the march.
	/// </summary>
	protected override bool CanShowUserHero(UserHero userHero)
	{
		return userHero.IsHome();
	}

	/// <summary>
	/// The dragon grid is refreshed only while its tab is shown. SetState refreshes it when the tab
	/// opens.
	/// </summary>
	protected override bool CanUpdateDragonGridView()
	{
		return state == State.HERO_SELECT;
	}

	/// <summary>
	/// Ignores which dragon is being picked and only compares the number chosen with the hero slot
	/// attribute. The AutoFill loop stops at the first refusal.
	/// </summary>
	protected override bool CanSelectDragon(UserHero userHero)
	{
		return selectedHeros.Count < Singleton<AttributeStore>.Instance.GetValueForAttributeKey(AttributeKey.MARCH_HERO_SLOTS_ADDITION);
	}

	/// <summary>
	/// A manual dragon pick turns auto fill off before the base class handles it, so later
	/// refreshes do not replace the choice.
	/// </summary>
	public override void OnItemSelected(int index)
	{
		shouldAutoFill = false;
		base.OnItemSelected(index);
	}

	protected override void OnHeroOptionsChanged()
	{
		if (shouldAutoFill)
			AutoFill();
	}

	/// <summary>
	/// Shows chosen/slots on the dragon tab, then refreshes the buttons and stats.
	/// </summary>
	protected override void OnDragonSelectionUpdate()
	{
		int heroMax = (int)Singleton<AttributeStore>.Instance.GetValueForAttributeKey(AttributeKey.MARCH_HERO_SLOTS_ADDITION);
		dragonTabLayout.statText = string.Format(new LocalizedString("{0}/{1}"), selectedHeros.Count, heroMax);
		UpdateActionButtons();
		UpdateMarchStats();
	}

	/// <summary>
	/// The cap left for one troop type, counting its own current selection as available. Example:
	/// cap 1000 with 700 chosen, of which 200 are this type, leaves 500.
	/// </summary>
	public ulong GetRemainingMarchCap(Troop troop)
	{
		return marchCap - selectedTroopsCount + selectedTroops.GetValueOrDefault(troop.id);
	}

	/// <summary>
	/// Only visible cells are told about the new cap. Cells scrolled off screen get fresh values
	/// when GetCellForRowInTableView sets them up again.
	/// </summary>
	private void UpdateTroopCaps()
	{
		for (int i = troopTableView.visibleRowRange.from; i < troopTableView.visibleRowRange.from + troopTableView.visibleRowRange.count; i++)
		{
			var cell = troopTableView.GetCellAtRow(i) as SetupMarchDialogTroopItemController;
			if (cell != null)
				cell.OnRemainingMarchCapUpdated();
		}

		troopCount = Singleton<TroopStore>.Instance.GetTroopCount();
	}

	/// <summary>
	/// Shows selected/cap, then refreshes the buttons, stats and scene slots.
	/// </summary>
	private void UpdateSelectedTroops()
	{
		troopCountText.text = string.Format(new LocalizedString("{0}/{1}"), selectedTroopsCount, marchCap);
		UpdateActionButtons();
		UpdateMarchStats();
		Update3DTroopAssets();
	}

	/// <summary>
	/// Adjusts the running total by the difference. Example: total 700, old 200 and new 350 give
	/// 850. A count of zero removes the entry.
	/// </summary>
	public void UpdateSelectedTroop(Troop troop, ulong count)
	{
		var oldCount = selectedTroops.GetValueOrDefault(troop.id);
		selectedTroopsCount = selectedTroopsCount - oldCount + count;
		if (count > 0)
		{
			selectedTroops[troop.id] = count;
		}
		else
		{
			selectedTroops.Remove(troop.id);
		}

		UpdateTroopCaps();
		UpdateSelectedTroops();
	}

	/// <summary>
	/// Any manual troop edit stops auto fill from replacing the user's numbers.
	/// </summary>
	public void OnUserTroopInput()
	{
		shouldAutoFill = false;
	}

	/// <summary>
	/// Each chosen type, in list order, takes ceil(count / min(troopCount, marchCap) × slots) slots
	/// until the slots run out, and any slots left over are cleared. Example: 10 slots and a whole
	/// of 1000, with 250 of one type and 500 of another, gives 3 and 5 slots, so 2 slots are
	/// cleared. A whole of zero clears every slot.
	/// </summary>
	private void Update3DTroopAssets()
	{
		int count = troopSlots.Length;
		int assignedSlots = 0;
		var truncatedTroopCount = Math.Min(troopCount, marchCap);
		if (truncatedTroopCount > 0)
		{
			for (int i = 0; i < troops.Count && assignedSlots < count; i++)
			{
				var troop = troops[i];
				var troopCount = selectedTroops.GetValueOrDefault(troop.id);
				if (troopCount > 0)
				{
					var representation = (float)((double)troopCount / truncatedTroopCount);
					int troopSlotsRepresentation = Mathf.CeilToInt(representation * count);
					// j is counted in the body and assignedSlots in the loop header, so the slots
					// stay consecutive across troop types.
					for (int j = 0; j < troopSlotsRepresentation && assignedSlots < count; assignedSlots++)
					{
						var controller = troopSlots[assignedSlots];
						controller.troop = troop;
						++j;
					}
				}
			}
		}

		for (int i = assignedSlots; i < count; i++)
		{
			var controller = troopSlots[i];
			controller.troop = null;
		}
	}

	/// <summary>
	/// One row for each listed troop type.
	/// </summary>
	public int GetNumberOfRowsForTableView(TableView tableView)
	{
		return troops.Count;
	}

	public float GetHeightForRowInTableView(TableView tableView, int row)
	{
		// Every row has the same fixed height.
		return 142.0f;
	}

	/// <summary>
	/// Reuses a cell when one is free, or creates one from the prefab. The cell gets this dialog,
	/// its troop, the currently selected count, and the attribute, context and biome used for
	/// sorting, with gathering rate used instead of attack for gathering.
	/// </summary>
	public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
		var cell = tableView.GetReusableCell(troopPrefab.reuseIdentifier);

		if (cell == null)
		{
			cell = Instantiate(troopPrefab);
			cell.name = troopPrefab.name;
		}

		var troop = troops[row];
		var count = selectedTroops.GetValueOrDefault(troop.id);
		var attribute = IsGathering ? AttributeType.GATHERING_RATE : AttributeType.ATTACK;

		(cell as SetupMarchDialogTroopItemController).Setup(this, troop, count, attribute, GetContext(attribute), GetBiome());

		return cell;
	}
}
