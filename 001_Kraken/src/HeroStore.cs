/*
 * Holds the player's heroes and their tier and rank timers in observable dictionaries. They are
 * fed by the "user_heroes", "hero_tier_timer" and "hero_rank_timer" response hooks and by
 * game-state updates. Hero updates are filtered by rowVersion and compared with the current heroes
 * and a per-user JSON cache on disk. That comparison queues level-up and reveal modals, and the
 * heroes are then applied and written back to the cache. A null timer update after game load,
 * while a timer is held, raises a tier-up or rank-up toast for that timer. Queued modals show at
 * once once the game is loaded, otherwise when a KrakenScreenController screen loads.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Utility;
using JALMELIO.Observation;
using UnityEngine;
using Newtonsoft.Json;
using System.IO;

public class HeroStore : KrakenBaseStore<HeroStore>
{
	public readonly ObservableDictionary<int,UserHero> userHeroes;
	public readonly ObservableDictionary<int,HeroTierTimer> heroTierTimers;
	public readonly ObservableDictionary<int,HeroRankTimer> heroRankTimers;
	/// <summary>
	/// Heroes read from the disk cache, set only when the cache's user id matches the current user.
	/// Each check clears the map rather than nulling it. Later level-up checks therefore see an
	/// empty map and do not reload, while the reveal check reloads each time it finds a candidate.
	/// </summary>
	private Dictionary<int,UserHero> savedUserHeroes;

	/// <summary>
	/// The file holds JSON written by Json.NET, despite its extension.
	/// </summary>
	private readonly string LOCAL_USER_HEROES_PATH = Application.persistentDataPath + "/UserHeroes.bin";

	/// <summary>
	/// The user id is stored with the heroes so that a cache written for another account is ignored
	/// on load.
	/// </summary>
	[Serializable]
	private class UserHeroesLocalCache
	{
		public int userId;
		public Dictionary<int,UserHero> userHeroes;

		public UserHeroesLocalCache(int userId, Dictionary<int,UserHero> userHeroes)
		{
			this.userId = userId;
			this.userHeroes = userHeroes;
		}
	}

	/// <summary>
	/// Before and after pairs, shown together in one modal and then cleared.
	/// </summary>
	private List<DragonLevelUpModalController.UserHeroChange> levelledUpHeroes = new List<DragonLevelUpModalController.UserHeroChange>();

	private List<UserHero> unlockedHeroes = new List<UserHero>();

	/// <summary>
	/// Rebuilt after each accepted hero update from every active hero in the dictionary, not only
	/// from the updated ones.
	/// </summary>
	public List<int> ownedHeroTypes = new List<int>();

	public HeroStore()
	{
		storeTrx.Add(userHeroes = new ObservableDictionary<int,UserHero>());
		storeTrx.Add(heroTierTimers = new ObservableDictionary<int,HeroTierTimer>());
		storeTrx.Add(heroRankTimers = new ObservableDictionary<int,HeroRankTimer>());

		KrakenApplication.Instance.remoteClient.AddResponseHook<Dictionary<int,UserHero>>(
				"user_heroes", this, OnUserHeroUpdate);
		KrakenApplication.Instance.remoteClient.AddResponseHook<HeroTierTimer>(
				"hero_tier_timer", this, OnHeroTierTimerUpdate);
		KrakenApplication.Instance.remoteClient.AddResponseHook<HeroRankTimer>(
				"hero_rank_timer", this, OnHeroRankTimerUpdate);


	}

	/// <summary>
	/// Flushes modals that were queued while the game was not yet loaded. Level-ups are shown
	/// before reveals.
	/// </summary>
	public override void OnScreenLoaded(JALMELIO.UI.BaseScreenController screen)
	{
		base.OnScreenLoaded(screen);

		if(screen as KrakenScreenController != null)
		{
			this.ShowQueuedLevelledUpHeroes();
			this.ShowQueuedUnlockedHeroes();
		}
	}

	public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast)
	{
		HeroService.HeroDialogLink();
	}

	/// <summary>
	/// A null value in the map means the hero is removed. If no entry survives the rowVersion
	/// filter, the method returns before any modal check or cache write. The modal checks run
	/// before ProcessUserHero because they compare against the heroes as they were.
	/// </summary>
	public void OnUserHeroUpdate(Dictionary<int,UserHero> userHeroes)
	{
		if (userHeroes == null)
			return;

		// Determine what hero updates are new before showing UI
		var newUserHeroes = new Dictionary<int,UserHero>();
		foreach (var pair in userHeroes)
			if (IsNewUserHero(pair.Key, pair.Value))
				newUserHeroes[pair.Key] = pair.Value;
		if (newUserHeroes.Count == 0)
			return;

		// Check if mod should pop up
		this.OnUserHeroUpdateCheckRevealModal(newUserHeroes);
		this.OnUserHeroUpdateCheckLevelUpPopup(newUserHeroes);

		ownedHeroTypes.Clear();


		var userHeroesBackingDict = this.userHeroes.BeginTransaction();
		foreach (var pair in newUserHeroes)
			ProcessUserHero(pair.Key, pair.Value);

		foreach (var pair in this.userHeroes)
			if(pair.Value.active)
			{
				ownedHeroTypes.Add(pair.Key);
			}

		if (userHeroesBackingDict)
			this.userHeroes.CommitTransaction(false);

		// The whole dictionary is saved, not only the changed heroes, so the cache mirrors the
		// current state.
		SaveUserHeroes(this.userHeroes.BackingDictionary());
	}

	/// <summary>
	/// Only an update older than the stored hero is rejected. For example, a stored rowVersion of
	/// 10 with an incoming 8 is dropped, and an incoming 10 is accepted. A null value always
	/// passes.
	/// </summary>
	private bool IsNewUserHero(int type, UserHero userHero)
	{
		if (userHero == null)
			return true;

		UserHero existingUserHero = null;
		if(userHeroes.TryGetValue(type, out existingUserHero) && existingUserHero != null && existingUserHero.rowVersion > userHero.rowVersion)
			return false;

		return true;
	}

	/// <summary>
	/// Stores under the hero's own heroType but removes by the map key, because a null value has no
	/// type.
	/// </summary>
	private void ProcessUserHero(int type, UserHero userHero)
	{
		if (userHero != null)
			userHeroes[userHero.heroType] = userHero;
		else
		{
			userHeroes.Remove(type);
		}
	}

	public void OnHeroTierTimerUpdate(HeroTierTimer heroTierTimer)
	{
		ProcessHeroTierTimer(heroTierTimer);
	}

	/// <summary>
	/// Holds at most one timer: every update clears the dictionary and stores the new timer, if
	/// any. Before game load a null timer clears silently. After load it takes the first held timer
	/// and toasts the hero's rank name with the timer's expected value.
	/// </summary>
	private void ProcessHeroTierTimer(HeroTierTimer heroTierTimer)
	{
		var backingDict = heroTierTimers.BeginTransaction();

		if (gameLoaded && heroTierTimer == null && heroTierTimers.Count > 0)
		{
			HeroTierTimer canceledHeroTierTimer = null;
			foreach(HeroTierTimer netHeroTierTimer in heroTierTimers.Values)
			{
				canceledHeroTierTimer = netHeroTierTimer;
				break;
			}
			UserHero userHero = null;
			userHeroes.TryGetValue(canceledHeroTierTimer.heroType, out userHero);
			if (userHero != null)
			{
				HeroRank heroRank = userHero.HeroRank;
				if (heroRank != null)
				{
					var toast = new ToastOverlayController<ToastType>.ToastNotification
						(ToastType.HeroTieredUp, OnToastClick);
					toast.arguments = new object[] { heroRank.name, canceledHeroTierTimer.expectedValue};
					KrakenScreenController.Instance.toastOverlay.EnqueueToast(toast);
				}
			}
		}
		heroTierTimers.Clear();
		if (heroTierTimer != null)
			heroTierTimers[heroTierTimer.heroType] = heroTierTimer;

		if (backingDict)
			heroTierTimers.CommitTransaction(false);
	}

	public void OnHeroRankTimerUpdate(HeroRankTimer heroRankTimer)
	{
		ProcessHeroRankTimer(heroRankTimer);
	}

	/// <summary>
	/// Same single-timer rule as the tier timer. The reached rank is found through the tech tree by
	/// hero type and then by the timer's expected value. The toast is enqueued without waiting for
	/// the icon, which the callback sets on the toast later.
	/// </summary>
	private void ProcessHeroRankTimer(HeroRankTimer heroRankTimer)
	{
		var backingDict = heroRankTimers.BeginTransaction();

		if (gameLoaded && heroRankTimer == null && heroRankTimers.Count > 0)
		{
			HeroRankTimer canceledHeroRankTimer = null;
			foreach(HeroRankTimer netHeroRankTimer in heroRankTimers.Values)
			{
				canceledHeroRankTimer = netHeroRankTimer;
				break;
			}
			Dictionary<int, HeroRank> heroRankMap;
			Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(
					canceledHeroRankTimer.heroType, out heroRankMap
			);

			HeroRank heroRank = null;
			if (heroRankMap != null)
				heroRankMap.TryGetValue(canceledHeroRankTimer.expectedValue, out heroRank);
			if (heroRank != null)
			{
				var toast = new ToastOverlayController<ToastType>.ToastNotification
				( ToastType.HeroRankedUp, OnToastClick );
				toast.arguments = new object[] { heroRank.name, heroRank.heroRank};
				AssetStore.Instance.GetHeroListAssetAsync( 
					toast, 
					heroRank, 
					(heroList) => { toast.iconOverride = heroList; },
					false
				);
				KrakenScreenController.Instance.toastOverlay.EnqueueToast(toast);
			}
		}
		heroRankTimers.Clear();
		if (heroRankTimer != null)
			heroRankTimers[heroRankTimer.heroType] = heroRankTimer;

		if (backingDict)
			heroRankTimers.CommitTransaction(false);
	}

	/// <summary>
	/// Heroes are applied first, so the tier-timer toast looks up the updated hero.
	/// </summary>
	public void OnGameStateUpdate(GameState gameState)
	{
		OnUserHeroUpdate(gameState.userHeroes);
		OnHeroTierTimerUpdate(gameState.heroTierTimer);
		OnHeroRankTimerUpdate(gameState.heroRankTimer);
	}

	/// <summary>
	/// Among heroes with a relic to equip or craft, returns the type of the one with the lowest
	/// tier, and -1 when there is none. Because the comparison is strict, a tie keeps the first
	/// hero seen. For example, eligible tiers 3 and 1 return the tier-1 hero's type.
	/// </summary>
	public int GetRelicAvailableHeroType()
	{
		var heroAvailableRelic = -1;
		var heroAvailableTier = Int32.MaxValue;

		foreach (var userHero in userHeroes.Values)
		{
			if (userHero.HasRelicToEquipOrCraft() && userHero.heroTier < heroAvailableTier)
			{
				heroAvailableTier = userHero.heroTier;
				heroAvailableRelic = userHero.heroType;
			}
		}
		return heroAvailableRelic;
	}

	/// <summary>
	/// Same selection rule: the lowest-tier hero that can tier up, or -1.
	/// </summary>
	public int GetTierCapableHeroType()
	{
		int heroAvailableTier = -1;
		int tierRank = Int32.MaxValue;

		foreach(UserHero userHero in userHeroes.Values)
		{
			if (userHero.CanTierUp() && userHero.heroTier < tierRank)
			{
				tierRank = userHero.heroTier;
				heroAvailableTier = userHero.heroType;
			}
		}
		return heroAvailableTier;
	}

	/// <summary>
	/// Picks by lowest heroRank among the heroes that can rank up, or -1.
	/// </summary>
	public int GetRankCapableHeroType()
	{
		int heroAvailableRank = -1;
		int curRank = Int32.MaxValue;

		foreach(UserHero userHero in userHeroes.Values)
		{
			if (userHero.CanRankUp() && userHero.heroRank < curRank)
			{
				curRank = userHero.heroRank;
				heroAvailableRank = userHero.heroType;
			}
		}
		return heroAvailableRank;
	}

	/// <summary>
	/// Returns the first hatchable hero in the dictionary's enumeration order, or -1.
	/// </summary>
	public int GetHatchCapableHeroType()
	{
		int heroHatch = -1;

		foreach(UserHero userHero in userHeroes.Values)
		{
			if (userHero.CanHatch())
			{
				heroHatch = userHero.heroType;
				break;
			}
		}

		return heroHatch;
	}

	/// <summary>
	/// The timer dictionary holds at most one entry, so the first non-null timer is the only one.
	/// </summary>
	public int GetTierTimerHeroType() 
	{
		int heroAvailableTier = -1;

		foreach(var heroTierTimer in heroTierTimers.Values)
		{
			if (heroTierTimer != null)
			{
				heroAvailableTier = heroTierTimer.heroType;
				break;
			}
		}

		return heroAvailableTier;
	}

	public int GetRankTimerHeroType()
	{
		int heroAvailableRank = -1;

		foreach (var heroRankTimer in heroRankTimers.Values)
		{
			if (heroRankTimer != null)
			{
				heroAvailableRank = heroRankTimer.heroType;
				break;
			}
		}
		return heroAvailableRank;
	}

	public bool IsProgressTimerRunning()
	{
		return heroRankTimers.Count > 0 || heroTierTimers.Count > 0;
	}

	/// <summary>
	/// The file is deleted and recreated, tagged with the current user id. Failures are logged and
	/// swallowed. A failure after the delete leaves no cache, and the next load then treats it as a
	/// first run.
	/// </summary>
	private void SaveUserHeroes(Dictionary<int,UserHero> heroDict)
	{
		try
		{
			File.Delete(LOCAL_USER_HEROES_PATH);
			using (Stream stream = new FileStream(LOCAL_USER_HEROES_PATH, FileMode.Create, FileAccess.Write, FileShare.None))
			using (var writer = new StreamWriter(stream))
			{
				var cache = new UserHeroesLocalCache(UserStore.Instance.gameUser.userId, heroDict);
				writer.Write(JsonConvert.SerializeObject(cache));
			}
		}
		catch (Exception e)
		{
			Logging.LogException(e, "Could not save local user heroes");
		}
	}

	/// <summary>
	/// Returns false when the file is missing, in which case it first writes an empty cache, and on
	/// any error. It returns true otherwise, even when the cache belongs to another user and
	/// savedUserHeroes is left untouched.
	/// </summary>
	private bool LoadSavedUserHeroes()
	{
		try
		{
			// On initial run, the user heroes file may not have been created
			if (!File.Exists(LOCAL_USER_HEROES_PATH)) 
			{
				SaveUserHeroes(new Dictionary<int, UserHero>());
				return false;
			}

			using (Stream stream = new FileStream(LOCAL_USER_HEROES_PATH, FileMode.Open, FileAccess.Read, FileShare.Read))
			using (var reader = new StreamReader(stream))
			{
				UserHeroesLocalCache cache = JsonConvert.DeserializeObject<UserHeroesLocalCache>(reader.ReadToEnd());
				if (cache.userId == UserStore.Instance.gameUser.userId)
					savedUserHeroes = cache.userHeroes;
			}
		} 
		catch (Exception e)
		{
			Logging.LogException(e, "Could not load local user heroes");
			return false;
		}
		return true;
	}

	/// <summary>
	/// The previous state comes from the current heroes, falling back to the disk cache, so level
	/// gains across sessions are detected. For example, previous level 4 and new level 6 is queued.
	/// A gain to level 1, or a hero with no previous state, is not.
	/// </summary>
	private void OnUserHeroUpdateCheckLevelUpPopup(Dictionary<int,UserHero> newUserHeroes)
	{
		if (savedUserHeroes == null)
			LoadSavedUserHeroes();

		foreach (var newUserHeroKvp in newUserHeroes)
		{
			if (newUserHeroKvp.Value != null)
			{
				var prevUserHero = userHeroes.GetValueOrDefault(newUserHeroKvp.Key);
				if (prevUserHero == null && savedUserHeroes != null)
					prevUserHero = savedUserHeroes.GetValueOrDefault(newUserHeroKvp.Key);
				if (prevUserHero != null && prevUserHero.level < newUserHeroKvp.Value.level && newUserHeroKvp.Value.level > 1)
					levelledUpHeroes.Add(new DragonLevelUpModalController.UserHeroChange(prevUserHero, newUserHeroKvp.Value));
			}
		}

		if (gameLoaded)
			ShowQueuedLevelledUpHeroes();
		if (savedUserHeroes != null)
			savedUserHeroes.Clear();
	}

	/// <summary>
	/// A candidate is active, unlocked, above level 0 and at zero or less experience. The cache is
	/// loaded once, on the first candidate. When that load fails, as on a first run with no file,
	/// nothing is queued. Otherwise the hero is queued if it was unknown before, or was locked or
	/// inactive.
	/// </summary>
	private void OnUserHeroUpdateCheckRevealModal(Dictionary<int,UserHero> newUserHeroes)
	{
		var unlocking = false;
		var canUnlock = true;

		foreach (var newUserHeroKvp in newUserHeroes)
		{
			if (newUserHeroKvp.Value != null)
			{
				var prevUserHero = userHeroes.GetValueOrNull(newUserHeroKvp.Key);
				if (newUserHeroKvp.Value.active && newUserHeroKvp.Value.unlocked
					&& newUserHeroKvp.Value.level > 0 && newUserHeroKvp.Value.experience <= 0)
				{
					if (!unlocking)
					{
						canUnlock = LoadSavedUserHeroes();
						unlocking = true;
					}

					if (prevUserHero == null && savedUserHeroes != null)
						prevUserHero = savedUserHeroes.GetValueOrDefault(newUserHeroKvp.Key);

					if (canUnlock)
					{
						if (prevUserHero == null || 
								!prevUserHero.unlocked || 
								!prevUserHero.active)
						{
							unlockedHeroes.Add(newUserHeroKvp.Value);
						}
					}
				}
			}
		}

		if (gameLoaded)
			ShowQueuedUnlockedHeroes();

		if (savedUserHeroes != null)
			savedUserHeroes.Clear();
	}

	private void ShowQueuedLevelledUpHeroes()
	{
		if (levelledUpHeroes.Count > 0)
		{
			KrakenScreenController.Instance.ShowModal<DragonLevelUpModalController>(levelledUpHeroes);
			levelledUpHeroes.Clear();
		}
	}

	/// <summary>
	/// The reveal modal is skipped while a level-up modal or the DragonSpireDialogController is on
	/// top. The queue is cleared either way.
	/// </summary>
	private void ShowQueuedUnlockedHeroes()
	{
		if (unlockedHeroes.Count > 0)
		{
			if 
			(
				KrakenScreenController.Instance != null && 
				KrakenScreenController.Instance.TopModal as DragonLevelUpModalController == null &&
				// Looks clunky. The default dialog should handle this opening
				KrakenScreenController.Instance.TopDialog as DragonSpireDialogController == null
			)
			KrakenScreenController.Instance.ShowModal<DragonRevealModalController>(unlockedHeroes);
			unlockedHeroes.Clear();
		}
	}
}
