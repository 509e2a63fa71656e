/*
 * Drives a battle report dialog with two tabs: an overview of one combat and a table of its
 * participants. Setup takes the combat, notice and an optional participant id, derives the
 * processed combat data from that participant's view, and builds the overview. OnPush registers
 * store observers, fetches a linked result combat and opens the overview tab. Each observer
 * callback rebuilds the overview from fresh data. OnPop removes those observers and returns pooled
 * items. The participant tab reads the same processed data through the TableView data source
 * methods at the end.
 */
using JALMELIO.Extension;
using JALMELIO.Utility;
using System.Collections.Generic;
using System.Linq;
using Tacticsoft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Inherits combat, notice, processedCombatData, spot, assetStore and the IsAttacker, IsSuccess,
/// UserCollection and EnemyCollection helpers from the base controller, and serves as the
/// participant table's data source.
/// </summary>
public class BattleReportDialogController : CombatReportDialogController, ITableViewDataSource
{
	#region Overview
	[Header ("General")]

	public RectTransform content;

	public ToggleGroup tabs;
	public Toggle overviewTab;
	public GameObject overviewArrow;
	public Toggle participantTab;
	public GameObject participantArrow;

	public RectTransform header;
	public RectTransform footer;

	[Header ("Overview - General")]

	public ScrollRect overviewScrollRect;

	/// <summary>
	/// The two columns of the overview, filled with either pooled troop and dragon items in PvP or
	/// without pools in PvE.
	/// </summary>
	public BattleReportDialogCombatSide userSide, enemySide;

	/// <summary>
	/// Pooled reward cells are tracked in rewardItems so Clean can destroy them before a rebuild.
	/// </summary>
	public ObjectPool rewardItemPool;
	public ObjectPool troopItemPool;
	/// <summary>
	/// The pooled objects' preferred heights size the hero rows through the cached height
	/// properties below.
	/// </summary>
	public ObjectPool pvpDragonItemPool, pveDragonItemPool;

	[Header ("Overview - Banner")]

	public Image bannerBackground;
	public Sprite bannerVictorySprite, bannerDefeatSprite;
	public ParticleSystem successParticles;
	public GameObject coordinates;
	public Text bannerText;
	public TMP_Text locationText;

	[Header ("Overview - HP")]

	public GameObject hpContainer;
	public GameObject defaultHpBackground;
	public Image hpBackground;
	public TMP_Text hpText, damageText;
	public ProgressBarStyleController originalHpBar, hpBar;

	[Header ("Overview - Troops")]

	public LayoutElement totalTroopKilledRow;
	public LayoutElement totalTroopInjuredRow;
	public LayoutElement totalTroopSurvivedRow;
	public LayoutElement totalTroopGarrisonedRow;
	public LayoutElement soloTroopKilledRow;
	public LayoutElement soloTroopInjuredRow;
	public LayoutElement soloTroopSurvivedRow;
	public LayoutElement soloTroopGarrisonedRow;
	public LayoutElement pveTroopRow;
	public BattleReportDialogTroopGroupController pveTroopLayout;

	[Header ("Overview - Heroes")]

	public LayoutElement pvpHeroRow;
	public LayoutElement pveHeroRow;
	public LayoutGroup pveHeroLayout;
	public StatLayoutController pveHeroStatLayout;

	[Header ("Overview - Rewards")]

	public GameObject resourceLootContainer;
	public CostLayoutController resourceLootLayout;
	public GameObject otherResourceContainer;
	public TMP_Text otherResourceTitle;
	public CostLayoutController otherResourceLayout;
	public LayoutElement rewardContainer;
	public GridLayoutGroup rewardGridView;
	public TMP_Text slayerChestInventoryFull;

	[Header ("Overview - Other")]

	public TMP_Text descText;
	public GameObject pvpAllyContainer;
	public CombatAllyLayoutController pveAllyLayout;
	#endregion

	#region Participants
	[Header ("Participants")]

	public TableView participantTableView;
	public BattleReportParticipantHeaderController participantHeaderPrefab;
	public BattleReportParticipantItemController participantItemPrefab;
	#endregion

	#region Properties
	/// <summary>
	/// Looked up on each access, so it always reflects the shared asset container instance.
	/// </summary>
	ColorAssetContainer colorAsset { get { return SingletonBehaviour<AssetContainerController>.Instance.colorAsset; } }

	/// <summary>
	/// Cached on first read as the hero row's authored minHeight minus one dragon item height.
	/// SetupPvp later overwrites pvpHeroRow.minHeight, so this first read must happen before that
	/// assignment. Because it is cached, later rebuilds keep the authored padding.
	/// </summary>
	float PvpHeroRowPaddingY
	{
		get
		{
			if (!_PvpHeroRowPaddingY.HasValue)
			{
				_PvpHeroRowPaddingY = pvpHeroRow.minHeight - PvpHeroRowHeight;
			}
			return _PvpHeroRowPaddingY.Value;
		}
	}
	/// <summary>
	/// Preferred height of one PvP dragon item, read once from the pool's template object and then
	/// cached.
	/// </summary>
	float PvpHeroRowHeight
	{
		get
		{
			if (!_PvpHeroRowHeight.HasValue)
			{
				_PvpHeroRowHeight = pvpDragonItemPool.pooledObject.GetComponent<LayoutElement> ().preferredHeight;
			}
			return _PvpHeroRowHeight.Value;
		}
	}

	/// <summary>
	/// Same caching as the PvP padding: the authored pveHeroRow.minHeight minus one PvE dragon item
	/// height, captured before SetupPveHeroes overwrites the row height.
	/// </summary>
	float PveHeroRowPaddingY
	{
		get
		{
			if (!_PveHeroRowPaddingY.HasValue)
			{
				_PveHeroRowPaddingY = pveHeroRow.minHeight - PveHeroRowHeight;
			}
			return _PveHeroRowPaddingY.Value;
		}
	}
	/// <summary>
	/// Preferred height of one PvE dragon item, read once from the pool's template object and then
	/// cached.
	/// </summary>
	float PveHeroRowHeight
	{
		get
		{
			if (!_PveHeroRowHeight.HasValue)
			{
				_PveHeroRowHeight = pveDragonItemPool.pooledObject.GetComponent<LayoutElement>().preferredHeight;
			}
			return _PveHeroRowHeight.Value;
		}
	}
	#endregion

	#region Fields
	/// <summary>
	/// Key of the user's offensive march that targets this combat. It is non-null only while that
	/// march is observed, and OnPop uses it to unregister.
	/// </summary>
	RealmKey marchKey;
	/// <summary>
	/// Combat named by combat.resultCombatInstanceId, filled in by OnResultCombatUpdate. It stays
	/// null until that fetch arrives, and SetupDesc shows a placeholder until then.
	/// </summary>
	Combat resultCombat;

	/// <summary>
	/// Whose point of view the report is built from. It defaults to the current user, and
	/// OnCombatUpdate reuses it to reprocess updated combats.
	/// </summary>
	int participantId;

	/// <summary>
	/// Null until first computed by the matching lazy properties.
	/// </summary>
	float? _PvpHeroRowPaddingY, _PvpHeroRowHeight;
	float? _PveHeroRowPaddingY, _PveHeroRowHeight;
	#endregion

	#region Collections
	/// <summary>
	/// Items taken from pools during SetupOverview, destroyed and cleared by Clean so repeated
	/// rebuilds do not stack duplicates.
	/// </summary>
	List<ReportRewardCellController> rewardItems = new List<ReportRewardCellController>();
	List<BattleReportDialogDragonItemController> pveDragonItems = new List<BattleReportDialogDragonItemController>();
	#endregion

	#region Lifecycle

	public override void Setup(params object[] args)
	{
		// Any other argument count logs an error and leaves the dialog unconfigured.
		if (args.Length < 2 || args.Length > 3)
		{
			Logging.LogError ("{0}: 2 or 3 parameters expected [(Combat) combat, (Notice) notice], got {1}", this.GetLogPrefix (), args.Length);
			return;
		}

		// The as casts give null for mismatched types. A null combat would fail on the next call
		// that reads it.
		notice = args[1] as Notice;
		combat = args[0] as Combat;

		if (args.Length == 3)
		{
			// A third argument builds the report from another participant's perspective. With two
			// arguments, the combat's precomputed data for the current user is used.
			participantId = System.Convert.ToInt32(args[2]);
			processedCombatData = combat.ProcessDataAsUser(participantId);
		}
		else
		{
			participantId = UserStore.Instance.gameUser.userId;
			processedCombatData = combat.processedData;
		}

		// Runs SetUpSite before the overview is built. The HP block is only filled through
		// OnSiteUpdate, not by SetupOverview.
		SetUpSite ();
		SetupOverview();
	}

	protected override void Awake()
	{
		base.Awake();
		// Assigned in Awake so the table has its data source before OnTabClicked can call
		// ReloadData.
		participantTableView.dataSource = this;
	}

	public override void OnPush()
	{
		base.OnPush();

		// Reports the view once. The local flag is set right away, without waiting for the server
		// call.
		if (!combat.viewed)
		{
			CombatManager.ViewCombatResult(combat.combatInstanceId, null, KrakenUtility.GetDefaultFailureCallback(), true);
			combat.viewed = true;
		}

		// Only an attacker observes the outgoing march and this combat's updates. OnPop removes
		// the combat observer unconditionally.
		if (IsAttacker)
		{
			var userOffensiveMarch = Singleton<RealmStore>.Instance.GetUserMarchWithTargetActivity(MarchType.USER_OFFENSIVE_STATIC, combat.combatInstanceId);
			if (userOffensiveMarch != null)
			{
				marchKey = userOffensiveMarch.key;
				Singleton<RealmStore>.Instance.marches.ObserveKey(marchKey, OnUserOffensiveMarchUpdate);
			}
			Singleton<CombatStore>.Instance.combatResults.ObserveKey(combat.combatInstanceId, OnCombatUpdate);
		}
		
		if (combat.resultCombatInstanceId.HasValue)
		{
			// The observer is registered before GetCombat so the fetched result combat reaches
			// OnResultCombatUpdate.
			Singleton<CombatStore>.Instance.combatResults.ObserveKey(combat.resultCombatInstanceId.Value, OnResultCombatUpdate);

			// The indicator is tied to this gameObject and is passed to the default success and
			// failure callbacks of the fetch.
			ActivityIndicatorController.StartActivityIndicator(gameObject);
			CombatManager.GetCombat(combat.resultCombatInstanceId.Value, KrakenUtility.GetDefaultSuccessCallback (gameObject), KrakenUtility.GetDefaultFailureCallback (gameObject), true);
		}

		overviewTab.isOn = true;
		participantTab.isOn = false;

		// Called by hand because setting isOn alone may not trigger the toggle callbacks if the
		// values are unchanged.
		OnTabClicked(true);
	}

	public override void OnShow()
	{
		if (IsSuccess)
		{
			successParticles.Play ();
		}
	}

	/// <summary>
	/// Undoes the observations made in OnPush, then destroys the pooled items and releases the
	/// assets queried by this dialog before the base pop.
	/// </summary>
	public override void OnPop()
	{
		if (marchKey != null)
		{
			Singleton<RealmStore>.Instance.marches.RemoveObservationOnKey(marchKey, OnUserOffensiveMarchUpdate);
			marchKey = null;
		}

		Singleton<CombatStore>.Instance.combatResults.RemoveObservationOnKey(combat.combatInstanceId, OnCombatUpdate);
		if (combat.resultCombatInstanceId.HasValue)
		{
			Singleton<CombatStore>.Instance.combatResults.RemoveObservationOnKey(combat.resultCombatInstanceId.Value, OnResultCombatUpdate);
		}
		resultCombat = null;

		Clean(true);
		base.OnPop();
	}

	/// <summary>
	/// With clearAssets false, as SetupOverview calls it, already loaded assets such as the HP
	/// banner sprite are kept while pooled items are torn down.
	/// </summary>
	private void Clean(bool clearAssets = true)
	{
		if (clearAssets)
		{
			assetStore.ClearQueriedAssets(this);
		}

		userSide.Clean();
		enemySide.Clean();

		pveTroopLayout.Clean();
		pveAllyLayout.Clean();

		// Each pooled item is destroyed and the lists cleared, so the next SetupOverview starts
		// from empty containers.
		foreach (var item in pveDragonItems)
		{
			item.Destroy();
		}
		pveDragonItems.Clear();

		foreach (var item in rewardItems)
		{
			item.Destroy();
		}
		rewardItems.Clear();
	}
	#endregion

	#region Listeners
	public void OnUserOffensiveMarchUpdate(March oldVal, March newVal)
	{
		// Refetches this combat once the march disappears from the store, so the report can
		// refresh. Nothing happens while the realm store is paused or before a combat is set.
		if (!Singleton<RealmStore>.Instance.Paused && (newVal == null) && (combat != null))
		{
			ActivityIndicatorController.StartActivityIndicator(gameObject);
			CombatManager.GetCombat(combat.combatInstanceId, KrakenUtility.GetDefaultSuccessCallback (gameObject), KrakenUtility.GetDefaultFailureCallback (gameObject), true);
		}
	}

	public void OnCombatUpdate(Combat oldVal, Combat newVal)
	{
		combat = newVal;
		// Keeps the same perspective chosen in Setup: another participant's view is reprocessed
		// from the new combat, while the current user's view uses its processed data.
		if(participantId != UserStore.Instance.gameUser.userId)
		{
			processedCombatData = combat.ProcessDataAsUser(participantId);
		}
		else
		{
			processedCombatData = combat.processedData;
		}

		SetupOverview ();
	}

	public void OnResultCombatUpdate(Combat oldVal, Combat newVal)
	{
		// Rebuilding matters mainly for the PVE_INVALID description, which names the result
		// combat's attacker.
		resultCombat = newVal;
		SetupOverview();
	}

	/// <summary>
	/// Both toggles in the group report changes. Calls with active false, which come from the
	/// toggle being switched off, are ignored so each switch is handled once.
	/// </summary>
	public void OnTabClicked(bool active)
	{
		if (active)
		{
			if (overviewTab.isOn)
			{
				overviewScrollRect.gameObject.SetActive(true);
				// Re-scroll to the top of the report since Tacticsoft.TableView doesn't retain the y position of the previous tab.
				overviewScrollRect.verticalNormalizedPosition = 1f;
				overviewArrow.SetActive(true);

				participantTableView.gameObject.SetActive(false);
				participantArrow.SetActive(false);
			}
			else
			{
				overviewScrollRect.gameObject.SetActive(false);
				overviewArrow.SetActive(false);

				participantTableView.gameObject.SetActive(true);
				// Re-scroll to the top of the report since Tacticsoft.TableView doesn't retain the y position of the previous tab.
				participantTableView.scrollY = 0;
				participantArrow.SetActive(true);
				// The table is reloaded on each switch to this tab, so its rows follow the latest
				// processed data.
				participantTableView.ReloadData();
			}
		}
	}

	protected override void OnSiteUpdate()
	{
		// A site update can arrive before Setup has assigned a combat.
		if (combat == null)
		{
			return;
		}

		SetupHpStats();
	}

	public void OnUserInitiatorClick()
	{
		ShowInitiator(IsAttacker ? CombatSide.ATTACKER : CombatSide.DEFENDER);
	}

	public void OnEnemyInitiatorClick()
	{
		ShowInitiator(IsAttacker ? CombatSide.DEFENDER : CombatSide.ATTACKER);
	}

	/// <summary>
	/// Only a side whose site is a user city has a profile to open. Other site types do nothing on
	/// click.
	/// </summary>
	void ShowInitiator(CombatSide side)
	{
		if ((side == CombatSide.ATTACKER) && (combat.attackerType == SiteType.USER_CITY))
		{
			ProfileService.ProfileLink(combat.attackerId);
		}
		else if ((side == CombatSide.DEFENDER) && (combat.defenderType == SiteType.USER_CITY))
		{
			ProfileService.ProfileLink(combat.defenderId);
		}
	}

	public override void OnShareButtonClicked()
	{
		ChatService.ShareCombatReport(combat.combatInstanceId, null, KrakenUtility.GetDefaultFailureCallback(null, null, null, false));
	}
	#endregion

	#region Setup UI
	void SetupOverview()
	{
		// Every rebuild first clears the pooled items of the previous build, so observers may call
		// this repeatedly.
		if (combat == null)
		{
			return;
		}

		Clean(false);

		SetupDesc();
		SetupBanner();
		SetupResourceLoot();
		SetupOtherResource();
		SetupRewards();

		// The enemy is always the side opposite the viewer: a defender viewer faces the attacker.
		var enemy = IsAttacker ? CombatSide.DEFENDER : CombatSide.ATTACKER;
		SetupPvp(enemy);
		SetupPve(enemy);

		// The footer shows only when a notice exists and the combat is not land PvE. Tabs show
		// only for PvP.
		var isNoticeValid = (notice != null) && !combat.IsLandPve;

		var hasTab = combat.IsPvp;
		tabs.gameObject.SetActive(hasTab);
		footer.gameObject.SetActive(isNoticeValid);
		
		var tabSizeY = 0f;
		
		if (hasTab)
		{
			var tabRectTransform = tabs.GetComponent<RectTransform> ();
			tabSizeY = tabRectTransform.sizeDelta.y;
		}

		// Places the content below the header and the optional tab strip, and above the optional
		// footer. For example, a header 100 high and tabs 60 high give an offsetMax.y of -160, and
		// a footer 80 high gives an offsetMin.y of 80, otherwise 0.
		content.offsetMax = new Vector2(content.offsetMax.x, -header.sizeDelta.y - tabSizeY);
		content.offsetMin = new Vector2(content.offsetMin.x, isNoticeValid ? footer.sizeDelta.y : 0f);
	}

	void SetupDesc()
	{
		string attackerName, defenderName;

		// A side is shown as "You" only when it is a user city with the current user's id. Other
		// sides use their name plus group name.
		if (combat.attackerType == SiteType.USER_CITY && combat.attackerId == UserStore.Instance.gameUser.userId)
			attackerName = new LocalizedString("You");
		else
			attackerName = KrakenUtility.FormatUserName(combat.attackerName, null, combat.attackerGroupName);

		if (combat.defenderType == SiteType.USER_CITY && combat.defenderId == UserStore.Instance.gameUser.userId)
			defenderName = new LocalizedString("You");
		else
			defenderName = KrakenUtility.FormatUserName(combat.defenderName, null, combat.defenderGroupName);

		var userName = IsAttacker ? attackerName : defenderName;
		var enemyName = IsAttacker ? defenderName : attackerName;
		var userColor = colorAsset.textClan;
		// Enemy color is the clan color only when the defender's group equals the user's group,
		// regardless of which side the viewer is on.
		var enemyColor = ((combat.defenderGroupId.HasValue && Singleton<GroupStore>.Instance.groupId.HasValue && (combat.defenderGroupId.Value == Singleton<GroupStore>.Instance.groupId.Value)) ? colorAsset.textClan : colorAsset.textOther);

		// Each template uses {0} for the viewer's name, {1} for the enemy's name, and {2} and {3}
		// for their color hex codes, filled in by the string.Format at the end.
		string descLocalized;
		if (combat.result == CombatResult.PVP_SHIELD)
		{
			descLocalized = IsAttacker ? new LocalizedString("<color=#{2}>{0}</color> were shielded against by <color=#{3}>{1}</color>!") : new LocalizedString("<color=#{2}>{0}</color> shielded against <color=#{3}>{1}</color>!");
		}
		else if (combat.result == CombatResult.PVP_TELEPORT)
		{
			descLocalized = IsAttacker ? new LocalizedString("<color=#{2}>{0}</color> attempted to attack <color=#{3}>{1}</color> who teleported!") : new LocalizedString("<color=#{2}>{0}</color> defended against <color=#{3}>{1}</color> by teleporting!");
		}
		else if (combat.result == CombatResult.PVP_WITHDRAW || combat.result == CombatResult.PVE_WITHDRAW)
		{
			// On a withdraw, attackerSuccess decides which side is described as having withdrawn.
			if (combat.attackerSuccess)
			{
				descLocalized = IsAttacker ? new LocalizedString("<color=#{2}>{0}</color> attacked <color=#{3}>{1}</color> who withdrew!") : new LocalizedString("<color=#{2}>{0}</color> withdrew against <color=#{3}>{1}</color>!");
			}
			else
			{
				descLocalized = IsAttacker ? new LocalizedString("<color=#{2}>{0}</color> withdrew against <color=#{3}>{1}</color>!") : new LocalizedString("<color=#{2}>{0}</color> defended against <color=#{3}>{1}</color> who withdrew!");
			}
		}
		else if (combat.result == CombatResult.PVE_KILL)
		{
			descLocalized = new LocalizedString("<color=#{2}>{0}</color> destroyed <color=#{3}>{1}</color>!");
		}
		else if (combat.result == CombatResult.PVE_INVALID)
		{
			descLocalized = new LocalizedString("<color=#{2}>{0}</color> was already defeated by <color=#{3}>{1}</color>!");
			// For an invalid PvE attack the sentence is about the target: {0} becomes the defender
			// in the neutral color, and {1} becomes the result combat's attacker, shown as "..."
			// until OnResultCombatUpdate supplies it.
			userName = defenderName;
			userColor = colorAsset.textOther;
			enemyName = resultCombat != null ? KrakenUtility.FormatUserName(resultCombat.attackerName, null, resultCombat.attackerGroupName) : "...";
		}
		else if (IsSuccess)
		{
			descLocalized = IsAttacker ? new LocalizedString("<color=#{2}>{0}</color> attacked <color=#{3}>{1}</color> and won!") : new LocalizedString("<color=#{2}>{0}</color> defended against <color=#{3}>{1}</color> and won!");
		}
		else
		{
			descLocalized = IsAttacker ? new LocalizedString("<color=#{2}>{0}</color> attacked <color=#{3}>{1}</color> and lost!") : new LocalizedString("<color=#{2}>{0}</color> defended against <color=#{3}>{1}</color> and lost!");
		}

		descText.text = string.Format(descLocalized, userName, enemyName, userColor.ToHex(), enemyColor.ToHex());
	}

	void SetupBanner()
	{
		if (IsSuccess)
		{
			bannerBackground.sprite = bannerVictorySprite;
			bannerText.text = new LocalizedString("Victory!");
		}
		else
		{
			bannerBackground.sprite = bannerDefeatSprite;
			bannerText.text = new LocalizedString("Defeat");
		}
		
		// Land PvE has no map position, so its coordinates stay hidden.
		if (combat.IsLandPve)
		{
			coordinates.SetActive(false);
		}
		else
		{
			locationText.text = KrakenUtility.FormatCoordinate(combat.x, combat.y);
			coordinates.SetActive(true);
		}
	}
	
	void SetupResourceLoot()
	{
		Dictionary<ResourceType, int> curResource;
		Color textColor;
		// An attacker sees loot gained in the benefit color. A defender sees its losses in the
		// warning color.
		if (IsAttacker)
		{
			curResource = processedCombatData.userResources;
			textColor = colorAsset.textBenefit;
		}
		else
		{
			curResource = processedCombatData.defenderResources;
			textColor = colorAsset.textWarning;
		}

		// The dictionary must contain all three keys, since its indexer throws on a missing key.
		// The block is shown if any of gold, food or stone is positive.
		if (curResource[ResourceType.GOLD] > 0 || curResource[ResourceType.FOOD] > 0 || curResource[ResourceType.STONE] > 0)
		{
			resourceLootLayout.Setup(curResource, textColor);
			resourceLootContainer.SetActive(true);
		}
		else
		{
			resourceLootContainer.SetActive(false);
		}
	}

	void SetupOtherResource()
	{
		var shouldShowResourceLoot = false;

		// PvE shows the bonus resources from allies. A PvP defender instead sees destroyed ally
		// gold, and only gold decides whether it shows. A PvP attacker sees neither.
		if (combat.IsWorldPve || combat.IsLandPve)
		{
			var userAllyBonus = processedCombatData.userAllyBonusResources;

			if (userAllyBonus[ResourceType.GOLD] > 0 || userAllyBonus[ResourceType.FOOD] > 0 || userAllyBonus[ResourceType.STONE] > 0)
			{
				otherResourceTitle.text = new LocalizedString("Bonus From Allies");
				otherResourceLayout.Setup(userAllyBonus, colorAsset.textBenefit, false, true);
				shouldShowResourceLoot = true;
			}
		}
		else if (!IsAttacker)
		{
			var defenderDestroyedResources = processedCombatData.defenderDestroyedResources;

			if (defenderDestroyedResources[ResourceType.GOLD] > 0)
			{
				otherResourceTitle.text = new LocalizedString("Destroyed Ally Gold");
				otherResourceLayout.Setup(defenderDestroyedResources, colorAsset.textWarning, false, false);
				shouldShowResourceLoot = true;
			}
		}

		otherResourceContainer.SetActive(shouldShowResourceLoot);
	}

	void SetupRewards()
	{
		var userRewardList = new List<Reward> ();
		// Each entry is read as CombatLoot and stored as a Reward.
		foreach (CombatLoot loot in processedCombatData.userRewards)
		{
			userRewardList.Add(loot);
		}

		if (userRewardList.Count > 0)
		{
			var rewardParent = rewardGridView.transform;
			var containerRect = rewardGridView.GetComponent<RectTransform>();

			var slayerChestCountOverflow = false;
			foreach (var reward in userRewardList)
			{
				if (reward.rewardType == Reward.Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST)
				{
					// The attribute value is truncated to int before comparing. For example, 5
					// slots with 4 chests used and a 2-chest reward gives 6 > 5, which is an
					// overflow.
					float userTotalChestSpace = Singleton<AttributeStore>.Instance.GetValueForAttributeKey (AttributeKey.CLAN_CHEST_SLOTS_ADDITION);
					int userUsedChestSpace = Singleton<ClanRewardStore>.Instance.GetUserPveChestCount();
					if (userUsedChestSpace + reward.amount > (int) userTotalChestSpace)
					{
						// Once set, the flag stays true for the rest of the loop. Reward cells set
						// up before the overflowing one keep false.
						slayerChestCountOverflow = true;
					}
				}

				var newReward = rewardItemPool.GetObject().GetComponent<ReportRewardCellController> ();
				newReward.Setup(reward,slayerChestCountOverflow);
				newReward.transform.SetParent(rewardParent);
				rewardItems.Add(newReward);
			}

			slayerChestInventoryFull.gameObject.SetActive(slayerChestCountOverflow);
			// The grid's top and bottom insets inside its container. For example, an offsetMax.y
			// of -20 and an offsetMin.y of 30 add 50.
			var extraHeight = -containerRect.offsetMax.y + containerRect.offsetMin.y;
			if (slayerChestCountOverflow)
			{
				extraHeight += slayerChestInventoryFull.GetComponent<RectTransform>().sizeDelta.y;
			}
			// The container height is the grid height for this many cells, plus the insets, plus
			// the "inventory full" label's height when that label is shown.
			rewardContainer.minHeight = this.rewardGridView.GetHeight(userRewardList.Count,0f) + extraHeight;
			rewardContainer.gameObject.SetActive(true);
		}
		else
		{
			rewardContainer.gameObject.SetActive(false);
		}
	}

	void SetupHpStats()
	{
		long totalHp = 0L;
		long totalUnits = 0L;
		long survivedUnits = 0L;
		string assetName = null;
		// The HP block applies only to world PvE, where the first defender participant's
		// ownerGroupId selects the WorldPve definition in the tech tree. In every other case
		// totalUnits stays 0 and the block hides.
		if (combat.IsWorldPve && processedCombatData.defender.participants.Count > 0)
		{
			var nonPlayerCombatant = processedCombatData.defender.participants [0];
			if (nonPlayerCombatant.ownerGroupId.HasValue)
			{
				WorldPve worldPve = Singleton<TechTreeStore>.Instance.techTree.pves.GetValueOrDefault (nonPlayerCombatant.ownerGroupId.Value);
				if (worldPve != null)
				{
					assetName = AssetStore.GetAssetName (AssetChannel.BattleReport, worldPve.displayedResultBannerAsset);
					survivedUnits = processedCombatData.defender.all.troopSurvivedCount;
					totalUnits = processedCombatData.defender.all.troopTotalCount;
					// Using the larger of unit count and hitpoints keeps both percentages within 0
					// to 1. For example, 1000 hitpoints, 800 units and 300 survivors give 30% HP
					// and 50% damage dealt.
					totalHp = System.Math.Max (totalUnits, worldPve.hitpoints);
				}
			}
		}

		if (totalUnits > 0)
		{
			// The sprite arrives asynchronously. A null sprite falls back to the default
			// background.
			assetStore.GetAssetAsync<Sprite>(this, assetName, delegate(Sprite sprite)
			{
				if (sprite != null)
				{
					hpBackground.sprite = sprite;
					hpBackground.gameObject.SetActive(true);
					defaultHpBackground.SetActive(false);
				}
				else
				{
					hpBackground.gameObject.SetActive(false);
					defaultHpBackground.SetActive(true);
				}
			});

			var curPercentage = (float)survivedUnits / (float)totalHp;
			hpText.text = string.Format(new LocalizedString("HP: {0}"), KrakenUtility.FormatPercentage(curPercentage, 2, 2));

			var damagePercentage = (float)(totalUnits - survivedUnits) / (float)totalHp;
			damageText.text = string.Format(new LocalizedString("{0} Damage Dealt!"), KrakenUtility.FormatPercentage(damagePercentage, 2, 2));

			// Both bars share the same maximum. The back bar shows the units before the fight and
			// the front bar the survivors, so the gap between them is the damage.
			originalHpBar.Setup(totalHp);
			originalHpBar.SetProgress(totalUnits);
			hpBar.Setup(totalHp);
			hpBar.SetProgress(survivedUnits);

			hpContainer.gameObject.SetActive(true);
		}
		else
		{
			hpContainer.gameObject.SetActive(false);
		}
	}

	void SetupPvp(CombatSide enemy)
	{
		if (combat.IsPvp)
		{
			// Only the enemy column gets the ShowEnemyStats callback.
			userSide.Setup(combat, processedCombatData, processedCombatData.userSide, troopItemPool, pvpDragonItemPool);
			enemySide.Setup(combat, processedCombatData, enemy, troopItemPool, pvpDragonItemPool, ShowEnemyStats);

			// Each shared row takes the taller of the two columns so the user and enemy cells line
			// up.
			totalTroopKilledRow.minHeight = Mathf.Max(userSide.totalTroopKilledLayout.GetMinHeight(), enemySide.totalTroopKilledLayout.GetMinHeight());
			totalTroopInjuredRow.minHeight = Mathf.Max(userSide.totalTroopInjuredLayout.GetMinHeight(), enemySide.totalTroopInjuredLayout.GetMinHeight());
			totalTroopSurvivedRow.minHeight = Mathf.Max(userSide.totalTroopSurvivedLayout.GetMinHeight(), enemySide.totalTroopSurvivedLayout.GetMinHeight());
			totalTroopGarrisonedRow.minHeight = Mathf.Max(userSide.totalTroopGarrisonedLayout.GetMinHeight(), enemySide.totalTroopGarrisonedLayout.GetMinHeight());
			totalTroopKilledRow.gameObject.SetActive(true);
			totalTroopInjuredRow.gameObject.SetActive(true);
			totalTroopSurvivedRow.gameObject.SetActive(true);
			totalTroopGarrisonedRow.gameObject.SetActive(true);

			if (combat.IsRallyCombat)
			{
				soloTroopKilledRow.minHeight = Mathf.Max(userSide.soloTroopKilledLayout.GetMinHeight(), enemySide.soloTroopKilledLayout.GetMinHeight());
				soloTroopInjuredRow.minHeight = Mathf.Max(userSide.soloTroopInjuredLayout.GetMinHeight(), enemySide.soloTroopInjuredLayout.GetMinHeight());
				soloTroopSurvivedRow.minHeight = Mathf.Max(userSide.soloTroopSurvivedLayout.GetMinHeight(), enemySide.soloTroopSurvivedLayout.GetMinHeight());
				soloTroopGarrisonedRow.minHeight = Mathf.Max(userSide.soloTroopGarrisonedLayout.GetMinHeight(), enemySide.soloTroopGarrisonedLayout.GetMinHeight());
				soloTroopKilledRow.gameObject.SetActive(true);
				soloTroopInjuredRow.gameObject.SetActive(true);
				soloTroopSurvivedRow.gameObject.SetActive(true);
				soloTroopGarrisonedRow.gameObject.SetActive(true);
			}
			else if (combat.defenderReinforceSize > 0)
			{
				soloTroopKilledRow.gameObject.SetActive(true);
				soloTroopInjuredRow.gameObject.SetActive(true);
				soloTroopSurvivedRow.gameObject.SetActive(true);
				soloTroopGarrisonedRow.gameObject.SetActive(true);
			}
			else
			{
				soloTroopKilledRow.gameObject.SetActive(false);
				soloTroopInjuredRow.gameObject.SetActive(false);
				soloTroopSurvivedRow.gameObject.SetActive(false);
				soloTroopGarrisonedRow.gameObject.SetActive(false);
			}

			// Sized for the side with more heroes. For example, an authored minHeight of 140, an
			// item height of 100 and 3 heroes give a padding of 40 and a height of 340.
			pvpHeroRow.minHeight = Mathf.Max(processedCombatData.attacker.all.heroes.Count, processedCombatData.defender.all.heroes.Count) * PvpHeroRowHeight + PvpHeroRowPaddingY;
			pvpHeroRow.gameObject.SetActive(true);

			pvpAllyContainer.SetActive(true);
		}
		else
		{
			totalTroopKilledRow.gameObject.SetActive(false);
			totalTroopInjuredRow.gameObject.SetActive(false);
			totalTroopSurvivedRow.gameObject.SetActive(false);
			totalTroopGarrisonedRow.gameObject.SetActive(false);
			soloTroopKilledRow.gameObject.SetActive(false);
			soloTroopInjuredRow.gameObject.SetActive(false);
			soloTroopSurvivedRow.gameObject.SetActive(false);
			soloTroopGarrisonedRow.gameObject.SetActive(false);
			pvpHeroRow.gameObject.SetActive(false);

			pvpAllyContainer.SetActive(false);
		}
	}

	void SetupPve(CombatSide enemy)
	{
		if (combat.IsWorldPve || combat.IsLandPve)
		{
			// PvE columns are set up without troop or dragon pools. Troops, heroes and ally stats
			// go to the separate PvE rows below, and only for the viewer's own collection.
			userSide.Setup(combat, processedCombatData, processedCombatData.userSide, null, null, true, true);
			enemySide.Setup(combat, processedCombatData, enemy, null, null, true, true);

			SetupPveTroops(UserCollection.all);
			SetupPveHeroes(UserCollection.all);
			SetupPveAllyStats(UserCollection.all);
		}
		else
		{
			pveTroopRow.gameObject.SetActive(false);
			pveHeroRow.gameObject.SetActive(false);
			pveAllyLayout.gameObject.SetActive(false);
		}
	}

	void SetupPveTroops(CombatParticipantCollection collection)
	{
		// Troop cells come from the same pool the PvP columns use, and the row height follows the
		// layout's minimum after setup.
		pveTroopLayout.Setup(collection.troopSurvivedList, troopItemPool, true, false, totalTroopCount: collection.troopTotalCount);
		pveTroopRow.minHeight = pveTroopLayout.GetMinHeight();
		pveTroopRow.gameObject.SetActive(true);
	}

	void SetupPveHeroes(CombatParticipantCollection collection)
	{
		if (collection.heroes.Count > 0)
		{
			foreach (var heroCombatant in collection.heroes)
			{
				var newDragon = pveDragonItemPool.GetObject().GetComponent<BattleReportDialogDragonItemController>();
				newDragon.Setup(heroCombatant, true);
				newDragon.transform.SetParent(pveHeroLayout.transform);
				pveDragonItems.Add(newDragon);
			}

			pveHeroStatLayout.SetBiome(spot.BiomeName);
			pveHeroStatLayout.SetBonus(collection.heroAttackMultiplier);

			// Adds the layout's vertical padding once per gap between heroes. For example, 3
			// heroes at 100 with a padding of 20 and padding.vertical of 10 give 300 + 20 + 20 =
			// 340.
			pveHeroRow.minHeight = collection.heroes.Count * PveHeroRowHeight + PveHeroRowPaddingY +(pveHeroLayout.padding.vertical * (collection.heroes.Count-1));

			pveHeroRow.gameObject.SetActive(true);
		}
		else
		{
			pveHeroRow.gameObject.SetActive(false);
		}
	}

	void SetupPveAllyStats(CombatParticipantCollection collection)
	{
		// Ally stats show only after the ALLY unfolding step has been reached.
		if (UnfoldingService.IsUnfolded(UnfoldingStep.ALLY))
		{
			pveAllyLayout.Setup(collection, spot.BiomeName, true);
			pveAllyLayout.gameObject.SetActive(true);
		}
		else
		{
			pveAllyLayout.gameObject.SetActive(false);
		}
	}
	#endregion

	#region TableView
	public int GetNumberOfRowsForTableView(TableView tableView)
	{
		// One row for each participant on both sides, plus two header rows. For example, 3 user
		// and 2 enemy participants give 7 rows.
		return processedCombatData.attacker.participants.Count + processedCombatData.defender.participants.Count + 2;
	}

	TableViewCell GetPrefabForRow(TableView tableView, int row)
	{
		// The viewer's own side comes first in the table, so its size decides where the second
		// header falls.
		CombatSideCollection team;
		if (IsAttacker)
		{
			team = processedCombatData.attacker;
		}
		else
		{
			team = processedCombatData.defender;
		}

		// Row 0 heads the viewer's side and row count+1 heads the enemy side. For example, with 3
		// user participants, rows 0 and 4 are headers.
		if (row == 0 || row == team.participants.Count + 1)
		{
			return participantHeaderPrefab;
		}

		return participantItemPrefab;
	}

	public float GetHeightForRowInTableView(TableView tableView, int row)
	{
		var prefab = GetPrefabForRow(tableView, row);

		// Row height is the prefab's rect height, so every header row, and every item row, has one
		// fixed height.
		return ((RectTransform)prefab.transform).rect.height;
	}

	public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
		var prefab = GetPrefabForRow(tableView, row);

		// Reuses a cell with the prefab's reuse identifier if one is available, and otherwise
		// instantiates a new one named after the prefab.
		var cell = tableView.GetReusableCell (prefab.reuseIdentifier);
		if(cell == null)
		{
			cell = Object.Instantiate(prefab);
			cell.name = prefab.name;
		}

		if(prefab == participantHeaderPrefab)
		{
			var isUser = row == 0;
			// Row 0 shows the viewer's attack total and the other header shows the enemy's.
			var total = isUser ? UserCollection.all.attackTotal : EnemyCollection.all.attackTotal;
			
			((BattleReportParticipantHeaderController)cell).Setup(total, isUser, ShowEnemyStats);
		}
		else
		{
			CombatParticipant participant;
			if (row <= UserCollection.participants.Count)
			{
				// User rows 1 to N map to indices 0 to N-1.
				var p = row - 1;
				participant = UserCollection.participants[p];
			}
			else
			{
				// Enemy rows skip both headers and the user rows. For example, with 3 user
				// participants, row 5 gives 5 - 2 - 3 = index 0.
				var p = row - 2 - UserCollection.participants.Count;
				participant = EnemyCollection.participants[p];
			}
			
			((BattleReportParticipantItemController)cell).Setup(participant, ShowEnemyStats);
		}

		return cell;
	}
	#endregion
}
